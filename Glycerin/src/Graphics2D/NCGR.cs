using System;
using System.IO;
using Glycerin.Graphics2D;

namespace Glycerin.Graphics2D
{
	/// <summary>
	/// Represents a Nitro Character Graphics Data (CHAR-chunk) in memory.
	/// </summary>
	public class NCGR : NitroFile
	{
		/// <summary>
		/// The data contained in this NCGR.
		/// </summary>
		public CHAR Char { get; private set; }
		
		/// <summary>
		/// SOPC. Has some data this represents correctly. Program does not usually need CPOS.
		/// </summary>
		public CPOS Cpos { get; private set; }
		
		/// <summary>
		/// Creates an <see cref="NCGR"/>-object and initializes its data by reading it from a <see cref="BinaryReader"/>. 
		/// </summary>
		/// <param name="reader"><see cref="BinaryReader"/> to read data from. Must be opened already.</param>
		public NCGR(BinaryReader reader) : base(reader, "RGCN")
		{
			Utils.AssertIDE(SectionCount <= 2, "NCGR has more than 2 ({0}) sections. Only CHAR and CPOS are known possible subsections.", SectionCount);
			long charStart = reader.BaseStream.Position;
			
			Char = new CHAR(reader);
			
			if (SectionCount > 1)
			{
				reader.BaseStream.Position = charStart + Char.SectionSize;
				Cpos = new CPOS(reader);
			}
			else
			{
				Cpos = null;
			}
		}
		
		/// <summary>
		/// Represents a Nitro tile bitmap.
		/// </summary>
		public class CHAR : NitroSection
		{
			/// <summary>
			/// Width of the bitmap in tiles.
			/// </summary>
			public int Width { get; private set; }
			
			/// <summary>
			/// Height of the bitmap in tiles.
			/// </summary>
			public int Height { get; private set; }
			
			/// <summary>
			/// Color depth of the tile data (3 = 4bpp, 4 = 8bpp).
			/// </summary>
			public int ColorDepth { get; private set; }
			
			/// <summary>
			/// Unknown0008. Seems to be 0.
			/// </summary>
			public ushort Unknown1 { get; private set; }
			
			/// <summary>
			/// Unknown000A. Can be 0 or 2, probably 0.
			/// </summary>
			public ushort Unknown2 { get; private set; }
			
			/// <summary>
			/// Unknown000C. Seems to be 1.
			/// </summary>
			public uint Unknown3 { get; private set; }
			
			byte[] data;
			
			/// <summary>
			/// Raw tile data.
			/// </summary>
			internal byte[] Data
			{
				get { return data; }
			}
			
			internal CHAR(BinaryReader reader) : base(reader, "RAHC")
			{
				long startpos = reader.BaseStream.Position;
				Height = reader.ReadInt16();
				Width = reader.ReadInt16();
				ColorDepth = reader.ReadInt32();
				Utils.AssertIDE(ColorDepth == 3 || ColorDepth == 4, "Color Depth of CHAR is not 3 or 4 but 0x{0:X}", ColorDepth);
				Unknown1 = reader.ReadUInt16();
				Unknown2 = reader.ReadUInt16();
				Unknown3 = reader.ReadUInt32();
				
				int dataSize = reader.ReadInt32();
				uint dataOffset = reader.ReadUInt32();
				
				Utils.AssertIDE(dataSize > 0, "Data Size in CHAR cannot be negative.");
				if (dataOffset != 0x18)
				{
					Utils.Warning("Data Offset in CHAR is not 0x18 but 0x{0:X}", dataOffset);
				}
				
				reader.BaseStream.Position = startpos + dataOffset;
				
				switch (ColorDepth)
				{
					case 3: //4 bpp
						{
							data = new byte[dataSize * 2];
							unsafe
							{
								fixed (byte* scan0 = &data[0])
								{
									byte* curr = scan0;
									int i;
									byte input;
									for (i = 0; i < dataSize; i++)
									{
										input = reader.ReadByte();
										*(curr++) = (byte)(input & 0x0F);
										*(curr++) = (byte)(input >> 4);
									}
								}
							}
						}
						break;
					case 4: //8 bpp
						data = reader.ReadBytes(dataSize);
						break;
					default:
						//Unknown color depth should never get that far because of the first assertion.
						throw new Exception("NCGR Color Depth is invalid, but passed the assertion.");
				}
			}
			/// <summary>
			/// Copies (and maybe reorders) the data of this CHAR-section into the provided raw 8bpp indexed bitmap.
			/// </summary>
			/// <param name="destination">The array to copy (and maybe reorder) the data to.</param>
			/// <param name="destOffset">The offset in the destination array.</param>
			/// <param name="srcOffset">The offset in the source (CHAR-) data.</param>
			/// <param name="length">Number of bytes to copy.</param>
			public unsafe void CopyData(byte[] destination, int destOffset, int srcOffset, int length)
			{
				if (srcOffset >= data.Length || (long)srcOffset + length > data.Length)
				{
					throw new IndexOutOfRangeException(string.Format("Insufficient amount of data in CHAR to copy 0x{0:X} bytes from index 0x{1:X} (only 0x{2:X} indices available, 0x{3:X} total).", length, srcOffset, data.Length - srcOffset, data.Length));
				}
				CheckDestination(destination, destOffset, 0, 1, length);
				fixed (byte* dest = &destination[destOffset], src = &this.data[srcOffset])
				{
					byte* currd = dest, currs = src;
					for (int i = 0; i < length; i++)
					{
						*(currd++) = *(currs++);
					}
				}
			}
			
