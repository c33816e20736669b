using System.IO;
using Glycerin;
using Glycerin.Interfaces;

namespace Glycerin.Graphics2D
{
	/// <summary>
	/// Nitro Color Palette, part of NTR/TWL/HTA files.
	/// </summary>
	public class NCLROld : NitroFile, IPalette
	{
		
		private PLTT pltt;
		private PCMP pcmp;
		
		/// <summary>
		/// Returns the color at a specific index from a specific palette.
		/// </summary>
		/// <param name="palnr">Palette number.</param>
		/// <param name="index">Color index.</param>
		/// <returns>ARGB value of the color.</returns>
		public int this[int palnr, int index]
		{
			get { return pltt[palnr, index]; }
		}
		
		/// <summary>
		/// Returns the color at a specific index.
		/// </summary>
		/// <param name="index">Color index.</param>
		/// <returns>ARGB value of the color.</returns>
		public int this[int index]
		{
			get { return pltt[index]; }
		}
		
		/// <summary>
		/// The number of palettes in this NCLR.
		/// </summary>
		public int PaletteCount
		{
			get { return pltt.PaletteCount; }
		}
		
		/// <summary>
		/// Returns the number of colors in a particular palette. (Only depends on color format.)
		/// </summary>
		public int GetColorCount(int index)
		{
			return pltt.GetColorCount(index);
		}
		
		/// <summary>
		/// Returns the total number of colors in this palette.
		/// </summary>
		public int TotalColorCount
		{
			get { return pltt.TotalColorCount; }
		}
		
		/// <summary>
		/// PLTT instance containing the palette and color data.
		/// </summary>
		public PLTT Pltt
		{
			get { return pltt; }
		}
		
		/// <summary>
		/// PCMP instance containing color-remapping data.
		/// </summary>
		public PCMP Pcmp
		{
			get { return pcmp; }
		}
		
		/// <summary>
		/// Creates a NCLR object and initializes its data by loading it from a <see cref="BinaryReader"/>.
		/// </summary>
		/// <param name="reader">BinaryReader to load the palette data from.</param>
		public NCLROld(BinaryReader reader) : base(reader)
		{
			Utils.AssertIDE(MagicHeader == "RLCN", "Magic header of NCLR file is not RLCN, but {0:s}", MagicHeader);
			//PLTT & PCMP, two known possible amounts of sections (3rd not possible in Reloaded games, but in NDS games).
			Utils.AssertIDE(SectionCount == 2 || SectionCount == 1, "Amount of sections in NCLR is not 2 or 1 but {0:g}", SectionCount);
			pltt = new PLTT(reader);
			// With a single section, pcmp stays null.
			if (SectionCount == 2)
			{
				pcmp = new PCMP(reader);
			}
		}
		
		/// <summary>
		/// Class containing palette and color information.
		/// </summary>
		public class PLTT : NitroSection, IPalette
		{
			//Color format: 16-bit BGR (0bbbbbgg gggrrrrr)
			
			//Header:
			//4	Magic Header "TTLP"
			//4 Section Size
			
			private ushort format;
			private ushort unknown1;
			private uint unknown;
			private uint dataLength;
			private uint sixteen;
			
			private int[] data;
			
			/// <summary>
			/// Returns the color at a specific index from a specific palette.
			/// </summary>
			/// <param name="palnr">Palette number.</param>
			/// <param name="index">Color index.</param>
			/// <returns>ARGB value of the color.</returns>
			public int this[int palnr, int index]
			{
				get
				{
					// Format 4 means 256 colors per palette, and any other format means 16. The
					// palettes are stored back to back in one flat array.
					int clrperpal = (format == 4) ? 256 : 16;
					try
					{
						// For example, palette 2, color 5 in format 3 reads flat index 37.
						return this[palnr * clrperpal + index];
					}
					catch (System.IndexOutOfRangeException e)
					{
						// Decide which argument overran the array, so the message names the
						// palette or the color index.
						if ( (palnr * clrperpal) >= data.Length )
						{
							throw new System.IndexOutOfRangeException(string.Format("Palette index ({0:d}) out of range", palnr), e);
						}
						else
						{
							throw new System.IndexOutOfRangeException(string.Format("Color index ({0:d}) out of range for palette #{1:d}", index, palnr), e);								
						}
					}
				}
			}
			
			/// <summary>
			/// Returns the color at a specific index (without specifying the palette).
			/// </summary>
			/// <param name="index">Color index.</param>
			/// <returns>ARGB value of the color.</returns>
			public int this[int index]
			{
				get
				{
					try
					{
						return data[index];
					}
					catch (System.IndexOutOfRangeException e)
					{
						throw new System.IndexOutOfRangeException(string.Format("Palette index ({0:d}) out of range", index), e);
					}
				}
			}
			
