/*
 * Parses a sectioned cell-animation resource. The constructor walks SectionCount sections, picks a
 * reader for each by its four-character stamp, and keeps the last section of each kind. CEBK reads
 * a small header, then a table of cell records, then each cell's sprite attribute entries, then
 * optional partition records. All of CEBK's offsets are measured from one point just inside the
 * section. OAMData unpacks the three 16-bit sprite attribute words into position, size, flip,
 * palette and tile values.
 */
using System;
using System.IO;

#nullable enable

namespace Glycerin.Graphics2D;

public class NCER : NitroFile {
	public NCER.CEBK? Cebk => this.cellBank;
	private NCER.CEBK? cellBank = null;

	public LABL? Labl => this.labels;
	private LABL? labels = null;

	public UEXT? Uext => this.extension;
	private UEXT? extension = null;

	public NCER(BinaryReader reader) : base(reader, "RECN") {
		for (int i = 0; i < SectionCount; i++) {
			string sectionMagic = new(reader.ReadChars(4));
			// The stamp is only peeked at; rewinding lets the section's own constructor start
			// reading at the stamp.
			reader.BaseStream.Position -= 4;
			long sectionStart = reader.BaseStream.Position;

			NitroSection section;
			switch (sectionMagic) {
				case "KBEC":
					if (cellBank != null)
						Utils.Warning("NCER file has multiple CEBK sections. "
							+ "Ignoring all but the last one.");
					section = cellBank = new(reader);
					break;

				case "LBAL":
					if (labels != null)
						Utils.Warning("NCER file has multiple LABL sections. "
							+ "Ignoring all but the last one.");
					section = labels = new(reader);
					break;

				case "TXEU":
					if (extension != null)
						Utils.Warning("NCER file has multiple UEXT sections. "
							+ "Ignoring all but the last one.");
					section = extension = new(reader);
					break;

				// Any stamp other than the three handled ones aborts the whole parse.
				default:
					throw new InvalidDataException($"Unknown section present in NCER file with"
					                               + $" magic stamp {sectionMagic}.");
			}

			// Seeking by the declared size, rather than trusting the reader's position, keeps the
			// walk in step even though CEBK jumps around inside its section.
			reader.BaseStream.Position = sectionStart + section.SectionSize;
		}
	}

	public class CEBK : NitroSection {
		public int LeftShift { get; private set; }
		public bool SubImages { get; private set; }

		public CEBK.CellData this[int index] {
			get => this.cells[index];
			private set => this.cells[index] = value;
		}
		private CEBK.CellData[] cells;

		public PartitionData[] Partitions => this.partitions;
		private PartitionData[] partitions;

		public int CellCount => this.cells.Length;

		private bool extendedCells;
		private int flags;

		internal CEBK(BinaryReader reader) : base(reader, "KBEC") {
			// The cell, partition and extension offsets read below are all relative to this
			// position.
			long absStart = reader.BaseStream.Position;
			int numCells = reader.ReadInt16();
			int cellExtensions = reader.ReadInt16();
			// Values other than 0 or 1 only warn, which leaves extendedCells at its default of
			// false, so plain records are read.
			if (cellExtensions == 0)
				extendedCells = false;
			else if (cellExtensions == 1)
				extendedCells = true;
			else
				Utils.Warning("Extended Cells indicator is not 0 or 1, but 0x{0:X}", cellExtensions);

			uint cellDataOffset = reader.ReadUInt32();
			flags = reader.ReadInt32();
			// bit 2: SubImage
			// bits 1, 0: Bit shift of character name
			LeftShift = flags & 3;
			SubImages = (flags & 4) > 0;
			if (flags > 7)
				Utils.Warning("u32 `flags' in CEBK has unused bits set to 1. full value: 0x{0:X8}",
				              flags);

			uint partitionDataOffset = reader.ReadUInt32();
			Utils.AssertPadding(reader.ReadBytes(4), "Two padding u32's in CEBK are not paddding.");

			// This word is the offset of the extended (UCAT) section; 0 means there is none.
			if (reader.ReadUInt32() != 0)
				Utils.Warning("NCER contains unsupported UCAT subsection.");

			reader.BaseStream.Position = absStart + cellDataOffset;
			cells = new CEBK.CellData[numCells];
			// A plain cell record is 8 bytes (u16, u16, u32); an extended record adds four 16-bit
			// bounds, making 16 bytes.
			if (extendedCells)
				for (int i = 0; i < numCells; i++)
					this[i] = new CEBK.CellDataEX(reader);
			else
				for (int i = 0; i < numCells; i++)
					this[i] = new CEBK.CellData(reader);

			// OAM offsets are relative to the end of the cell table. ReadOAMs seeks forward by its
			// own offset, so the position must be reset to that end before every cell.
			long end = reader.BaseStream.Position;
			for (int i = 0; i < numCells; i++) {
				reader.BaseStream.Position = end;
				this[i].ReadOAMs(reader);
			}

			partitions = new PartitionData[numCells];

			// With no partition block, every cell gets start 0 and length -1; the -1 is accepted
			// by PartitionData.
			if (partitionDataOffset == 0) {
				for (int i = 0; i < numCells; i++)
					partitions[i] = new(0, -1);
				return;
			}

			reader.BaseStream.Position = absStart + partitionDataOffset;
			// The first word of the partition block is skipped. The second gives where the records
			// begin, relative to the block.
			reader.ReadUInt32();
			uint partitionDataStart = reader.ReadUInt32();

			reader.BaseStream.Position = absStart + partitionDataOffset + partitionDataStart;
			for (int i = 0; i < numCells; i++)
				partitions[i] = new(reader);
		}

