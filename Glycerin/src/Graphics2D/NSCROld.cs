using System;
using System.Linq;
using System.IO;
using Glycerin.Interfaces;
using System.Runtime.CompilerServices;
 
namespace Glycerin.Graphics2D {
    /// <summary>
    /// Parses screen data.
    /// </summary>
    public class NSCROld : NitroFile, ITileMap {
 
        private SCRN scrn;

        /// <summary>
        /// Width of the image in tiles.
        /// </summary>
        public int Width {
            get { return scrn.Width; }
        }
        /// <summary>
        /// Height of the image in tiles
        /// </summary>
        public int Height {
            get { return scrn.Height; }
        }

        /// <summary>
        /// Get data from the screen. If we could find a way to 
        /// pass by reference, life would be easier.
        /// </summary>
        /// <param name="index">Index in 1D array of data.</param>
        /// <param name="tileIdx">Index of the 8*8 tile in the NCGR.</param>
        /// <param name="palNr">Index of the palette row in the NCLR.</param>
        /// <param name="flipX">Whether or not to flip this tile horizontally.</param>
        /// <param name="flipY">Whether or not to flip this tile vertically.</param>
        public void GetData(int index, out int tileIdx, out int palNr, out bool flipX, out bool flipY) {
            scrn.GetData(index, out tileIdx, out palNr, out flipX, out flipY);
        }

        /// <summary>
        /// Check whether a file is an NSCR file.
        /// </summary>
        /// <param name="filename">Filename to check.</param>
        /// <returns>True iff the file starts with NSCN.</returns>
        public static bool IsNSCR(string filename) {
            // Opens the file only to peek the first four chars; a file shorter than four bytes
            // yields a shorter string and so returns false.
            using BinaryReader br = new BinaryReader(File.OpenRead(filename));
            string s = new string(br.ReadChars(4));
            br.BaseStream.Position = 0;
            br.Close();
            // The magic is stored byte-reversed, so a screen file reads as "RCSN".
            return s == "RCSN";
        }


        /// <summary>
        /// Requires exactly one section, and it is parsed as SCRN right after the header.
        /// </summary>
        public NSCROld(BinaryReader reader) : base(reader) {
            Utils.AssertIDE(MagicHeader=="RCSN", "Magic header for NSCR is not RCSN but {0:s}", 
                MagicHeader); //NSCR; little endian
            Utils.AssertIDE(SectionCount == 1, "Section count for NSCR is not 1" );
            scrn = new SCRN(reader);
        }

        public class SCRN : NitroSection, ITileMap {
            private ushort width;
            public int Width {
                get { return width; }
            }
            private ushort height;
            public int Height {
                get { return height; }
            }

            private ushort one;
            private ushort type;
            private uint dataLength;
            private int[] data;

            /// <summary>
            /// Get data from the screen. If we could find a way to 
            /// pass by reference, life would be easier.
            /// </summary>
            /// <param name="index">Index in 1D array of data.</param>
            /// <param name="tileIdx">Index of the 8*8 tile in the NCGR.</param>
            /// <param name="palNr">Index of the palette row in the NCLR.</param>
            /// <param name="flipX">Whether or not to flip this tile horizontally.</param>
            /// <param name="flipY">Whether or not to flip this tile vertically.</param>
            public void GetData(int index, out int tileIdx, out int palNr, out bool flipX, out bool flipY) {
                // Each entry packs a 16-bit value: bits 0-9 tile index, bit 10 flip X, bit 11 flip
                // Y, bits 12-15 palette row. Example: 0x5C07 gives tile 7, flipX and flipY set,
                // palette 5.
                int value = data[index];
                tileIdx = value & 0x3ff;
                palNr = value >> 12;
                flipX = (value & 1 << 10) > 0;
                flipY = (value & 1 << 11) > 0;
            }

            public SCRN(BinaryReader reader) : base(reader) {
                // The section header (magic plus size) has already been read, so the section
                // starts 8 bytes back; this is used to skip to the section end.
                long origPos = reader.BaseStream.Position - 8;
                width = reader.ReadUInt16();
                height = reader.ReadUInt16();
                one = reader.ReadUInt16();
                type = reader.ReadUInt16(); 
                dataLength = reader.ReadUInt32();

                Utils.AssertIDE(one <= 2, "Unknown value in SCRN is not 1 or 2 but 0x{0:x}", one);
                Utils.AssertIDE(type == 0, "BG type is not 0 but 0x{0:x}", type);
                // Rejects a data length larger than what remains in the stream before allocating
                // the array.
                Utils.AssertIDE(dataLength <= reader.BaseStream.Length - reader.BaseStream.Position,
                    "SCRN data length 0x{0:x} exceeds the remaining file size", dataLength);
                unsafe {
                    // dataLength is in bytes and each entry is two bytes; an odd length drops the
                    // last byte, and zero gives an empty map.
                    data = new int[dataLength/2];
                    // Taking &data[0] on an empty array would throw, so the fixed block is skipped
                    // then.
                    if (data.Length > 0) {
                        fixed (int* pstart =&data[0]) {
                            int* p = pstart;
                            for (int i = 0; i <data.Length; i++) {
                                *p++ = reader.ReadUInt16();
                            }
                        }
                    }
                }
                // Jumps to the section end, so bytes the loop did not read are skipped and the
                // next section starts at the right place.
                reader.BaseStream.Position = origPos + SectionSize;
            }
        }

    }
}
