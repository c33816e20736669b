/*
 * Builds NANR, NMCR and NMAR data in memory with the Files helpers and checks the painters'
 * bitmaps pixel by pixel against palette indices. Each expected size here is the bounds plus a
 * 4-pixel border on each side, which puts the origin at (4 - xMin, 4 - yMin). Each expected pixel
 * is traced from a cell's box through that origin. Index reads transparent as 0, so tests that
 * must tell colour 0 from transparency compare ARGB values directly.
 */
using System.Drawing;
using Glycerin.Drawing.Graphics2D;
using Glycerin.Graphics2D;
using Xunit;
using static Glycerin.Tests.Files;

namespace Glycerin.Tests
{
    /// <summary>NANR animations of cells, NMCR mappings of animations and NMAR animations of mappings.</summary>
    public class AnimationTests
    {
        /// <summary>
        /// Opaque magenta as a signed ARGB int, the form Color.ToArgb returns, so it can be
        /// compared with GetPixel results.
        /// </summary>
        const int Magenta = unchecked((int)0xFFFF00FF);

        // cell 0: index 1 over (0,0)-(8,8); cell 1: index 2 over (-8,-8)-(0,0); cell 2: index 3 over (0,0)-(8,8)
        static readonly NCER Cells = Ncer(new[] { Oam(0, 0, 0, 0, 1) }, new[] { Oam(-8, -8, 0, 0, 2) }, new[] { Oam(0, 0, 0, 0, 3) });
        static readonly NCGR Tiles6 = NcerTests.Tiles6;
        static readonly NCLR Palette = Nclr(16);

        // animation 0: cell 0, then cell 2, one tick each; animation 1: cell 1 for three ticks
        static readonly NANR Parts = Nanr(0, new[] { new[] { 0, 1 }, new[] { 2, 1 } }, new[] { new[] { 1, 3 } });

        // mapping 0: animation 0 at (0,0) and animation 1 at (16,0); mapping 1: animation 1 at (0,0)
        static readonly NMCR Mappings = Nmcr(new[] { new[] { 0, 0, 0 }, new[] { 1, 16, 0 } }, new[] { new[] { 1, 0, 0 } });

        [Fact]
        public void Animation2BMPPaintsEachFrameInItsOwnBox()
        {
            // cell 0 for 4 ticks, cell 1 moved 4 right for 2, cell 0 again for 0 ticks
            NANR nanr = Nanr(2, new[] { new[] { 0, 4, 0, 0 }, new[] { 1, 2, 4, 0 }, new[] { 0, 0, 0, 0 } });
            // FrameCount counts all three frames, Non0LengthFrameCount leaves out the one of 0
            // ticks, and Length sums the delays: 4 + 2 + 0 = 6.
            NANR.ABNK.Animation anim = nanr.Abnk[0];
            Assert.Equal((3, 2, 6), (anim.FrameCount, anim.Non0LengthFrameCount, anim.Length));
            Assert.Equal(4, anim[1].XDisplacement);

            // bounds -4..8 by -8..8, so each frame takes 12+8 by 16+8, its origin at (8,12)
            using Bitmap all = NANRPainter.Animation2BMP(anim, Cells, Tiles6, Palette, false, false, false);
            // With the first flag clear every frame gets a 20-pixel-wide box, 3 x 20 = 60; with it
            // set, as below, the frame of 0 ticks is left out, 2 x 20 = 40.
            Assert.Equal(new Size(60, 24), all.Size);
            using Bitmap bmp = NANRPainter.Animation2BMP(anim, Cells, Tiles6, Palette, true, false, true);
            Assert.Equal(new Size(40, 24), bmp.Size);
            // Frame 0 puts cell 0 at its origin (8,12), covering (8,12)-(15,19). Frame 1's box
            // starts at x = 20, so its origin is (28,12), and cell 1, moved to -4..4 by -8..0,
            // covers (24,4)-(31,11).
            Assert.Equal(1, Index(bmp, 8, 12, Palette));
            Assert.Equal(1, Index(bmp, 15, 19, Palette));
            Assert.Equal(2, Index(bmp, 24, 4, Palette));
            Assert.Equal(2, Index(bmp, 31, 11, Palette));
            Assert.Equal(0, Index(bmp, 32, 12, Palette));
            Assert.Equal(0, bmp.GetPixel(0, 0).ToArgb());
            Assert.Equal(0, bmp.GetPixel(4, 4).ToArgb());
            // With the third flag set the test expects magenta on each origin's row and column
            // where they cross the 4-pixel border, as at (8,1), (1,12), (28,22) and (38,12), while
            // (8,4), inside the box, stays transparent.
            Assert.Equal(Magenta, bmp.GetPixel(8, 1).ToArgb());
            Assert.Equal(Magenta, bmp.GetPixel(1, 12).ToArgb());
            Assert.Equal(Magenta, bmp.GetPixel(28, 22).ToArgb());
            Assert.Equal(Magenta, bmp.GetPixel(38, 12).ToArgb());
            Assert.Equal(0, bmp.GetPixel(8, 4).ToArgb());
        }

