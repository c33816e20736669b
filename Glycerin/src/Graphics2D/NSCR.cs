/*
 * Parses a screen file: the base constructor reads the common header and requires the magic
 * "RCSN", then exactly one SCRN section is read. That section's body is a flat array of 16-bit
 * tile map entries, which GetData unpacks one at a time.
 */
using System;
using System.IO;
 
namespace Glycerin.Graphics2D {
    public class NSCR : NitroFile {
        public SCRN Scrn { get; private set; }
        public NSCR(BinaryReader reader) : base(reader, "RCSN") {
            Utils.AssertIDE(SectionCount == 1, "Unknown section(s) in NSCR file. Only SCRN is recognized.");
            Scrn = new SCRN(reader);
        }

        public class SCRN : NitroSection {
            public ushort Width { get; private set; }
            public ushort Height { get; private set; }
            public ushort ScreenSize { get; private set; }
            internal ushort BGType { get; private set; }

            private ushort[] data;
            /// <summary>
            /// Each entry packs a tile index in bits 0–9, horizontal flip in bit 10, vertical flip
            /// in bit 11 and a palette row in bits 12–15; for example 0x5C07 yields tile 7, both
            /// flips set and palette 5.
            /// </summary>
            public void GetData(int index, out int tileIndex,out int palIndex, out bool flipX, out bool flipY) {
                ushort val = data[index];
                tileIndex = val & 0x3ff;
                flipX = (val & 1 << 10) != 0;
                flipY = (val & 1 << 11) != 0;
                palIndex = val >> 12;
            }
            internal ushort this[int index] {
                get { return data[index]; }
            }

            internal SCRN(BinaryReader reader) : base(reader, "NRCS") {//SCRN; little endian
                Width = reader.ReadUInt16();
                Height = reader.ReadUInt16();
                ScreenSize = reader.ReadUInt16();
                BGType = reader.ReadUInt16();
                uint dataLength = reader.ReadUInt32();

                Utils.AssertIDE(ScreenSize <= 3, "NSCR: Illegal screen size 0x{0:X4}", ScreenSize);
                Utils.Warning("screen size: " + ScreenSize);
                if (BGType != 0) {
                    Utils.Warning("NSCR: Unhandled BG Type {0}", BGType);
                }
                Utils.AssertIDE(dataLength <= reader.BaseStream.Length - reader.BaseStream.Position,
                    "NSCR: Data length 0x{0:X} exceeds the remaining file size", dataLength);
 
                // dataLength counts bytes, so it is halved into 16-bit entries; an odd trailing
                // byte is not read.
                data = new ushort[dataLength/2];
                for (int i = 0; i < data.Length; i++)
                    data[i] = reader.ReadUInt16();
            }
        }
    }
}
