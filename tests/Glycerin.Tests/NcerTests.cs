/*
 * Builds NCER files from the Files helpers and checks the parsed CEBK, LABL and UEXT values and
 * the logger's warning about an extended section. It also checks the indices and bitmaps
 * NCERPainter makes from cells. Each expected pixel is traced from an OAM's box, its flips and its
 * tile contents, through the cell's bounds and the 4-pixel border around them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Glycerin.Drawing.Graphics2D;
using Glycerin.Graphics2D;
using Xunit;
using static Glycerin.Tests.Files;

namespace Glycerin.Tests
{
    public class NcerTests
    {
        // tile t holds index t; tile 5 holds 5 in its top row and 6 below
        internal static readonly NCGR Tiles6 = Ncgr(Tiles(6, (t, x, y) => t == 5 && y > 0 ? 6 : t), 6, 1);

        // A: 8x8 at (0,0); B: 16x8 at (-4,0) flipped left to right, under A;
        // C: 8x8 double size at (-16,-16); D: 8x8 at (0,-8) flipped top to bottom
        internal static readonly ushort[][] Cell = {
            Oam(0, 0, 0, 0, 1),
            Oam(-4, 0, 1, 0, 2, flipH: true),
            Oam(-16, -16, 0, 0, 4, doubleSize: true),
            Oam(0, -8, 0, 0, 5, flipV: true),
        };

        [Fact]
        public void ReadsCellsLabelsAndPartitions()
        {
            byte[] file = Nitro("RECN",
                Cebk(new[] { Cell, new[] { Oam(100, 50, 2, 3, 7, palette: 2) } }, flags: 6,
                    partitions: new[] { new[] { 0, 128 }, new[] { 128, 64 } }),
                Labl("cell0", "cell1"),
                Section("TXEU", w => w.Write(1u)));
            NCER ncer = new NCER(Reader(file));

            Assert.Equal(2, ncer.Cebk.CellCount);
            // Flags 6 are expected to read back as a LeftShift of 2 with SubImages set.
            Assert.Equal(2, ncer.Cebk.LeftShift);
            Assert.True(ncer.Cebk.SubImages);
            NCER.CEBK.OAMData b = ncer.Cebk[0][1], c = ncer.Cebk[0][2], other = ncer.Cebk[1][0];
            Assert.Equal((-4, 0, 16, 8, true, false), (b.X, b.Y, b.Width, b.Height, b.FlipH, b.DoubleSize));
            Assert.Equal((-16, -16, true, false), (c.X, c.Y, c.DoubleSize, c.FlipH));
            // Shape 2 with size 3 is expected to give a 32 by 64 OAM; the position, tile 7 and
            // palette 2 come back as written.
            Assert.Equal((100, 50, 32, 64, 7, 2), (other.X, other.Y, other.Width, other.Height, other.TileIndex, other.PaletteIndex));
            Assert.Equal("cell1", ncer.Labl[1]);
            Assert.Equal((128, 64), (ncer.Cebk.Partitions[1].Start, ncer.Cebk.Partitions[1].Length));
            Assert.Equal(1u, ncer.Uext.Value);
        }

        [Fact]
        public void OamColourDepthIs3For16ColoursAnd4For256()
        {
            NCER ncer = Ncer(new[] { Oam(0, 0, 0, 0, 1), Oam(0, 0, 0, 0, 1, colors256: true) });
            // The colors256 bit alone moves the depth from 3 to 4.
            Assert.Equal(3, ncer.Cebk[0][0].ColorDepth);
            Assert.Equal(4, ncer.Cebk[0][1].ColorDepth);
        }

        [Fact]
        public void WarnsOfAnExtendedSectionOnlyWhenItsOffsetIsSet()
        {
            // Swaps Console.Out for a StringWriter and turns on Logger.printConsole, restoring
            // both in finally whether or not the parse throws.
            string Log(uint ucat)
            {
                TextWriter console = Console.Out;
                StringWriter log = new StringWriter();
                Console.SetOut(log);
                Logger.printConsole = true;
                try { new NCER(Reader(Nitro("RECN", Cebk(new[] { new[] { Oam(0, 0, 0, 0, 1) } }, ucat: ucat)))); }
                finally { Logger.printConsole = false; Console.SetOut(console); }
                return log.ToString();
            }
            Assert.DoesNotContain("UCAT", Log(0));
            Assert.Contains("UCAT", Log(0x40));
        }

        [Fact]
        public void Cell2BMPLaysOamsDownInOrderFlippedAndDoubleSize()
        {
            NCER ncer = Ncer(Cell);
            NCLR nclr = Nclr(16);
            int xMin, xMax, yMin, yMax;
            byte[] idxs = NCERPainter.Cell2Idxs(ncer.Cebk[0], 0, false, Tiles6, ncer.Cebk.Partitions[0], out xMin, out xMax, out yMin, out yMax);
            // A spans 0..8, B -4..12 by 0..8, C double size -16..0 both ways and D 0..8 by -8..0,
            // so the union is x -16..12 and y -16..8, 28 by 24 indices.
            Assert.Equal((-16, 12, -16, 8), (xMin, xMax, yMin, yMax));
            Assert.Equal(28 * 24, idxs.Length);

            // cell point (x, y) lands at (x + 20, y + 20): 4 pixels of border, origin at -16
            using Bitmap bmp = NCERPainter.Cell2BMP(ncer.Cebk[0], 0, false, Tiles6, ncer.Cebk.Partitions[0], nclr, false, false);
            Assert.Equal(new Size(36, 32), bmp.Size);
            Assert.Equal(1, Index(bmp, 20, 20, nclr));
            Assert.Equal(1, Index(bmp, 27, 27, nclr));
            // B is flipped left to right, so its left 8 pixels show tile 3 and its right 8 show
            // tile 2.
            Assert.Equal(3, Index(bmp, 16, 20, nclr));
            Assert.Equal(2, Index(bmp, 31, 20, nclr));
            // C's 8x8 tile sits centred in its 16x16 double-size box, at cell -12..-4, which is
            // (8,8)-(15,15); the box's corners stay 0.
            Assert.Equal(4, Index(bmp, 8, 8, nclr));
            Assert.Equal(4, Index(bmp, 15, 15, nclr));
            Assert.Equal(0, Index(bmp, 7, 7, nclr));
            Assert.Equal(0, Index(bmp, 16, 16, nclr));
            // D is flipped top to bottom, so tile 5's top row of 5 shows at cell y -1 and the rows
            // of 6 lie above it.
            Assert.Equal(5, Index(bmp, 20, 19, nclr));
            Assert.Equal(6, Index(bmp, 20, 12, nclr));
        }

        [Fact]
        public void ACellWithoutOamsIsOnePixel()
        {
            NCER ncer = Ncer(new ushort[0][]);
            int xMin, xMax, yMin, yMax;
            Assert.Empty(NCERPainter.Cell2Idxs(ncer.Cebk[0], 0, false, Tiles6, ncer.Cebk.Partitions[0], out xMin, out xMax, out yMin, out yMax));
            using Bitmap bmp = NCERPainter.Cell2BMP(ncer.Cebk[0], 0, false, Tiles6, ncer.Cebk.Partitions[0], Nclr(16), true, false);
            // A cell without OAMs gives no indices, yet its bitmap is still 1 by 1.
            Assert.Equal(new Size(1, 1), bmp.Size);
        }

        [Fact]
        public void Cell2OAMBMPsPaintsEachOamUnflippedFromItsPartition()
        {
            byte[] file = Nitro("RECN", Cebk(new[] { Cell, new[] { Oam(0, 0, 0, 0, 1) } },
                partitions: new[] { new[] { 0, 192 }, new[] { 64, 32 } }));
            NCER ncer = new NCER(Reader(file));
            NCLR nclr = Nclr(16);

            List<Bitmap> oams = NCERPainter.Cell2OAMBMPs(ncer.Cebk[0], 0, false, Tiles6, ncer.Cebk.Partitions[0], nclr, false);
            Assert.Equal(4, oams.Count);
            // Each OAM is painted alone and without flips, so B's 16 by 8 shows tile 2 at the left
            // and tile 3 at the right, and D's top row is 5.
            Assert.Equal(new Size(16, 8), oams[1].Size);
            Assert.Equal(2, Index(oams[1], 0, 0, nclr));
            Assert.Equal(3, Index(oams[1], 15, 0, nclr));
            Assert.Equal(5, Index(oams[3], 0, 0, nclr));

            // the second cell's partition starts 64 bytes, two 4bpp tiles, in
            Bitmap moved = NCERPainter.Cell2OAMBMPs(ncer.Cebk[1], 0, false, Tiles6, ncer.Cebk.Partitions[1], nclr, false)[0];
            // The OAM's tile 1 therefore reads tile 3's pixels.
            Assert.Equal(3, Index(moved, 0, 0, nclr));
        }

        [Fact]
        public void RefusesAnUnknownSection()
        {
            byte[] file = Nitro("RECN", Section("KNBA", w => w.Write(0)));
            InvalidDataException e = Assert.Throws<InvalidDataException>(() => new NCER(Reader(file)));
            // A section magic the NCER reader doesn't know throws InvalidDataException naming it.
            Assert.Equal("Unknown section present in NCER file with magic stamp KNBA.", e.Message);
        }
    }
}
