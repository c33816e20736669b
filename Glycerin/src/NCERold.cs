/*
 * Parses a cell file: after the common header with magic "RECN", a CEBK section is read,
 * optionally followed by LABL and/or UEXT. CEBK holds a table of cell headers, then per-cell OAM
 * lists located by offsets measured from the end of that table, then partition entries. Each
 * cell's OAMs give sprite position, size, tile index and flips. Bounds are either computed from
 * the OAMs or, for extended cells, read directly from the file.
 */
using System;
using System.Linq;
using System.IO;
 
namespace Glycerin
{
    /// <summary>
    /// The 2D object renderer data.
    /// Parses cell data.
    /// </summary>
    class NCERold : NitroFile {

        private CEBK cebk;
        public CEBK Cebk {
            get { return cebk; }
        }

        private LABL labl;
        public LABL Labl {
            get { return labl; }
        }

        private UEXT uext;
        public UEXT Uext {
            get { return uext; }
        }
 
        public NCERold(BinaryReader reader) : base(reader, "RECN") {
            // Up to three sections are accepted; CEBK is read first whatever the count, and with a
            // single section Labl and Uext stay null.
            Utils.AssertIDE(SectionCount <= 3, "Section count in NCER is not <= 3 but {0:g}", SectionCount);

            cebk = new CEBK(reader);
            long offset = reader.BaseStream.Position;
            // With two sections the second may be LABL or UEXT, so LABL is tried first and on a
            // magic mismatch the stream is rewound and read as UEXT.
            if (SectionCount == 2) {
                try {
                    labl = new LABL(reader);
                } catch (AssertionFailedException) {
                    labl = null;
                    reader.BaseStream.Position = offset;
                    uext = new UEXT(reader);
                }
            } else if (SectionCount > 2) {
                // With three sections the order is fixed, LABL then UEXT, with no fallback.
                labl = new LABL(reader);
                uext = new UEXT(reader);
            }
        }

        /// <summary>
        /// Fields mirror the on-disk header in read order; numCells sets the length of both the
        /// cell array and the partition array.
        /// </summary>
        public class CEBK : NitroSection {
            private ushort numCells;
            private ushort extendedCells;
            private uint twentyfour;
            private int various;
            private uint partitionoffset;
            private uint[] padding;

            private CellData[] cells;
            public bool ExtendedCells {
                get { return extendedCells == 1; }
            }

			public CellData this[int index] {
			    get { return cells[index]; }
			}

            private PartitionData[] partitions;
            public PartitionData[] Partition {
                get { return partitions; }
            }

            public int CellCount {
                get { return cells.Length; }
            }


            public int LeftShift {
                get { return (various & 3); }
            }

            public bool SubImages {
                get { return ((various & 4) > 0); }
            }

