/*
 * Paints an NSCR screen through NSCRPainter to check tile flipping and palette rows, and checks
 * the error for a screen size code above 3.
 */
using System.Drawing;
using System.IO;
using Glycerin.Drawing.Graphics2D;
using Glycerin.Graphics2D;
using Xunit;
using static Glycerin.Tests.Files;

namespace Glycerin.Tests
{
    public class NscrTests
    {
        [Fact]
        public void PaintsTilesFlippedAndWithTheirPaletteRow()
        {
            // tile 1: row 0 runs 1..8 from left to right, rows 1..7 hold 9..15
            NCGR ncgr = Ncgr(Tiles(2, (t, x, y) => t == 0 ? 0 : y == 0 ? 1 + x : 8 + y), 2, 1);
            NCLR nclr = Nclr(32);
            // tile 1; tile 1 flipped left to right with palette 1; tile 1 flipped top to bottom
            NSCR nscr = new NSCR(Reader(NscrBytes(24, 8, 0, 0x0001, 0x1401, 0x0801)));
            // ScreenSize is static, so this setting is shared by every later paint in the process.
            NSCRPainter.ScreenSize = NSCRPainter.ScreenSizes.NORMAL_256x256;

            using Bitmap bmp = NSCRPainter.NSCR2BMP(nscr, ncgr, nclr);
            Assert.Equal(new Size(24, 8), bmp.Size);
            Assert.Equal(1, Index(bmp, 0, 0, nclr));
            Assert.Equal(8, Index(bmp, 7, 0, nclr));
            Assert.Equal(9, Index(bmp, 0, 1, nclr));
            // The flipped copy reverses row 0 and adds 16 for palette 1: x 8 shows 16 + 8 and x 15
            // shows 16 + 1.
            Assert.Equal(16 + 8, Index(bmp, 8, 0, nclr));
            Assert.Equal(16 + 1, Index(bmp, 15, 0, nclr));
            // The vertically flipped tile shows row 7 (15) at its top and row 0, starting with 1,
            // at its bottom.
            Assert.Equal(15, Index(bmp, 16, 0, nclr));
            Assert.Equal(1, Index(bmp, 16, 7, nclr));
        }

        [Fact]
        public void RefusesAScreenSizeAbove3()
        {
            InvalidDataException e = Assert.Throws<InvalidDataException>(() => new NSCR(Reader(NscrBytes(8, 8, 4, 0))));
            Assert.Equal("NSCR: Illegal screen size 0x0004", e.Message);
        }
    }
}
