using System.IO;
using Glycerin;

namespace Glycerin.Graphics2D
{
	/// <summary>
	/// Represents a Nintendo Multicell Animation Resource file containing cell animations.
	/// </summary>
	public class NMAR : NitroFile
	{
		NANR.ABNK animations;
		
		/// <summary>
		/// Main animation bank for this multicell animation.
		/// </summary>
		public NANR.ABNK Abnk
		{
			get { return animations; }
		}
		
		
		/// <summary>
		/// Optional Information chunk containing animation labels.
		/// </summary>
		public LABL Labl { get; private set; }
		
		/// <summary>
		/// Creates a NMAR object and initializes it with the data from the provided BinaryReader.
		/// </summary>
		/// <param name="reader">The data to read from.</param>
		public NMAR(BinaryReader reader) : base(reader, "RAMN")
		{
			long nmarStart = reader.BaseStream.Position;
			animations = new NANR.ABNK(reader);
			if (SectionCount >= 2)
			{
				reader.BaseStream.Position = nmarStart + animations.SectionSize;
				Labl = new LABL(reader);
			}
		}
		
	}
}
