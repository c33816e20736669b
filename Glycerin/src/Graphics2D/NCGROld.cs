/*
 * Reads a graphics file made of a required CHAR section of palette indexes and an optional CPOS
 * section. Format 3 data, which packs two indexes per byte, is unpacked to one index per byte.
 * After that, every accessor can address pixels directly. Tile, linear and sub-rectangle copies
 * each check their ranges up front before copying through pointers. Any IndexOutOfRangeException
 * raised inside the copy is rethrown with the offending index in the message. The outer class only
 * forwards to its CHAR section.
 */
using System;
using System.IO;
using Glycerin.Interfaces;


namespace Glycerin.Graphics2D {
    public class NCGROld : NitroFile, IGraphics {

        public class CHAR : NitroSection, IGraphics {
            /// <summary>
            /// Width and height as read, with height first in the file; GetSubImage uses width*8 as
            /// the source row stride and does nothing when width is -1.
            /// </summary>
            private short width, height;
            private uint format;
            private ushort flags1;
            private ushort unknown1b;
            private uint unknown2;
            private uint dataLength;
            private uint twentyfour;
            /// <summary>
            /// One palette index per byte; for format 3, each file byte was split into two entries,
            /// low nibble first.
            /// </summary>
            private byte[] indices;


            public uint Format {
                get { return this.format; }
            }
            public ushort Flags1 {
                get { return this.flags1; }
            }
            public ushort Unknown1B {
                get { return this.unknown1b; }
            }
            public uint Unknown2 {
                get { return this.unknown2; }
            }
            public int Width {
                get { return this.width; }
            }
            public int Height {
                get { return this.height; }
            }


            /// <summary>
            /// Gets an 8x8 tile as a byte array.
            /// </summary>
            /// <param name="tilenr"></param>
            /// <returns></returns>
            public unsafe byte[] GetTile(int tilenr) {
                byte[] data = new byte[64];
                // Tile n occupies the 64 bytes starting at n*64; the long cast keeps n*64+64 from
                // wrapping, as it would for n = 0x4000000 in int.
                if (tilenr < 0 || (long)tilenr * 64 + 64 > this.indices.Length)
                    throw new IndexOutOfRangeException(string.Format("Tile index ({0:d}) out of range", tilenr));
                // The catch rewraps a range error from the fixed statement so the message names
                // the tile index.
                try {
                    fixed (byte* ptrtl = &this.indices[tilenr * 64], ptrdat = &data[0]) {
                        byte* dataC = ptrtl;
                        byte* datC = ptrdat;
                        for (int i = 0; i < 64; ++i) {
                            *datC++ = *dataC++;
                        }
                    }
                }
                catch (IndexOutOfRangeException e) {
                    throw new IndexOutOfRangeException(string.Format("Tile index ({0:d}) out of range", tilenr), e);
                }
                return data;
            }

            /// <summary>
            /// Writes an 8x8 tile into an array.
            /// </summary>
            /// <param name="outdata"></param>
            /// <param name="tilenr"></param>
            /// <param name="offset"></param>
            public unsafe void GetTile(byte[] outdata, int offset, int tilenr, int scanWidth) {
                // Same tile range check as the one-argument overload; the output range is checked
                // separately below.
                if (tilenr < 0 || (long)tilenr * 64 + 64 > this.indices.Length)
                    throw new IndexOutOfRangeException(string.Format("Tile index ({0:d}) out of range", tilenr));
                // Destination rows are scanWidth apart, so the last row starts at
                // offset+7*scanWidth, and both the first and last rows must fit 8 bytes; offset 0
                // with scanWidth 16 needs 120 bytes.
                long lastRow = offset + 7L * scanWidth;
                if (offset < 0 || lastRow < 0 || offset + 8L > outdata.Length || lastRow + 8 > outdata.Length)
                    throw new IndexOutOfRangeException(string.Format("Output offset ({0:d}) out of range", offset));
                try {
                    fixed (byte* ptrtl = &outdata[offset], ptrdat = &this.indices[tilenr * 64]) {
                        byte* datGC = ptrtl;
                        byte* datC = ptrdat;
                        for (int y = 0; y < 8; ++y) {
                            for (int x = 0; x < 8; ++x)
                                *datGC++ = *datC++;
                            // Skips the rest of the destination row so the next 8 bytes land
                            // directly below.
                            datGC += scanWidth - 8;
                        }
                    }
                }
                catch (IndexOutOfRangeException e) {
                    throw new IndexOutOfRangeException(string.Format("Tile index ({0:d}) out of range", tilenr), e);
                }
            }