        [Fact]
        public void Frame2BMPFillsTheFrameBoxWithColour0()
        {
            NANR nanr = Nanr(2, new[] { new[] { 1, 2, 4, 0 } });
            using Bitmap bmp = NANRPainter.Frame2BMP(nanr.Abnk[0][0], Cells, Tiles6, Palette, 0, 0, -4, 8, -8, 8, true, false);
            Assert.Equal(new Size(20, 24), bmp.Size);
            Assert.Equal(2, Index(bmp, 4, 4, Palette));
            Assert.Equal(2, Index(bmp, 11, 11, Palette));
            // Index would read transparent as 0, so colour 0 inside the box (4,4)-(15,19) is
            // checked by its ARGB, and pixels just outside it, in the border, by ARGB 0.
            Assert.Equal(Palette.Pltt[0], bmp.GetPixel(12, 4).ToArgb());
            Assert.Equal(Palette.Pltt[0], bmp.GetPixel(15, 19).ToArgb());
            Assert.Equal(0, bmp.GetPixel(3, 4).ToArgb());
            Assert.Equal(0, bmp.GetPixel(16, 4).ToArgb());
            Assert.Equal(0, bmp.GetPixel(0, 0).ToArgb());
        }

        [Fact]
        public void MultiplyV16MultipliesSignedQ4_12Values()
        {
            // -1 * 0.5 = -0.5 and -0.5 * -0.5 = 0.25
            Assert.Equal((ushort)0xF800, DSMath.MultiplyV16(0xF000, 0x0800));
            Assert.Equal((ushort)0x0400, DSMath.MultiplyV16(0xF800, 0xF800));
        }

        [Fact]
        public void AFrameThatNeitherTurnsNorScalesPaintsTheCellAsItIs()
        {
            NANR nanr = Nanr(1, new[] { new[] { 0, 1, 0, 0 } });
            int xMin, xMax, yMin, yMax;
            // Abnk writes type 1 frames with a zero ushort and two 0x1000 words, so the cell's 8x8
            // box and its 64 indices come through unchanged.
            byte[] idxs = NANRPainter.Frame2Idxs(nanr.Abnk[0][0], Cells, Tiles6, 0, 0, out xMin, out xMax, out yMin, out yMax);
            Assert.Equal((0, 8, 0, 8), (xMin, xMax, yMin, yMax));
            Assert.All(idxs, i => Assert.Equal(1, i));
        }

