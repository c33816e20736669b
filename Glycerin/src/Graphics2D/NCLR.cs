/*
 * Parses an NCLR palette file. The NitroFile base reads first, then a PLTT section of colors, then
 * a PCMP section of indices when the header reports two sections. PLTT keeps the raw 16-bit values
 * and their ARGB conversions in two arrays of equal length. Its two-argument accessors map a
 * palette and color number onto those flat arrays with a stride of 16 or 256, chosen by
 * ColorDepth.
 */
using System.IO;
using Glycerin;
using Glycerin.Graphics2D;

namespace Glycerin.Graphics2D
{
	public class NCLR: NitroFile
	{
		public PLTT Pltt
		{
			get; private set;
		}

		public PCMP Pcmp
		{
			get; private set;
		}

		public NCLR(BinaryReader reader) : base(reader, "RLCN")
		{
			// additional extension: if sections are dumped independently
			Utils.AssertIDE(SectionCount > 0 && SectionCount <= 2, "NCLR can only have 2 sections; PLTT and PCMP.");
			long startPos = reader.BaseStream.Position;
			Pltt = new PLTT(reader);
			if(SectionCount > 1)
			{
				// PCMP is located by skipping the whole PLTT section from where it began, not from
				// where the PLTT reader stopped.
				reader.BaseStream.Position = startPos + Pltt.SectionSize;
				Pcmp = new PCMP(reader);
			}
		}

		public class PLTT : NitroSection
		{
			private ushort[] data;
			private int[] colors;

			public ushort ColorDepth
			{
				get; private set;
			}
			
			public ushort Unknown1
			{
				get; private set;
			}
			
			public uint Unknown2
			{
				get; private set;
			}
			
			internal uint DataLength
			{
				get; private set;
			}

			public int ColorCount
			{
				get
				{
					return data.Length;
				}
			}

			public int PaletteCount
			{
				get
				{
					// Depth 3 groups colors into 16-color palettes and any other depth into
					// 256-color palettes, so 48 colors at depth 3 give 3 palettes.
					if(ColorDepth == 3)
						return (ColorCount + 15) / 16;
					else
						return (ColorCount + 255) / 256;
				}
			}

			public ushort getData(int index)
			{
				// Indices past the end give 0x8000 instead of throwing.
				if(data.Length > index)
					return data[index];
				return 0x8000;
			}

			public ushort getData(int palIndex, int colorIndex)
			{
				return getData(palIndex * (ColorDepth == 3 ? 16 : 256) + colorIndex);
			}

			public int this[int index]
			{
				get
				{
					if(colors.Length > index)
						return colors[index];
					// Indices past the end wrap, so with 40 colors index 45 returns color 5.
					return colors[index % colors.Length];
				}
			}

			public int this[int palette, int color]
			{
				get
				{
					return this[palette * (ColorDepth == 3 ? 16 : 256) + color];
				}
			}

			internal PLTT(BinaryReader reader) : base(reader, "TTLP")
			{
				long startPos = reader.BaseStream.Position;

				ColorDepth = reader.ReadUInt16();
				Unknown1 = reader.ReadUInt16();
				Unknown2 = reader.ReadUInt32();
				Utils.AssertIDE(Unknown2 <= 1, "Second unknown value in PLTT is not 0 or 1");
				DataLength = reader.ReadUInt32();
				uint dataOffset = reader.ReadUInt32();
				// For example, SectionSize 0x218 and dataOffset 0x10 give (0x218 - 0x18) / 2 = 256
				// two-byte colors.
				int nrColors = (int)((SectionSize - (dataOffset+8))/2u);
				data = new ushort[nrColors];
				colors = new int[nrColors];

				// dataOffset counts from where this constructor started reading, not from the file
				// start.
				reader.BaseStream.Position = startPos + dataOffset;
				for(int i = 0; i < nrColors; i++)
				{
					data[i] = reader.ReadUInt16(); // the true, actual value
					colors[i] = DSMath.Bgr2Argb(data[i]);
				}
			}
		}

		public class PCMP : NitroSection
		{
			private ushort[] indices;

			public ushort IndexCount
			{
				get; private set;
			}

			public ushort this[int index]
			{
				get
				{
					return indices[index];
				}
			}

			internal PCMP(BinaryReader reader) : base(reader, "PMCP")
			{
				long startPos = reader.BaseStream.Position;

				IndexCount = reader.ReadUInt16();
				int useless = reader.ReadUInt16();
				Utils.AssertIDE(useless == 0xBEEF, "Second u16 in PCMP should be 0xBEEF, but isn't.");
				uint indexOffset = reader.ReadUInt32();
				// The index offset is also relative to the position where this section's own
				// fields begin.
				reader.BaseStream.Position = startPos + indexOffset;

				indices = new ushort[IndexCount];
				for(int i = 0; i < IndexCount; i++)
				{
					indices[i] = reader.ReadUInt16();
				}
			}
		}
	}
}
