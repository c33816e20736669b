/*
 * Checks the NDS header reader against a hand-built 0x200-byte header, then the older NCLROld,
 * NCGROld, NCERold, NARC and NSCROld readers on small generated files. Header puts distinct values
 * at known offsets so printed lines can be matched field by field; the NDS tests capture console
 * output and check the reserved-byte error.
 */
using System;
using System.IO;
using Glycerin.Graphics2D;
using Xunit;
using static Glycerin.Tests.Files;

namespace Glycerin.Tests
{
    public class NdsAndOldReaderTests
    {
        static byte[] Header(byte reserved = 0)
        {
            // The 18 bytes copied next fill the 12-byte title, 4-byte game code and 2-byte maker
            // code in turn.
            byte[] header = new byte[0x200];
            "GLYCERINTESTAGLY01"u8.CopyTo(header);
            header[0x14] = 7;
            header[0x15] = reserved;
            header[0x1E] = 2;
            BitConverter.GetBytes(0x4000u).CopyTo(header, 0x20);
            BitConverter.GetBytes(0x1234u).CopyTo(header, 0x40);
            BitConverter.GetBytes(0xBEEFu).CopyTo(header, 0x4C);
            BitConverter.GetBytes(0xCAFEu).CopyTo(header, 0x80);
            return header;
        }

        [Fact]
        public void NDSReadsTheHeaderFieldsAtTheirOffsets()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // Console.Out is restored in finally so a failed assertion cannot leave later tests
            // writing into this StringWriter.
            try
            {
                BinaryReader reader = Reader(Header());
                new NDS(reader).PrintHeader();
                // After construction and printing, the reader sits at 0x200, the end of the
                // header.
                Assert.Equal(0x200, reader.BaseStream.Position);
            }
            finally { Console.SetOut(console); }
            string text = output.ToString();
            Assert.Contains("0x00 Game Title             GLYCERINTEST", text);
            Assert.Contains("0x0C Game Code              AGLY", text);
            Assert.Contains("0x10 Maker Code             01", text);
            Assert.Contains("0x14 Device Capacity        0x07 = 128 Mbit", text);
            Assert.Contains("0x1E ROM version            0x02", text);
            Assert.Contains("0x20 ARM9 Offset            0x4000", text);
            Assert.Contains("0x40 FNT Offset             0x1234", text);
            Assert.Contains("0x4C FAT Size               0xBEEF", text);
            Assert.Contains("0x80 Unpadded ROM Size      0xCAFE", text);
        }

        [Fact]
        public void NDSRefusesReservedBytesThatAreNotZero()
        {
            InvalidDataException e = Assert.Throws<InvalidDataException>(() => new NDS(Reader(Header(1))));
            Assert.Equal("Padding:0x8 at 0x15 is not 0", e.Message);
        }

        [Fact]
        public void NCLROldReadsPalettes()
        {
            NCLROld nclr = new NCLROld(Reader(NclrBytes(32, pcmp: true)));
            Assert.Equal(2, nclr.PaletteCount);
            Assert.Equal(32, nclr.TotalColorCount);
            // nclr[1, 1] is palette 1, entry 1, flat colour 17.
            Assert.Equal(DSMath.Bgr2Argb(Bgr(17)), nclr[1, 1]);
            Assert.Equal(1, nclr.Pcmp[1]);
        }

        [Fact]
        public void NCGROldReadsTiles()
        {
            NCGROld ncgr = new NCGROld(Reader(NcgrBytes(Tiles(2, (t, x, y) => t * 8 + x), 2, 1)));
            Assert.Equal((2, 1, 3u), (ncgr.Width, ncgr.Height, ncgr.Format));
            // Byte 13 of tile 1 is x 5, y 1, so t * 8 + x gives 8 + 5 = 13.
            Assert.Equal(13, ncgr.GetTile(1)[13]);
            byte[] row = new byte[16];
            ncgr.GetSubImage(row, 0, 0, 16, 1);
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 0, 1, 2, 3, 4, 5, 6, 7 }, row);
        }

        [Fact]
        public void NCERoldReadsACellBankAloneAndMeasuresItsCells()
        {
            // The file has a cell bank and no label section, and Labl stays null; the single
            // object gives its cell an 8x8 size.
            NCERold ncer = new NCERold(Reader(Nitro("RECN", Cebk(new[] { new[] { Oam(0, 0, 0, 0, 1) } }))));
            Assert.Null(ncer.Labl);
            Assert.Equal((8, 8), (ncer.Cebk[0].Width, ncer.Cebk[0].Height));
        }

        [Fact]
        public void NARCLeavesTheReaderAtTheEndOfItsFileData()
        {
            // BTAF lists one file, from offset 0 to 4 in GMIF, which the four magic bytes fill.
            byte[] file = Nitro("CRAN",
                Section("BTAF", w => { w.Write(1u); w.Write(0u); w.Write(4u); }),
                Section("BTNF", w => { w.Write(4u); w.Write((ushort)0); w.Write((ushort)1); }),
                Section("GMIF", w => w.Write("RLCN"u8)));
            BinaryReader reader = Reader(file);
            new Glycerin.Archives.NARC(reader);
            Assert.Equal(file.Length, reader.BaseStream.Position);
        }

        [Fact]
        public void NSCROldReadsTileEntries()
        {
            NSCROld nscr = new NSCROld(Reader(NscrBytes(16, 8, 0, 0x0001, 0x5C07)));
            Assert.Equal(16, nscr.Width);
            nscr.GetData(1, out int tile, out int palette, out bool flipX, out bool flipY);
            // 0x5C07 packs tile 7 in bits 0-9, horizontal flip in bit 10, vertical flip in bit 11
            // and palette 5 in bits 12-15.
            Assert.Equal((7, 5, true, true), (tile, palette, flipX, flipY));
        }
    }
}
