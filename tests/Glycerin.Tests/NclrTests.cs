/*
 * Checks NCLR palette parsing, the widening of DS 15-bit colours to ARGB, palette painting,
 * byte-exact writing, the raw colour exports and the error a wrong magic raises.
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
    public class NclrTests
    {
        [Fact]
        public void ParsesPalettesAndPaintsThemRowByRow()
        {
            NCLR nclr = Nclr(32);
            Assert.Equal(32, nclr.Pltt.ColorCount);
            Assert.Equal(2, nclr.Pltt.PaletteCount);
            // DS colours are 0bbbbbgggggrrrrr
            Assert.Equal(unchecked((int)0xFFF80000), DSMath.Bgr2Argb(0x001F));
            // Palette 1, entry 2 is flat colour 1 * 16 + 2 = 18.
            Assert.Equal(DSMath.Bgr2Argb(Bgr(18)), nclr.Pltt[1, 2]);

            using Bitmap bmp = NCLRPainter.NCLR2BMP(nclr, 2);
            // Each colour becomes a 2x2 square, 16 to a row, one palette per pair of rows: (31,1)
            // is colour 31 / 2 = 15 and (2,2) is colour 16 + 2 / 2 = 17.
            Assert.Equal(new Size(32, 4), bmp.Size);
            Assert.Equal(nclr.Pltt[0], bmp.GetPixel(0, 0).ToArgb());
            Assert.Equal(nclr.Pltt[15], bmp.GetPixel(31, 1).ToArgb());
            Assert.Equal(nclr.Pltt[17], bmp.GetPixel(2, 2).ToArgb());
        }

        [Fact]
        public void WriteNCLRWritesAFileThatReadsBackTheSame()
        {
            byte[] original = NclrBytes(16, 3, pcmp: true);
            NCLR nclr = new NCLR(Reader(original));
            MemoryStream output = new MemoryStream();
            NCLRWriter.WriteNCLR(output, nclr);
            Assert.Equal(original, output.ToArray());

            NCLR again = new NCLR(Reader(output.ToArray()));
            Assert.Equal(nclr.Pltt[15], again.Pltt[15]);
            Assert.Equal(1, again.Pcmp[1]);
        }

        [Fact]
        public void WriteRawAndWriteACTWriteEachColourInTheirFormat()
        {
            NCLR nclr = Nclr(2);
            // colour 1 is 0x002A: red 10, green 1, blue 0
            byte[] Raw(NCLRWriter.ColorFormat format)
            {
                MemoryStream ms = new MemoryStream();
                NCLRWriter.WriteRaw(ms, nclr, format);
                // With two colours, the second half of the output is colour 1 alone.
                return ms.ToArray()[((int)ms.Length / 2)..];
            }
            // Five-bit channels widen by << 3, so red 10 gives 80 and green 1 gives 8.
            Assert.Equal(new byte[] { 0xFF, 80, 8, 0 }, Raw(NCLRWriter.ColorFormat.Format_32bpc_argb));
            Assert.Equal(new byte[] { 0, 8, 80, 0xFF }, Raw(NCLRWriter.ColorFormat.Format_32bpc_bgra));
            Assert.Equal(new byte[] { 80, 8, 0 }, Raw(NCLRWriter.ColorFormat.Format_24bpc_rgb));
            Assert.Equal(new byte[] { 0, 8, 80 }, Raw(NCLRWriter.ColorFormat.Format_24bpc_bgr));
            Assert.Equal(new byte[] { 0x2A, 0 }, Raw(NCLRWriter.ColorFormat.Format_16bpc_bgr555));

            MemoryStream act = new MemoryStream();
            NCLRWriter.WriteACT(act, nclr);
            // Skipping colour 0's three bytes leaves colour 1 in RGB order, with nothing written
            // after it.
            Assert.Equal(Raw(NCLRWriter.ColorFormat.Format_24bpc_rgb), act.ToArray()[3..]);
        }

        [Fact]
        public void AWrongMagicIsRefusedWithItsMessage()
        {
            byte[] ncgr = NcgrBytes(new byte[64], 1, 1);
            InvalidDataException e = Assert.Throws<InvalidDataException>(() => new NCLR(Reader(ncgr)));
            // The magic actually found in the NCGR data is quoted back in the message.
            Assert.Equal("Required Magic Header 'RLCN' not found. ('RGCN')", e.Message);
        }
    }
}
