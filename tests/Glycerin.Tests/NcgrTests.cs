/*
 * Builds small NCGR files with the shared Files helpers, paints them with NCGRPainter and checks
 * single pixels by palette index, so each assertion fixes where one tile's data lands. It covers
 * linear, tiled and blocked layouts, 4bpp and 8bpp data, byte-exact writing and the error for an
 * unknown depth code.
 */
using System.Drawing;
using System.IO;
using Glycerin.Drawing.Graphics2D;
using Glycerin.Graphics2D;
using Glycerin.IO.Graphics2D;
using Xunit;
using static Glycerin.Tests.Files;

namespace Glycerin.Tests
{
    public class NcgrTests
    {
        // 4x2 tiles; tile t holds index t + 1, but its top-left pixel in tile 0 is 0
        static readonly byte[] Pixels = Tiles(8, (t, x, y) => t == 0 && x == 0 && y == 0 ? 0 : t + 1);

        [Fact]
        public void Paints4bppTilesInEachDrawMode()
        {
            // ColorDepth 3 is the 4bpp code, and Width counts tiles, not pixels, so 4 tiles give a
            // 32-pixel bitmap.
            NCGR ncgr = Ncgr(Pixels, 4, 2);
            NCLR nclr = Nclr(16);
            Assert.Equal(3, ncgr.Char.ColorDepth);
            Assert.Equal(4, ncgr.Char.Width);

            using Bitmap linear = NCGRPainter.NCGR2BMP(ncgr, nclr, NCGRPainter.NCGRDrawMode.LINEAR, false);
            // Linear mode runs the tile bytes straight along 32-pixel rows, so tile 0's 64 pixels
            // fill rows 0-1: (31,1) is its last pixel, value 1, and (0,2) starts tile 1, value 2.
            Assert.Equal(new Size(32, 16), linear.Size);
            // With the last argument false, index 0 comes out as ARGB 0; the tiled call passes
            // true and gets palette colour 0 instead.
            Assert.Equal(0, linear.GetPixel(0, 0).ToArgb());
            Assert.Equal(1, Index(linear, 31, 1, nclr));
            Assert.Equal(2, Index(linear, 0, 2, nclr));

            using Bitmap tiled = NCGRPainter.NCGR2BMP(ncgr, nclr, NCGRPainter.NCGRDrawMode.TILED, true);
            Assert.Equal(nclr.Pltt[0], tiled.GetPixel(0, 0).ToArgb());
            // Tiled mode puts tile t at column t % 4, row t / 4: x 16 is tile 2, value 3, and
            // (31,15) is tile 7, value 8.
            Assert.Equal(3, Index(tiled, 16, 0, nclr));
            Assert.Equal(8, Index(tiled, 31, 15, nclr));

            // blocks of 2x2 tiles: tiles 0-3 on the left, 4-7 on the right
            using Bitmap blocked = NCGRPainter.NCGR2BMP(ncgr, nclr, NCGRPainter.NCGRDrawMode.BLOCKED, false);
            // Inside a block tiles go left to right, then down: (8,0) is tile 1 and (0,8) is tile
            // 2.
            Assert.Equal(2, Index(blocked, 8, 0, nclr));
            Assert.Equal(3, Index(blocked, 0, 8, nclr));
            Assert.Equal(5, Index(blocked, 16, 0, nclr));
            Assert.Equal(8, Index(blocked, 31, 15, nclr));
        }

        [Fact]
        public void BlockedDrawingDrawsANarrowRestAsOneColumn()
        {
            // 5x4 tiles: a block of 4x4 tiles (0-15), then a column of one tile (16-19)
            NCGR ncgr = Ncgr(Tiles(20, (t, x, y) => t % 15 + 1), 5, 4);
            NCLR nclr = Nclr(16);
            using Bitmap blocked = NCGRPainter.NCGR2BMP(ncgr, nclr, NCGRPainter.NCGRDrawMode.BLOCKED, false);
            // (31,31) is tile 15, the last of the 4x4 block, which % 15 wraps to value 1; x 32
            // starts the column with tile 16 (value 2), and (39,31) is tile 19 (value 5).
            Assert.Equal(1, Index(blocked, 31, 31, nclr));
            Assert.Equal(2, Index(blocked, 32, 0, nclr));
            Assert.Equal(5, Index(blocked, 39, 31, nclr));
        }

        [Fact]
        public void Reads8bppPixelsAsWholeBytes()
        {
            NCGR ncgr = Ncgr(Tiles(1, (t, x, y) => 100 + y * 8 + x), 1, 1, depth: 4);
            NCLR nclr = Nclr(256, 4);
            Assert.Equal(4, ncgr.Char.ColorDepth);
            using Bitmap bmp = NCGRPainter.NCGR2BMP(ncgr, nclr, NCGRPainter.NCGRDrawMode.TILED, false);
            // (3,2) holds 100 + 2 * 8 + 3 = 119, a value only a whole byte per pixel can carry.
            Assert.Equal(119, Index(bmp, 3, 2, nclr));
        }

        [Fact]
        public void WriteNCGRWritesTheFileItWasReadFrom()
        {
            byte[] original = NcgrBytes(Pixels, 4, 2);
            MemoryStream output = new MemoryStream();
            NCGRWriter.WriteNCGR(output, new NCGR(Reader(original)));
            Assert.Equal(original, output.ToArray());
        }

        [Fact]
        public void WriteNCGRLeavesTheNCGRAsItWas()
        {
            NCGR ncgr = Ncgr(Pixels, 4, 2);
            MemoryStream first = new MemoryStream(), second = new MemoryStream();
            NCGRWriter.WriteNCGR(first, ncgr);
            NCGRWriter.WriteNCGR(second, ncgr);
            Assert.Equal(first.ToArray(), second.ToArray());
            using Bitmap bmp = NCGRPainter.NCGR2BMP(ncgr, Nclr(16), NCGRPainter.NCGRDrawMode.TILED, false);
            Assert.Equal(8, Index(bmp, 31, 15, Nclr(16)));
        }

        [Fact]
        public void RefusesAColourDepthOtherThan4Or8bpp()
        {
            byte[] data = NcgrBytes(Pixels, 4, 2, depth: 5);
            InvalidDataException e = Assert.Throws<InvalidDataException>(() => new NCGR(Reader(data)));
            Assert.Equal("Color Depth of CHAR is not 3 or 4 but 0x5", e.Message);
        }
    }
}