			/// <summary>
			/// The number of palettes.
			/// </summary>
			public int PaletteCount
			{
				get
				{
					int clrperpal = (format == 4) ? 256 : 16;
					// Fewer colors than one full palette still counts as one palette. Otherwise
					// integer division drops any partial trailer, so 40 colors in format 3 give 2
					// palettes.
					if (data.Length < clrperpal) { return 1; } //Only encountered in known example file (OW-Map-Selection-NitroScreen ... NCLR).
					return data.Length / clrperpal;
				}
			}
			/// <summary>
			/// Returns the number of colors in a particular palette. This number depends only on <see cref="PLTT.format"/>.
			/// </summary>
			/// <param name="index">Palette number.</param>
			/// <returns>Number of colors in the specified palette.</returns>
			public int GetColorCount(int index)
			{
				if (format == 4)
				{
					return 256;
				}
				return 16;
			}
			
			/// <summary>
			/// Returns the total number of colors in this palette.
			/// </summary>
			public int TotalColorCount
			{
				get { return data.Length; }
			}
			
			public ushort Format
			{
				get { return format; }
			}
			
			public PLTT(BinaryReader reader) : base(reader)
			{
				// The base constructor has already read the 8-byte magic and size, so this points
				// at the section's start plus SectionSize. For example, a header at 0x10 with size
				// 0x218 ends at 0x228.
				long endposition = reader.BaseStream.Position - 8 + SectionSize;
				
				format = reader.ReadUInt16();
				Utils.AssertIDE(Format == 3 || Format == 4, "Unkown PLTT format: 0x{0:x}", Format);
				
				unknown1 = reader.ReadUInt16();
				
				unknown = reader.ReadUInt32();
				// Only 0 or 1 has been accepted here.
				Utils.AssertIDE(unknown <= 1, "Unexpected unknown value 0 or 1 at at 0xC in PLTT, 0x{0:X}", unknown);
				
				dataLength = reader.ReadUInt32();
				
				sixteen = reader.ReadUInt32();
				Utils.AssertIDE(sixteen == 16, "Last value of PLTT header is not 0x10 but 0x{0:X}", sixteen);
				
				// The stored length field is ignored. The color data is taken as everything after
				// the 24 header bytes (8 section header plus 16 PLTT fields). For example,
				// SectionSize 0x218 leaves 512 bytes.
				dataLength = SectionSize - 24; //In clean ver. 12 (White-Forest...) it is 0xFFFFFFFF
				// Each color is two bytes, so 512 bytes give 256 colors.
				data = new int[dataLength / 2];

				for (int i = 0; i < data.Length; i++)
				{
					data[i] = DSMath.Bgr2Argb(reader.ReadUInt16());
				}
				
				// Seek to the section end so any trailing bytes are skipped and the next section
				// starts at its own header.
				reader.BaseStream.Position = endposition;
			}
		}

		/// <summary>
		/// Class containing color-remapping information.
		/// </summary>
		public class PCMP : NitroSection
		{
			// 4	Magic Header "PCMP"
			// 4	SectionSize
			
			// 2	Number of indices
			// 2	Always 48879 (=0xBEEF)
			
			// 4	always 8
			// Indices (2 each)
			
			//Padding
			
			//Test value afterwards: 8968B1CD
			
			private ushort idxCount;
			private ushort beef;
			private uint eight;
			
			private ushort[] indices;
			
			public ushort BeefMagic
			{
				get { return beef; }
			}
			
			public uint Eight
			{
				get { return eight; }
			}
			
			public ushort this[int index]
			{
				get { return indices[index]; }
			}
			
			public int IndexCount
			{
				get { return indices.Length; }
			}
			
			public PCMP(BinaryReader reader) : base(reader)
			{
				// Same end calculation as in PLTT: the 8 header bytes are already consumed.
				long endposition = reader.BaseStream.Position - 8 + SectionSize;
				
				Utils.AssertIDE(MagicHeader == "PMCP", "Magic header op PCMP section is not PMCP but {0:s}", MagicHeader);
				
				idxCount = reader.ReadUInt16();
				beef = reader.ReadUInt16();
				Utils.AssertIDE(beef == 48879, "BEEF value in PCMP section is not 0xBEEF, but 0x{0:X}", beef);
				
				eight = reader.ReadUInt32();
				Utils.AssertIDE(eight == 8, "eight value in PCMP section is not 0x00000008, but 0x{0:X}", eight);
				
				indices = new ushort[idxCount];
				for (int i = 0; i < IndexCount; i++)
				{
					indices[i] = reader.ReadUInt16();
				}
				
				// Skip any padding after the indices so the reader ends exactly at the section
				// boundary.
				reader.BaseStream.Position = endposition;
			}
		}
	}
}
