using System;
using System.IO;
using Glycerin;

namespace Glycerin.Graphics2D
{
	/// <summary>
	/// Represents a Nintendo multicell Animation Control Resource file mapping animations from a <see cref="NMAR"/> file to multicell animations.
	/// </summary>
	public class NMCR : NitroFile
	{
		MCBK cellMapping;
		
		/// <summary>
		/// The mapping of multicell animations from some place to a <see cref="NMAR"/> file.
		/// </summary>
		public MCBK Mcbk { get { return cellMapping; } }
		
		/// <summary>
		/// Creates a NMCR object and initializes it with the data from the provided BinaryReader.
		/// </summary>
		/// <param name="reader">The BinaryReader containing the NMCR file.</param>
		public NMCR(BinaryReader reader) : base(reader, "RCMN")
		{
			if (SectionCount > 1) { Utils.Warning("NMCR has more than one section."); }
			cellMapping = new MCBK(reader);
			Utils.AssertIDE(SectionCount == 1, "NMCR has more than one section.");
		}
		
		/// <summary>
		/// Section mapping Animations from an animation bank to Multicell animations.
		/// </summary>
		public class MCBK : NitroSection
		{
			Mapping[] maps;
			
			/// <summary>
			/// Get a <see cref="Mapping"/> from this MCBK.
			/// </summary>
			/// <param name="index">The index of the mapping to retrieve.</param>
			/// <returns>That Mapping.</returns>
			public Mapping this[int index]
			{
				get { return maps[index]; }
				private set { maps[index] = value; }
			}
			
			/// <summary>
			/// Amount of Mappings in this instance.
			/// </summary>
			public int Count { get { return maps.Length; } }
			
			internal MCBK(BinaryReader reader) : base(reader, "KBCM")
			{
				long startpos = reader.BaseStream.Position;
				
				int numanims = reader.ReadUInt16();

				int beefConst = reader.ReadUInt16();
				Utils.AssertIDE(beefConst == 0xBEEF, "BEEF constant is not constant (0x{0:X4})", beefConst);
				
				uint headerSectionOffset = reader.ReadUInt32();
				uint dataSectionOffset = reader.ReadUInt32();

				if (reader.ReadUInt32() != 0 || reader.ReadUInt32() != 0)
				{
					Utils.Warning("Padding u32's in MCBK are not padding.");
				}
				
				reader.BaseStream.Position = startpos + headerSectionOffset;
				
				maps = new Mapping[numanims];
				for (int i = 0; i < numanims; i++)
				{
					this[i] = new Mapping();
					this[i].ReadHeader(reader);
				}
				
				for (int i = 0; i < numanims; i++)
				{
					reader.BaseStream.Position = startpos + dataSectionOffset;
					this[i].ReadData(reader);
				}
			}
			
			/// <summary>
			/// Dump this MCBK.
			/// </summary>
			/// <returns>The dumped MCBK.</returns>
			public override string ToString()
			{
				string res = string.Format("MCBK: {0:g} mappings present.", Count);
				for (int i = 0; i < Count; i++)
				{
					res += string.Format("\nMapping {0,2:g}: {1:s}", i, this[i].ToString());
				}
				return res;
			}
			
			/// <summary>
			/// Represents a Multicell-Animation to Single-Cell-Animation mapping.
			/// </summary>
			public class Mapping
			{
				/// <summary>
				/// Number of partial cell animations that make up this multicell animation.
				/// </summary>
				public int PartCount { get; private set; }
				
				int uniqueCount;
				
				uint dataOffset;
				
				MapData[] data;
				
				/// <summary>
				/// Sets or returns a mapping-data in this mapping.
				/// </summary>
				/// <param name="index">The index of the mapping to return.</param>
				/// <returns>That data.</returns>
				public MapData this[int index]
				{
					get { return data[index]; }
					private set { data[index] = value; }
				}
				
				internal Mapping() {}
				
				internal void ReadHeader(BinaryReader reader)
				{
					PartCount = reader.ReadUInt16();
					uniqueCount = reader.ReadUInt16();
					dataOffset = reader.ReadUInt32();
				}
				