            public CEBK(BinaryReader reader)
                : base(reader) {
                // The base constructor has already consumed the 4-byte magic and 4-byte size, so
                // subtracting 8 gives the section start, which partitionoffset and SectionSize are
                // both measured from.
                long origPos = reader.BaseStream.Position - 8;
                
                // AssertIDE throws InvalidDataException rather than AssertionFailedException, so
                // the LABL/UEXT fallback in NCERold does not catch a failure here.
                Utils.AssertIDE(MagicHeader=="KBEC", "magic header of CEBK is not KBEC but {0:s}", MagicHeader);

                numCells = reader.ReadUInt16();
                extendedCells = reader.ReadUInt16();
                Utils.AssertIDE(extendedCells <= 1, "Value at 0xA in CEBK is not 0 or 1, but 0x{0:X}",
                    extendedCells);
                twentyfour = reader.ReadUInt32();
                Utils.AssertIDE(twentyfour == 24,
                    "Value at 0xC in CEBK is not 0x18 but 0x{0:X}", twentyfour);

                // Bits 0–1 are exposed as LeftShift and bit 2 as SubImages; the assertion rejects
                // values above 7.
                various = reader.ReadInt32();
                Utils.AssertIDE(various <= 0x07, "unknown value in CEBK is not <= 7 but 0x{0:X}", various);

                partitionoffset = reader.ReadUInt32();

                padding = new uint[2];
                for (int i = 0; i < padding.Length; i++) {
                    padding[i] = reader.ReadUInt32();
                    Utils.AssertIDE(padding[i] == 0, "Padding in CEBK is not 0");
                }

                // Cell headers are read first as a contiguous table: 8 bytes each, or 16 when
                // ExtendedCells adds the four stored bounds.
                cells = new CellData[numCells];
                if (ExtendedCells) {
                    for (int i = 0; i < numCells; i++) {
                        cells[i] = new CellDataEx(reader);
                    }
                } else {
                    for (int i = 0; i < numCells; i++) {
                        cells[i] = new CellData(reader);
                    }
                }

                // The end of the header table is the base for every FirstOAMOffset; for example an
                // offset of 0x18 puts that cell's first OAM 24 bytes past it.
                long pos = reader.BaseStream.Position;

                // Each cell seeks to its own offset before Fill, so OAM lists may be stored in any
                // order, and two cells pointing at the same offset each read their own copy.
                for (int i = 0; i < numCells; i++) {
                    reader.BaseStream.Position = pos + cells[i].FirstOAMOffset;
                    cells[i].Fill(reader);
                }

                //This isn't fully understood.
                reader.BaseStream.Position = origPos + partitionoffset;
                // One partition per cell, even when the section has no partition table.
                partitions = new PartitionData[numCells];

                //skip magic header
                reader.BaseStream.Position += 16;

                // A zero offset means no table: the seek above still happens but nothing is read,
                // and each cell gets a 0/0 partition.
                if (partitionoffset != 0) {
                    for (int i = 0; i < partitions.Length; i++) {
                        partitions[i] = new PartitionData(reader);
                    }
                } else {
                    for (int i = 0; i < partitions.Length; i++) {
                        partitions[i] = new PartitionData(0,0);
                    }
                }

                // Reset to the section end, since the OAM and partition reads leave the stream at
                // arbitrary positions and the next section must start right after this one.
                reader.BaseStream.Position = origPos + SectionSize;
            }

            /// <summary>
            /// Data for one cell (potentially several OAMs).
            /// </summary>
            public class CellData {
                /// <summary>
                /// Header layout: OAM count, an unnamed 16-bit field shown by ToString, and the OAM
                /// list offset relative to the end of the header table.
                /// </summary>
                private ushort numOAMs;
                private ushort something;
                private uint firstOAMOffset;

                /// <summary>
                /// Null until Fill runs; the indexer and the bound computations read it.
                /// </summary>
                private OAMData[] oams;
                internal uint FirstOAMOffset {
                    get { return firstOAMOffset; }
                }

                public int OAMCount {
                    get { return numOAMs; }
                }

                public OAMData this[int index] {
                    get { return oams[index]; }
                }

                /// <summary>
                /// Computed from the OAMs when no stored bounds exist; X + Width is already the
                /// exclusive end. With no OAMs this overflows from int.MinValue - int.MaxValue.
                /// </summary>
                public virtual int Width {
                    get {
                        int min = int.MaxValue;
                        int max = int.MinValue;
                        for (int i = 0; i < OAMCount; i++) {
                            min = Math.Min(min, this[i].X);
                            max = Math.Max(max, (this[i].X + this[i].Width));
                        }
                        return max - min;

                    }
                }
                public virtual int Height {
                    get {
                        int min = int.MaxValue;
                        int max = int.MinValue;
                        for (int i = 0; i < OAMCount; i++) {
                            min = Math.Min(min, this[i].Y);
                            max = Math.Max(max, (this[i].Y + this[i].Height));
                        }
                        return max - min;
                    }
                }

