using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace Glycerin.IO.Graphics2D
{
	/// <summary>
	/// Summary description for AGifWriter.
	/// First attempt of writing an animated gif. Not functional because change
	/// color indices are not set properly etc. pp.
	/// </summary>
	internal class AGifWriterOld2
	{
		private MemoryStream memStream;
		private BinaryWriter writer;
		private bool writtenFirst;

		public AGifWriterOld2(Stream outstream)
		{
			writer = new BinaryWriter(outstream);
			memStream = new MemoryStream();
			writtenFirst = false;
		}

		public void WriteFrame(Bitmap frame, ushort delay)
		{
			// Only the first frame supplies the header and global palette, and every later frame
			// is written against it.
			if(!writtenFirst)
			{
				WriteHeader(frame);
				writtenFirst= true;
			}
			WriteImage(frame, delay);
		}

		private void WriteHeader(Bitmap image)
		{
			image.Save(memStream, ImageFormat.Gif);
			byte[] tmp = memStream.ToArray();
			byte[] nextFrames = new byte[19] {
				0x21, 0xFF, 0x0B, // AC extension introducer
				0x4E, 0x45, 0x54, 0x53, 0x43, 0x41, 0x50, 0x45, // 'NETSCAPE'
				0x32, 0x2E, 0x30, // '2.0'
				0x03, 0x01, // one data sub-block
				0x00, 0x00, // number of loops - couldn't get it to work..
				0x00 // sub-block terminator
			};

			// This is 13 bytes of header and screen descriptor plus a 768-byte table of 256
			// three-byte colours.
			writer.Write(tmp, 0, 13+768); // header and palette
			writer.Write(nextFrames, 0, 19);
			// The stream is emptied so the next Save starts at offset zero and the fixed offsets
			// stay valid.
			memStream.SetLength(0);
		}

		private void WriteImage(Bitmap image, ushort delay)
		{
			image.Save(memStream, ImageFormat.Gif);
			byte[] tmp = memStream.ToArray();
			byte[] GCE = new byte[8] {
				0x21, 0xF9, 0x04, 0x09, // GCE Header
				(byte)(delay & 0xFF), (byte)(delay>>8), // Delay
				0x00, 0x00 // transparent color index, block terminator
			};
			writer.Write(GCE, 0, 8);
			// This skips the 781 header bytes plus 8 more, the size of the block written above,
			// and drops the final byte so that only Close writes the trailer.
			writer.Write(tmp, 789, tmp.Length-790);
			memStream.SetLength(0);
		}

		public void Flush()
		{
			writer.Flush();
		}

		/// <summary>
		/// The file is only complete after Close writes the trailer.
		/// </summary>
		public void Close()
		{
			// write the trailer byte
			writer.Write((byte) 0x3B);
			writer.Close();
		}
	}
}