		public class CellData {
			private OAMData[] oams;
			public int OAMCount { get; private set; }

			public OAMData this[int index] {
				get => this.oams[index];
				private set => this.oams[index] = value;
			}

			private int unknownValue;
			private uint firstOAMOffset;

			internal CellData(BinaryReader reader) {
				OAMCount = reader.ReadUInt16();
				unknownValue = reader.ReadUInt16();
				firstOAMOffset = reader.ReadUInt32();
			}

			/// <summary>
			/// The box starts at 0 on every side, so it always contains the origin. Double-size
			/// entries count twice their width and height; an entry at X=-8 that is 16 wide and
			/// double gives xMin=-8 and xMax=24.
			/// </summary>
			public virtual void GetBounds(out int xMin, out int xMax, out int yMin,
			                              out int yMax) {
				xMin = 0; xMax = 0; yMin = 0; yMax = 0;
				for (int i = 0; i < OAMCount; i++) {
					xMin = Math.Min(xMin, this[i].X);
					xMax = Math.Max(xMax, this[i].X + this[i].Width
					                      * (this[i].DoubleSize ? 2 : 1));
					yMin = Math.Min(yMin, this[i].Y);
					yMax = Math.Max(yMax, this[i].Y + this[i].Height
					                      * (this[i].DoubleSize ? 2 : 1));
				}
			}

			internal void ReadOAMs(BinaryReader reader) {
				// firstOAMOffset counts from wherever the caller left the stream. Each entry is 6
				// bytes, so an offset of 12 skips two entries.
				reader.BaseStream.Position += firstOAMOffset;
				this.oams = new CEBK.OAMData[OAMCount];

				for (int i = 0; i < OAMCount; i++)
					this[i] = new CEBK.OAMData(reader);
			}
		}

		/// <summary>
		/// The four bounds follow the base record in the order XMax, YMax, XMin, YMin, which
		/// differs from the property order.
		/// </summary>
		public class CellDataEX : CEBK.CellData {
			public int XMax { get; private set; }
			public int XMin { get; private set; }
			public int YMax { get; private set; }
			public int YMin { get; private set; }

			internal CellDataEX(BinaryReader reader) : base(reader) {
				XMax = reader.ReadInt16();
				YMax = reader.ReadInt16();
				XMin = reader.ReadInt16();
				YMin = reader.ReadInt16();
			}
		}

		public class OAMData {
			public int X { get; private set; }
			public int Y { get; private set; }
			public int Width { get; private set; }
			public int Height { get; private set; }
			public int PaletteIndex { get; private set; }
			public int TileIndex { get; private set; }
			public bool FlipH { get; private set; }
			public bool FlipV { get; private set; }
			public bool DoubleSize { get; private set; }
			public int ColorDepth { get; private set; }