                /// <summary>
                /// Max values are exclusive (X + Width), and with no OAMs the outputs stay at
                /// int.MaxValue/int.MinValue, an inverted range. For OAMs at X -8 width 16 and X 4
                /// width 8, xMin is -8 and xMax is 12.
                /// </summary>
                public virtual void GetBounds(out int xMin, out int xMax, out int yMin, out int yMax) {
                    xMin = int.MaxValue;
                    xMax = int.MinValue;
                    yMin = int.MaxValue;
                    yMax = int.MinValue;
                    for (int i = 0; i < OAMCount; i++) {
                        xMin = Math.Min(xMin, this[i].X);
                        xMax = Math.Max(xMax, (this[i].X + this[i].Width));
                        yMin = Math.Min(yMin, this[i].Y);
                        yMax = Math.Max(yMax, (this[i].Y + this[i].Height));
                    }
                }

                public CellData(BinaryReader reader) {
                    numOAMs = reader.ReadUInt16();
                    something = reader.ReadUInt16();
                    firstOAMOffset = reader.ReadUInt32();
                }
                /// <summary>
                /// Prints the three header fields, the second one in hex.
                /// </summary>
                public override string ToString() {
                    return string.Format("Pose: #: {0:g}, ?: 0x{1:x}, offset: 0x{2:x}", numOAMs, something, firstOAMOffset);
                }

                /// <summary>
                /// "Fills" the OAMData reference with the OAMData the current
                /// CellData has. Only meant to be used within CEBK.
                /// </summary>
                /// <param name="reader">BinaryReader to read OAMData from.</param>
                public void Fill(BinaryReader reader) {
                    // Reads numOAMs consecutive 6-byte OAM records from the current stream
                    // position; calling it again replaces the array.
                    this.oams = new OAMData[numOAMs];
                    for (int i = 0; i < numOAMs; i++) {
                        this.oams[i] = new OAMData(reader);
                    }
                }
            }

            #region IBounded
            /// <summary>
            /// Extended verion of CellData, with bound information.
            /// Mainly part of Diamond, Pearl, Platinum.
            /// </summary>
            public class CellDataEx : CellData {
                /// <summary>
                /// Stored bounds follow the base header in the order xmax, ymax, xmin, ymin, and
                /// the max values are treated as inclusive.
                /// </summary>
                private short xmax;
                public short XMax {
                    get { return xmax; }
                }
                private short ymax;
                public short YMax {
                    get { return ymax; }
                }
                private short xmin;
                public short XMin {
                    get { return xmin; }
                }
                private short ymin;
                public short YMin {
                    get { return ymin; }
                }

                /// <summary>
                /// Adds 1 because the stored max is inclusive: YMin -16 and YMax 15 give 32.
                /// </summary>
                public override int Height {
                    get { return YMax - YMin + 1; }
                }

                public override int Width {
                    get { return XMax - XMin + 1; }
                }

                /// <summary>
                /// Returns the stored values unchanged, so xMax/yMax here are the inclusive file
                /// values, while the base version reports the exclusive X + Width.
                /// </summary>
                public override void GetBounds(out int xMin, out int xMax, out int yMin, out int yMax) {
                    xMin = xmin;
                    xMax = xmax;
                    yMin = ymin;
                    yMax = ymax;
                }