        [Fact]
        public void Mapping2BMPPaintsEachPartAtItsFrameAndPlace()
        {
            NMCR.MCBK.Mapping map = Mappings.Mcbk[0];
            // The two parts' animations last 2 and 3 ticks; the test expects the mapping's length
            // to be 6.
            Assert.Equal(6, map.GetLength(Parts));

            FrameSet frames = new FrameSet(2);
            // Part 0 shows frame 1 of animation 0, which is cell 2 with index 3. Part 1 stays at
            // frame 0 of animation 1, cell 1 with index 2, which its offset of 16 places at
            // (12,4)-(19,11).
            frames[0] = 1;
            // bounds 0..16 by -8..8: mapping point (x, y) at (4 + x, 12 + y)
            using Bitmap bmp = NMCRPainter.Mapping2BMP(map, frames, Parts, Cells, Tiles6, Palette, false, false, false);
            Assert.Equal(new Size(24, 24), bmp.Size);
            Assert.Equal(3, Index(bmp, 4, 12, Palette));
            Assert.Equal(3, Index(bmp, 11, 19, Palette));
            Assert.Equal(2, Index(bmp, 12, 4, Palette));
            Assert.Equal(2, Index(bmp, 19, 11, Palette));
            Assert.Equal(0, bmp.GetPixel(4, 4).ToArgb());
            Assert.Equal(0, bmp.GetPixel(0, 8).ToArgb());
        }

        [Fact]
        public void FoMA2BMPPaintsTheMappingOfAFrameWhereTheAnimationPutsIt()
        {
            // mapping 0 at (0,0) for 2 ticks, then mapping 1 moved 4 right for 2
            NMAR nmar = new NMAR(Reader(Nitro("RAMN", Abnk(2, new[] { new[] { 0, 2, 0, 0 }, new[] { 1, 2, 4, 0 } }), Labl("walk"))));
            Assert.Equal("walk", nmar.Labl[0]);
            FrameSet inner = new FrameSet(2);

            // bounds -4..16 by -8..8: animation point (x, y) at (8 + x, 12 + y)
            using Bitmap first = NMARPainter.FoMA2BMP(nmar.Abnk[0], 0, inner, Mappings, Parts, Cells, Tiles6, Palette, false, false, false);
            Assert.Equal(new Size(28, 24), first.Size);
            Assert.Equal(1, Index(first, 8, 12, Palette));
            Assert.Equal(2, Index(first, 16, 4, Palette));
            Assert.Equal(2, Index(first, 23, 11, Palette));

            using Bitmap second = NMARPainter.FoMA2BMP(nmar.Abnk[0], 1, inner, Mappings, Parts, Cells, Tiles6, Palette, false, false, false);
            // Frame 1 draws mapping 1 alone, cell 1 at (-4,-8)-(4,0), so (4,4)-(11,11) hold index
            // 2 and the spots that frame 0 filled are transparent.
            Assert.Equal(2, Index(second, 4, 4, Palette));
            Assert.Equal(2, Index(second, 11, 11, Palette));
            Assert.Equal(0, second.GetPixel(12, 4).ToArgb());
            Assert.Equal(0, second.GetPixel(8, 12).ToArgb());
            Assert.Equal(0, second.GetPixel(0, 0).ToArgb());
        }

        [Fact]
        public void AnNMAROfItsAnimationsAloneHasNoLabels()
        {
            NMAR nmar = new NMAR(Reader(Nitro("RAMN", Abnk(2, new[] { new[] { 0, 2, 0, 0 } }))));
            Assert.Equal(1, nmar.Abnk.AnimationCount);
            // Without a LABL section Labl stays null rather than empty.
            Assert.Null(nmar.Labl);
        }

        [Fact]
        public void FoMA2BMPRefusesFramesThatTurnOrScale()
        {
            NMAR nmar = new NMAR(Reader(Nitro("RAMN", Abnk(1, new[] { new[] { 0, 2, 0, 0 } }))));
            // Abnk writes type 1 frames with no turn and a scale of 0x1000, and FoMA2BMP still
            // refuses them by their type alone.
            System.Exception e = Assert.Throws<System.Exception>(() => NMARPainter.FoMA2BMP(nmar.Abnk[0], 0, new FrameSet(2), Mappings, Parts, Cells, Tiles6, Palette, false, false, false));
            Assert.Equal("NMAR contains unhandled FrameData of type 1.", e.Message);
        }
    }
}