			/// <summary>
			/// Copies a single tile of this CHAR-section into the raw data of an 8bpp indexed bitmap.
			/// </summary>
			/// <param name="destination">The array to copy the data to.</param>
			/// <param name="destOffset">The offset in the destination array.</param>
			/// <param name="scanWidth">The offset between rows of the destination bitmap data.</param>
			/// <param name="tileIndex">The index in the source (CHAR-) data.</param>
			public unsafe void CopyTile(byte[] destination, int destOffset, int scanWidth, int tileIndex)
			{
				int srcOffset = tileIndex * 64;
				if (srcOffset >= data.Length || srcOffset + 64 > data.Length)
				{
					throw new IndexOutOfRangeException(string.Format("Insufficient amount of data in CHAR to copy tile {0}=0x{0:X}", tileIndex));
				}
				CheckDestination(destination, destOffset, scanWidth, 8, 8);
				fixed (byte* dest = &destination[destOffset], src = &this.data[srcOffset])
				{
					byte* currd = dest, currs = src;
					for (int y = 0; y < 8; y++)
					{
						for (int x = 0; x < 8; x++)
						{
							*(currd++) = *(currs++);
						}
						currd += scanWidth - 8;
					}
				}
			}
			
			/// <summary>
			/// Copies a sub-image of the data into a bitmap.
			/// </summary>
			/// <param name="destination">The array to copy the data to.</param>
			/// <param name="destOffset">The offset in the destination array.</param>
			/// <param name="scanWidth">The offset between rows of the destination bitmap data.</param>
			/// <param name="tileIndex">The index of the first tile in the source (CHAR-) data.</param>
			/// <param name="width">The number of columns to transfer.</param>
			/// <param name="height">The number of pixel-lines to transfer</param>
			public unsafe void CopySubImage(byte[] destination, int destOffset, int scanWidth, int tileIndex, int width, int height)
			{
				if (Width < 0) { return; }
				int xoff = tileIndex % Width * 8, yoff = tileIndex / Width * 8;
				int srcOffset = yoff * (Width * 8) + xoff;
				Logger.LogLine("0x{4:X} -> src: <{0},{1}> -> 0x{2:X} (of 0x{3:X})", xoff, yoff, srcOffset, data.Length, tileIndex);
				if (srcOffset >= data.Length || (long)srcOffset + (long)(height-1) * Width * 8 + width > data.Length)
				{
					throw new IndexOutOfRangeException(string.Format("Insufficient data in CHAR to copy sub-image starting at tile {0}=0x{0:X} with size w={1},h={2}", tileIndex, width, height));
				}
				CheckDestination(destination, destOffset, scanWidth, height, width);
				fixed (byte* dest = &destination[destOffset], src = &this.data[srcOffset])
				{
					byte* currd = dest, currs = src;
					for (int y = 0; y < height; y++)
					{
						for (int x = 0; x < width; x++)
						{
							*(currd++) = *(currs++);
						}
						currd += scanWidth - width;
						currs += Width * 8 - width;
					}
				}
			}
			
			private static void CheckDestination(byte[] destination, int destOffset, int scanWidth, int rows, int columns)
			{
				if (rows <= 0 || columns <= 0) { return; }
				long first = destOffset;
				long last = destOffset + (long)(rows - 1) * scanWidth;
				if (Math.Min(first, last) < 0 || Math.Max(first, last) + columns > destination.Length)
				{
					throw new IndexOutOfRangeException(string.Format("Destination array of length 0x{0:X} is too small to receive {1} rows of {2} bytes at offset 0x{3:X} with scan width {4}.", destination.Length, rows, columns, destOffset, scanWidth));
				}
			}
		}
		
		/// <summary>
		/// Represents a Character Position data section in NCGR files.
		/// </summary>
		public class CPOS : NitroSection
		{
			/// <summary>
			/// Some screen dimension value.
			/// </summary>
			public short Value1 { get; private set; }
			
			/// <summary>
			/// Some screen dimension value.
			/// </summary>
			public short Value2 { get; private set; }
			
			/// <summary>
			/// Normal sprite width?
			/// </summary>
			public ushort Value3 { get; private set; }
			
			/// <summary>
			/// Normal sprite height?
			/// </summary>
			public ushort Value4 { get; private set; }
			
			internal CPOS(BinaryReader reader) : base(reader, "SOPC")
			{
				Value1 = reader.ReadInt16();
				Value2 = reader.ReadInt16();
				Value3 = reader.ReadUInt16();
				Value4 = reader.ReadUInt16();
			}
		}
	}
}