			internal OAMData(BinaryReader reader) {
				ushort attribute0 = reader.ReadUInt16();
				ushort attribute1 = reader.ReadUInt16();
				ushort attribute2 = reader.ReadUInt16();

				// Bits 0–7 are a signed 8-bit Y, so a raw 200 becomes -56.
				Y = attribute0 & 0xFF;
				if (Y >= 128) Y -= 256;

				// 0: display
				// 1: display/double size
				// 2: hide
				// 3: hide (double size?)
				bool rotateScale = (attribute0 & 0x100) > 0;
				bool doubleSize = (attribute0 & 0x200) > 0;
				// Bit 9 counts as double size only when the rotate/scale bit 8 is set.
				if (rotateScale) DoubleSize = doubleSize;
				else DoubleSize = false;
				int mode = (attribute0 >> 10) & 3;
				switch (mode) {
					case 1:
						Utils.Warning("OAM mode is not 00 (Normal) but 01 " +
						              "(Semi-Transparent)");
						break;
					case 2:
						Utils.Warning("OAM mode is not 00 (Normal) but 10 " +
						              "(OBJ Window)");
						break;
					case 0:
						break;
					default:
						Utils.Warning("OAM has invalid mode {0}. Defaulting to 00 (Normal).", mode);
						mode = 0;
						break;
				}
				bool mosaic = (attribute0 & 0x1000) > 0;
				if (mosaic) Utils.Warning("OAM has Mosaic flag set.");
				// Colors mode: 0 = 16/16, 1 = 256/1
				ColorDepth = ((attribute0 & 0x2000) > 0) ? 4 : 3;
				// Bits 14–15 of attribute 0 give the shape, 0..3. Shape 3 falls to the default of
				// the size switch below, which throws.
				int shape = attribute0 >> 14;
				Utils.AssertIDE(shape != 3, "OAM has invalid shape type 3");

				// Bits 0–8 are a signed 9-bit X, so a raw 300 becomes -212.
				X = attribute1 & 0x1FF;
				if (X >= 256) X -= 512;
				// In rotate/scale mode, bits 9–13 select a parameter set, and flips do not apply,
				// so both are forced off.
				if (rotateScale) {
					// R/S paramaters...
					int rsSelect = (attribute1 >> 9) & 0x1F;
					if (rsSelect != 0) Utils.Warning("OAM has nonzero R/S parameter selection;"
						                                 + $" {rsSelect}");

					FlipH = false;
					FlipV = false;
				} else {
					// bit 12 = HFlip, bit 13 = VFlip
					int unusedBits = (attribute1 >> 9) & 0x7;
					if (unusedBits != 0)
						Utils.Warning("OAM has bits set in the unused area");
					FlipH = (attribute1 & 0x1000) > 0;
					FlipV = (attribute1 & 0x2000) > 0;
				}

				// Bits 14–15 give size 0..3, which together with shape picks the dimensions; for
				// example, shape 1 with size 2 is 32×16.
				int size = attribute1 >> 14;
				switch (shape) {
					case 0: switch (size) {
							    case 0: Width = 8; Height = 8; break;
							    case 1: Width = 16; Height = 16; break;
							    case 2: Width = 32; Height = 32; break;
							    case 3: Width = 64; Height = 64; break;
							    default: throw new Exception("Impossible OAM Size");
						    } break;
					case 1: switch (size) {
							    case 0: Width = 16; Height = 8; break;
							    case 1: Width = 32; Height = 8; break;
							    case 2: Width = 32; Height = 16; break;
							    case 3: Width = 64; Height = 32; break;
							    default: throw new Exception("Impossible OAM Size");
						    } break;
					case 2: switch (size) {
							    case 0: Width = 8; Height = 16; break;
							    case 1: Width = 8; Height = 32; break;
							    case 2: Width = 16; Height = 32; break;
							    case 3: Width = 32; Height = 64; break;
							    default: throw new Exception("Impossible OAM Size");
						    } break;
					default: throw new Exception("Impossible OAM shape.");
				}

				// Tile index is the low 10 bits; the palette is the top 4 bits, 0..15.
				TileIndex = attribute2 & 0x3ff;
				PaletteIndex = attribute2 >> 12;

				if (PaletteIndex > 0 && ColorDepth == 4)
					Utils.Warning($"OAM has nonzero palette index with color depth 4 (index"
						+ $" {PaletteIndex})");
			}
		}

		public class PartitionData {
			public int Start { get; private set; }
			public int Length { get; private set; }

			/// <summary>
			/// C# evaluates arguments left to right, so start is read before length.
			/// </summary>
			internal PartitionData(BinaryReader reader)
				: this(reader.ReadInt32(), reader.ReadInt32()) { }

			/// <summary>
			/// A length of -1 is allowed; any other negative length trips the assertion.
			/// </summary>
			internal PartitionData(int start, int length) {
				Start = start;
				Utils.AssertIDE(start >= 0, "Partition start is negative ({0} == 0x{0:X8})",
				                start);

				Length = length;
				Utils.AssertIDE(length >= -1, "Partition length is negative and not -1 ({0} ==" +
				                              " x{0:X8}", length);
			}
		}

	}

}