                public CellDataEx(BinaryReader reader)
                    : base(reader) {
                    xmax = reader.ReadInt16();
                    ymax = reader.ReadInt16();
                    xmin = reader.ReadInt16();
                    ymin = reader.ReadInt16();
                }
            }
            #endregion
            /// <summary>
            /// Data for individual OAM.
            /// </summary>
            public class OAMData {
                private sbyte xpos;
                private sbyte ypos;
                private byte yflags;
                private byte xflags;
                private bool flipX;
                private bool flipY;
                private byte[] dimensions;
                /// <summary>
                /// Sprite sizes indexed first by the top two bits of yflags (row 0 equal sides, row
                /// 1 wider than tall, row 2 taller than wide), then by the top two bits of xflags;
                /// each entry is {width, height}.
                /// </summary>
                private static byte[][][] matrix;
                static OAMData() {
                    matrix = new byte[3][][];
                    for (int i = 0; i < 3; i++) {
                        matrix[i] = new byte[4][];
                    }
                    matrix[0][0] = new byte[2] {8, 8};
                    matrix[0][1] = new byte[2] {16, 16};
                    matrix[0][2] = new byte[2] {32, 32};
                    matrix[0][3] = new byte[2] {64, 64};
                    matrix[1][0] = new byte[2] { 16, 8 };
                    matrix[1][1] = new byte[2] { 32, 8 };
                    matrix[1][2] = new byte[2] { 32, 16 };
                    matrix[1][3] = new byte[2] { 64, 32 };
                    matrix[2][0] = new byte[2] { 8, 16 };
                    matrix[2][1] = new byte[2] { 8, 32 };
                    matrix[2][2] = new byte[2] { 16, 32 };
                    matrix[2][3] = new byte[2] { 32, 64 };
                }
                public bool FlipX {
                    get { return flipX; }
                }
                public bool FlipY {
                    get { return flipY; }
                }
                private ushort tidx;
                public ushort TileIndex {
                    // Only the low 11 bits are the tile index; for example tidx 0x1805 gives 5.
                    get { return (ushort)((tidx) & 0x7ff); }
                }
                public sbyte X {
                    get { return xpos; }
                }
                public sbyte Y {
                    get { return ypos; }
                }
                public byte Width {
                    get { return dimensions[0]; }
                }
                public byte Height {
                    get { return dimensions[1]; }
                }

                /// <summary>
                /// Record order is y, y attribute byte, x, x attribute byte, then a 16-bit tile
                /// field; the position bytes are signed, so offsets range from -128 to 127.
                /// </summary>
                public OAMData(BinaryReader reader) {
                    ypos = reader.ReadSByte();
                    yflags = reader.ReadByte();
                    xpos = reader.ReadSByte();
                    xflags = reader.ReadByte();
                    tidx = reader.ReadUInt16();

                    // Bit 4 of xflags flips horizontally and bit 5 flips vertically.
                    flipX = (xflags & 0x10) > 0;
                    flipY = (xflags & 0x20) > 0;
                    try {
                        // For example yflags 0x40 and xflags 0x80 select matrix[1][2], a 32×16
                        // sprite; a first index of 3 has no row and is rethrown as a general
                        // Exception.
                        dimensions = matrix[yflags >> 6][xflags >> 6];
                    } catch (IndexOutOfRangeException) {
                        throw new Exception(string.Format("OAM dimension not as expected; unhandled first index {0}",
                            yflags>>6));
                    }
                }

                /// <summary>
                /// Bits above the tile index are shown as a hex suffix, so tidx 0x1805 prints "+3",
                /// followed by both flag bytes in binary.
                /// </summary>
                public override string ToString() {
                    return string.Format(
                          "OAM @{4,2:x}{7:s}: [x{5:s},y{6:s}] = [{0,3},{1,3}], [w,h] = [{2,2},{3,2}]",
                          X, Y, Width, Height, TileIndex, flipX ? "F" : "", flipY ? "F" : "",
                          (tidx > 2047) ? string.Format("+{0:X}", tidx>>11) : "") +
                "\t0b" + string.Format("{0,8:s}, 0b{1,8:s}", 
                    Convert.ToString(yflags, 2),
                    Convert.ToString(xflags, 2));
                }
            }

            /// <summary>
            /// Defines start (in 0x4 bytes) and length (in 0x4 bytes)
            /// of the sequence of images when used as animation.
            /// </summary>
            public class PartitionData {
                //in 0x4-bytes
                private uint start;
                //in 0x4-bytes
                private uint length;

                public uint Start {
                    get { return start; }
                }
                public uint Length {
                    get { return length; }
                }
                /// <summary>
                /// Reads start then length as 32-bit values, 8 bytes per entry.
                /// </summary>
                internal PartitionData(BinaryReader reader) {
                    start = reader.ReadUInt32();
                    length = reader.ReadUInt32();
                } internal PartitionData(uint start, uint length) {
                    this.start = start;
                    this.length = length;
                }

                public override string ToString() {
                    return string.Format("Partition [{0:x}:>{1:x}]", start, length);
                }
 
            }
        }
    }
}