            /// <summary>
            /// Writes an at least <param name="length">-length</param> array in outdata.
            /// </summary>
            /// <param name="outdata"></param>
            /// <param name="offset"></param>
            /// <param name="length"></param>
            public unsafe void GetData(byte[] outdata, int outOffset, int inOffset, int length) {

                // Ranges are checked only for positive lengths; for zero or less the loop copies
                // nothing, but the fixed statement still indexes both offsets, and an out-of-range
                // one is rethrown by the catch.
                if (length > 0) {
                    if (inOffset < 0 || inOffset + (long)length > this.indices.Length)
                        throw new IndexOutOfRangeException(string.Format("Pixel index ({0:d}) out of range", inOffset));
                    if (outOffset < 0 || outOffset + (long)length > outdata.Length)
                        throw new IndexOutOfRangeException(string.Format("Output offset ({0:d}) out of range", outOffset));
                }

                try {
                    fixed (byte* ptrout = &outdata[outOffset], ptrin = &this.indices[inOffset]) {
                        byte* outC = ptrout;
                        byte* inC = ptrin;
                        for (int i = 0; i < length; ++i) {
                            *outC++ = *inC++;
                        }
                    }
                }
                catch (IndexOutOfRangeException e) {
                    throw new IndexOutOfRangeException(string.Format("Pixel index ({0:d}) out of range", inOffset), e);
                }
            }

            public unsafe void GetSubImage(byte[] outdata, int outoffset, int inOffset, int width, int height) {
                // A stored width of -1 makes the call a no-op, leaving outdata untouched.
                if (this.width == -1)
                    return;

                if (width > 0 && height > 0) {
                    // Checks that the last row's last byte lies inside indices: width 4 (stride
                    // 32), height 8 and span 16 from offset 0 need 7*32+16 = 240 bytes.
                    long stride = this.width * 8L;
                    if (stride < 0 || inOffset < 0 || inOffset + (height - 1) * stride + width > this.indices.Length)
                        throw new IndexOutOfRangeException(string.Format("Pixel index ({0:d}) out of range", inOffset));
                    // The destination is packed with rows back to back, so it needs width*height
                    // bytes from outoffset.
                    if (outoffset < 0 || outoffset + (long)width * height > outdata.Length)
                        throw new IndexOutOfRangeException(string.Format("Output offset ({0:d}) out of range", outoffset));
                }

                try {
                    fixed (byte* ptrout = &outdata[outoffset], ptrin = &this.indices[inOffset]) {
                        byte* outC = ptrout;
                        byte* inC = ptrin;
                        for (int y = 0; y < height; ++y) {
                            for (int x = 0; x < width; ++x) {
                                *outC++ = *inC++;
                            }
                            // Jumps to the same starting column on the next source row.
                            inC += this.width * 8 - width;
                        }
                    }
                }
                catch (IndexOutOfRangeException e) {
                    throw new IndexOutOfRangeException(string.Format("Pixel index ({0:d}) out of range", inOffset), e);
                }
            }


            public unsafe CHAR(BinaryReader reader) :
                base(reader, "RAHC") { //read BigEndian string
                // Taken as the section start, eight bytes back; the constructor ends by seeking to
                // this plus SectionSize.
                long offset = reader.BaseStream.Position - 8;

                this.height = reader.ReadInt16();
                this.width = reader.ReadInt16();
                this.format = reader.ReadUInt32(); //0x3 or 0x4

                Utils.AssertIDE(this.format == 0x3 || this.format == 0x4, "Unhandled graphics format {0:g}", this.format);

                this.flags1 = reader.ReadUInt16();
                this.unknown1b = reader.ReadUInt16();
                this.unknown2 = reader.ReadUInt32();
                // Only bits in 0x0016 may be set in flags1, since 0xFFE9 masks every other bit.
                Utils.AssertIDE((this.flags1 & 0xFFE9) == 0, "Unknown value 1 in CHAR is not as expected");

                this.dataLength = reader.ReadUInt32();
                this.twentyfour = reader.ReadUInt32(); //0x18
                Utils.AssertIDE(this.twentyfour == 0x18, "Last value of CHAR header is not 0x18 but 0x{0:x}", this.twentyfour);

                // Format 3 yields two indexes per file byte, so the array is twice dataLength;
                // byte 0x3A becomes 0x0A then 0x03; other formats are read one index per byte.
                if (this.format == 0x3) {
                    this.indices = new byte[this.dataLength * 2];
                    fixed (byte* ptr = &this.indices[0]) {
                        byte* ptrC = ptr;
                        for (int j = 0; j < this.dataLength; ++j) {
                            byte read = reader.ReadByte();
                            *ptrC++ = (byte)(read & 0xF);
                            *ptrC++ = (byte)(read >> 4);
                        }
                    }
                }
                else
                    this.indices = reader.ReadBytes((int)this.dataLength);

                // Seeks past the section however many bytes were consumed, so the next section is
                // read from its start.
                reader.BaseStream.Position = offset + this.SectionSize;
            }
        }