				internal void ReadData(BinaryReader reader)
				{
					reader.BaseStream.Position += dataOffset;
					data = new MapData[PartCount];
					for (int i = 0; i < PartCount; i++)
					{
						this[i] = new MapData(reader);
					}
				}
				
				/// <summary>
				/// Returns the length <see cref="NANR.ABNK.Animation"/> with index <see cref="MapData.AnimationIndex"/>.
				/// </summary>
				/// <param name="nanr">The animation resource the animation indices refer to.</param>
				/// <returns>The number of frames after which all parts end at the same time.</returns>
				public int GetLength(NANR nanr)
				{
					int[] lens = new int[PartCount];
					for (int i = 0; i < PartCount; i++)
					{
						lens[i] = nanr.Abnk[this[i].AnimationIndex].Length;
					}

					int[] currl = new int[PartCount];
					Array.Copy(lens, currl, currl.Length);
					bool done = false;
					Console.WriteLine(Utils.ArrayToString(currl));
					do
					{
						int minidx = 0;
						done = true;
						for (int i = 1; i < currl.Length; i++)
						{
							if (currl[i] != currl[i-1]) { done = false; }
							if (currl[i] < currl[minidx]) { minidx = i; }
						}
						if (!done)
						{
							currl[minidx] += lens[minidx];
						}
					}
					while (!done);
					Console.WriteLine(Utils.ArrayToString(currl));
					return currl[0];
				}
				
				/// <summary>
				/// Dumps the data in this mapping into a string.
				/// </summary>
				/// <returns>The dumped mapping.</returns>
				public override string ToString()
				{
					string res = string.Format("{0:g} parts: (second count: {1:g})", PartCount, uniqueCount);
					for(int i = 0; i < PartCount; i++)
					{
						res += string.Format("\n\tPart {0,2:g}: {1:s}", i, this[i].ToString());
					}
					return res;
				}
				
				/// <summary>
				/// Checks if this mapping consists out of the given animation from the <see cref="NANR.ABNK"/>, specified by its index.
				/// </summary>
				/// <param name="index">The index to check for.</param>
				/// <returns>True if that animation was found in this multicell animation, false otherwise.</returns>
				public bool ContainsAnimation(int index)
				{
					for(int i = 0; i < PartCount; i++)
					{
						if (this[i].AnimationIndex == index)
							return true;
					}
					
					return false;
				}
			}
			
			/// <summary>
			/// Simple data structure representing a <see cref="NANR.ABNK.Animation"/>/position/priority tuple.
			/// </summary>
			public class MapData
			{
				byte unknown;
				
				/// <summary>
				/// Index of the animation in the <see cref="NANR.ABNK"/>.
				/// </summary>
				public int AnimationIndex { get; private set; }
				
				/// <summary>
				/// X position adjustment for the animation.
				/// </summary>
				public int X { get; private set; }
				
				/// <summary>
				/// Y position adjustment for the animation.
				/// </summary>
				public int Y { get; private set; }
				
				/// <summary>
				/// Priority of the animation, that is, +- its z-layer.
				/// </summary>
				public byte Priority { get; private set; }
				
				internal MapData(BinaryReader reader)
				{
					AnimationIndex = reader.ReadUInt16();
					X = reader.ReadInt16();
					Y = reader.ReadInt16();
					unknown = reader.ReadByte(); if (unknown != 0x20 && unknown != 0x21) Utils.Warning("Unknown const 0x20 is not 0x20 but 0x{0:X2}", unknown);
					Priority = reader.ReadByte();
				}
				
				/// <summary>
				/// Dumps the contents of this structure to a string.
				/// </summary>
				/// <returns>The dumped data.</returns>
				public override string ToString()
				{
					return string.Format("#{0:X4}, @<{1,3:g},{2,3:g}>, ??=0x{3:X2}, p={4:g}", AnimationIndex, X, Y, unknown, Priority);
				}
			}
		}
	}
}