        private CHAR charSection;

        private CPOS cpos;
        public class CPOS : NitroSection {
            private short x, y, width, height;

            /// <summary>
            /// Gets the X position.
            /// </summary>
            /// <value>
            /// The X position.
            /// </value>
            public short X {
                get { return this.x; }
            }
            /// <summary>
            /// Gets the Y position.
            /// </summary>
            /// <value>
            /// The Y position.
            /// </value>
            public short Y {
                get { return this.y; }
            }
            /// <summary>
            /// Gets the width.
            /// </summary>
            /// <value>
            /// The width.
            /// </value>
            public short Width {
                get { return this.width; }
            }
            /// <summary>
            /// Gets the height.
            /// </summary>
            /// <value>
            /// The height.
            /// </value>
            public short Height {
                get { return this.height; }
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CPOS"/> class.
            /// </summary>
            /// <param name="reader">The reader.</param>
            public CPOS(BinaryReader reader)
                : base(reader, "SOPC") {
                // Same section-start rule as CHAR: eight bytes back, used to seek to the end
                // afterwards.
                long offset = reader.BaseStream.Position - 8;

                this.x = reader.ReadInt16();
                this.y = reader.ReadInt16();
                // As in CHAR, height precedes width in the file.
                this.height = reader.ReadInt16();
                this.width = reader.ReadInt16();

                reader.BaseStream.Position = offset + this.SectionSize;
            }
        }

        /// <summary>
        /// Gets the width.
        /// </summary>
        public int Width {
            // Values as stored in CHAR; GetSubImage treats width as a count of 8-pixel columns.
            get { return this.charSection.Width; }
        }

        /// <summary>
        /// Gets the height.
        /// </summary>
        public int Height {
            get { return this.charSection.Height; }
        }

        /// <summary>
        /// Gets the format.
        /// </summary>
        public uint Format {
            get { return this.charSection.Format; }
        }

        /// <summary>
        /// Gets an 8x8 tile as a byte array.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public byte[] GetTile(int index) { //gets 8x8 tile
            // These accessors forward unchanged to the CHAR section, which does all range checks
            // and throws on bad indexes.
            return this.charSection.GetTile(index);
        }

        /// <summary>
        /// Writes an 8x8 tile into an array.
        /// </summary>
        /// <param name="outdata"></param>
        /// <param name="tileidx"></param>
        /// <param name="offset"></param>
        public void GetTile(byte[] outdata, int offset, int tileidx, int scanWidth) {
            this.charSection.GetTile(outdata, offset, tileidx, scanWidth);
        }

        /// <summary>
        /// Writes an at least length-length array in outdata.
        /// </summary>
        /// <param name="outdata"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        public void GetData(byte[] outdata, int outOffset, int inOffset, int length) {
            this.charSection.GetData(outdata, outOffset, inOffset, length);
        }


        public void GetSubImage(byte[] outdata, int outoffset, int inOffset, int width, int height) {
            this.charSection.GetSubImage(outdata, outoffset, inOffset, width, height);
        }


        /// <summary>
        /// Gets the char section.
        /// </summary>
        /// <value>
        /// The char section.
        /// </value>
        public CHAR Char {
            get { return this.charSection; }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="NCGROld"/> class.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public NCGROld(BinaryReader reader) :
            base(reader, "RGCN") {
            // Expects one or two sections; CHAR is always read first, and CPOS only when a second
            // is declared, with X and Y expected to be zero.
            Utils.AssertIDE(this.SectionCount == 1 || this.SectionCount == 2, "Section count in NCGR file is not 1 or 2, but {0:g}", this.SectionCount);
            this.charSection = new CHAR(reader);
            if (this.SectionCount > 1) {
                this.cpos = new CPOS(reader);
                Utils.AssertIDE(this.cpos.X == 0 && this.cpos.Y == 0, "CPOS X and Y are nonzero");
            }

        }

    }
}
