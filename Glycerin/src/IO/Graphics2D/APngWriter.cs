/*
 * Builds an animated PNG by saving each Bitmap as an ordinary PNG in memory and re-chunking it
 * into one output stream. The first WriteFrame emits the signature, that frame's IHDR, an acTL
 * with the frame and loop counts, an fcTL, and the frame's IDAT chunks unchanged. Each later frame
 * gets an fcTL, and each of its IDAT chunks is rewritten as fdAT. fcTL and fdAT draw from one
 * sequence counter, so chunk order matters. Close must follow exactly numFrames writes, because
 * acTL has already announced that count.
 */
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;

namespace Glycerin.IO.Graphics2D
{
	/// <summary>
	/// Write APNG files
	/// </summary>
	public class APngWriter: IAnimationWriter
	{
		public APngWriter(Stream outstream, int numFrames, int loopCount)
		{
			writer = new BinaryWriter(outstream);
			this.numFrames = numFrames;
			// Negative counts are clamped to 0, and with numFrames 0 every WriteFrame call throws.
			if(this.numFrames < 0) this.numFrames = 0;
			this.loopCount = loopCount;
			if(this.loopCount < 0) this.loopCount = 0;
			framesWritten = 0;
			seqNr = 0;
		}

		public enum APNG_BLEND_OP: byte
		{
			APNG_BLEND_OP_SOURCE,
			APNG_BLEND_OP_OVER
		}

		public enum APNG_DISPOSE_OP: byte
		{
			APNG_DISPOSE_OP_NONE,
			APNG_DISPOSE_OP_BACKGROUND,
			APNG_DISPOSE_OP_PREVIOUS
		}

		private BinaryWriter writer;
		private int numFrames;
		private int loopCount;
		private int framesWritten;
		private int seqNr;

		private void WritePNGSignature()
		{
			writer.Write(new byte[] {137, 80, 78, 71, 13, 10, 26, 10});
		}

		/// <returns>The start of the chunk after the copied one.</returns>
		private unsafe byte* CopyChunk(byte* chunksStart, string chunkType)
		{
			// Walks chunk by chunk until the type matches. Each chunk is a big-endian length, a
			// four-character type, the data and a 4-byte CRC. The matching chunk is then copied
			// byte for byte, CRC included.
			byte* pngByteIter = chunksStart;
			bool chunkFound = false;
			while(!chunkFound)
			{
				uint lengthValue = ReadPNGu32(pngByteIter); pngByteIter += 4;
				string k = ReadPNGString(pngByteIter, 4); pngByteIter += 4; // type
				if(k == chunkType) // IHDR, IDAT
				{
					chunkFound = true;
					// Rewinds to the length field so the copy starts at the beginning of the
					// chunk.
					pngByteIter -= 8; //step back
				}
				else
				{
					pngByteIter += lengthValue;
					pngByteIter += 4; //CRC
				}
			}
			int chunkLen = (int)ReadPNGu32(pngByteIter);
			byte[] chunk = new byte[8 + chunkLen + 4];
			fixed(byte* destinIter = &chunk[0])
			{
				byte* destin = destinIter;
				for(int i = 0; i < 8; i++)
				{
					*destin++ = *pngByteIter++;
				}
				for(int i = 0; i < chunkLen; i++)
				{
					*destin++ = *pngByteIter++;
				}
				for(int i = 0; i < 4; i++)
				{
					*destin++ = *pngByteIter++;
				}
			}
			writer.Write(chunk);
			// Points just past the copied CRC, where WriteFrame checks whether another IDAT
			// follows.
			return pngByteIter;
		}

		private unsafe void WriteacTLChunk( )
		{
			byte[] acTL = new byte[20];
			fixed(byte* c = &acTL[0])
			{
				// The length field counts only the 8 data bytes, while the CRC covers type and
				// data, 12 bytes in all.
				this.WritePNGu32(c, 8);
				acTL[4] = 97;// "a"
				acTL[5] = 99;// "c"
				acTL[6] = 84;// "T"
				acTL[7] = 76;// "L"

				this.WritePNGu32(c+8, (uint)numFrames); //frameCnt
				this.WritePNGu32(c+12, (uint)loopCount); // 0 = loop forever

				uint crc = this.CRC(c+4, 12);
				this.WritePNGu32(c+16, crc);
			}
			writer.Write(acTL);
		}

		private unsafe void WritefcTLChunk( int width, int height, int xOffset, int yOffset, 
				ushort delay, APNG_DISPOSE_OP dispose_op, APNG_BLEND_OP blend_op)
		{
			byte[] fcTL = new byte[38];
			fixed(byte* f = &fcTL[0])
			{
				// 26 data bytes follow the type, giving 8 + 26 + 4 = 38 bytes in all, and the CRC
				// covers type and data, 30 bytes.
				WritePNGu32(f, 26);
				*(f+4) = 102;// = "f";
				*(f+5) = 99;// = "c";
				*(f+6) = 84;// = "T";
				*(f+7) = 76;// = "L";

				// Shares seqNr with the fdAT chunks, so the first fcTL gets 0 and every later
				// chunk takes the next number.
				this.WritePNGu32(f+8, (uint)seqNr++); // sequence_number
				this.WritePNGu32(f+12, (uint)width);
				this.WritePNGu32(f+16, (uint)height);
				this.WritePNGu32(f+20, (uint)xOffset);
				this.WritePNGu32(f+24, (uint)yOffset);

				this.WritePNGu16(f+28, delay);
				// The delay is a fraction with denominator 1000, so a delay of 100 shows the frame
				// for 0.1 s.
				this.WritePNGu16(f+30, 1000); // delay in 1/1000 s

				*(f+32) = (byte)dispose_op; // 1 = APNG_DISPOSE_OP_BACKGROUND
				*(f+33) = (byte)blend_op; // 0 = APNG_BLEND_OP_SOURCE

				uint crc = this.CRC(f+4, 30);
				this.WritePNGu32(f+34, crc);
			}

			writer.Write(fcTL);
		}

		/// <returns>The start of the chunk after the IDAT chunk that was written as fdAT.</returns>
		unsafe private byte* WritefdATChunk( byte* chunksStart )
		{
			byte* pngByteIter = chunksStart;
			bool chunkFound = false;

			while(!chunkFound)
			{
				uint lengthValue = ReadPNGu32(pngByteIter); pngByteIter += 4;
				string k = ReadPNGString(pngByteIter, 4); pngByteIter += 4; // type
				if(k == "IDAT")
				{
					chunkFound = true;
					pngByteIter -= 8; //step back
				}
				else
				{
					pngByteIter += lengthValue;
					pngByteIter += 4; //CRC
				}
			}

			uint chunkLen = ReadPNGu32(pngByteIter);
			// Leaves room for length, type, a 4-byte sequence number, the IDAT data and the CRC.
			// The length field is 4 + chunkLen because the sequence number counts as data.
			byte[] chunk = new byte[12 + chunkLen + 4];

			fixed(byte* d = &chunk[0])
			{
				WritePNGu32(d, 4+chunkLen );
				*(d+4) = 102;// "f"
				*(d+5) = 100;// "d"
				*(d+6) = 65;// "A"
				*(d+7) = 84;// "T"

				this.WritePNGu32(d+8, (uint)seqNr++); // Frame seqNr

				// copy frame data into fdAT (APNG)
				pngByteIter += 8; // skip old lengthValue and 'type' bytes of IDAT
				byte* destin = d + 12;
				for(uint i = 0; i < chunkLen; i++)
				{
					*destin++ = *pngByteIter++;
				}
				// The CRC covers type, sequence number and data, 8 + chunkLen bytes.
				uint crc = this.CRC(d+4, 8 + (int)chunkLen);
				this.WritePNGu32(d+12+(int)chunkLen, crc);
			}
			writer.Write(chunk);
			return pngByteIter + 4; // past the CRC of the IDAT
		}

		private void WriteIENDChunk()
		{
			byte[] iend = new byte[]{0, 0, 0, 0, 73, 69, 78, 68, 174, 66, 96, 130};
			writer.Write(iend);
		}

		public unsafe void WriteFrame(System.Drawing.Bitmap frame, int delay)
		{
			// The limit is the count already announced in acTL.
			if(framesWritten >= numFrames)
				throw new IOException("Cannot write more than the initially given number of frames (" + numFrames + ")");
			MemoryStream m = new MemoryStream();
			frame.Save(m, System.Drawing.Imaging.ImageFormat.Png);
			byte[] pngData = m.ToArray();
			m.Close();

			if(framesWritten == 0)
			{
				WritePNGSignature();
				// pngData[8] skips the 8-byte signature of the in-memory PNG. Only the first
				// frame's IHDR is written to the output.
				fixed(byte* pngStart = &pngData[8])
					CopyChunk(pngStart, "IHDR");
				WriteacTLChunk();
				// The delay is cut to 16 bits, so 70000 becomes 4464.
				WritefcTLChunk(frame.Width, frame.Height, 0, 0, (ushort)(delay & 0xFFFF),
						APNG_DISPOSE_OP.APNG_DISPOSE_OP_BACKGROUND,
						APNG_BLEND_OP.APNG_BLEND_OP_SOURCE);
				// The image data may be split over several IDAT chunks in a row; each is copied.
				fixed(byte* pngStart = &pngData[8])
					for(byte* next = CopyChunk(pngStart, "IDAT"); ReadPNGString(next + 4, 4) == "IDAT"; )
						next = CopyChunk(next, "IDAT");
			}
			else
			{
				WritefcTLChunk(frame.Width, frame.Height, 0, 0, (ushort)(delay & 0xFFFF),
						APNG_DISPOSE_OP.APNG_DISPOSE_OP_BACKGROUND,
						APNG_BLEND_OP.APNG_BLEND_OP_SOURCE);
				fixed(byte* pngStart = &pngData[8])
					for(byte* next = WritefdATChunk(pngStart); ReadPNGString(next + 4, 4) == "IDAT"; )
						next = WritefdATChunk(next);
			}

			framesWritten++;
		}

		public void Close()
		{
			// A count mismatch throws before IEND is written and before the writer is closed.
			if(framesWritten != numFrames)
				throw new IOException(
						"Number of written frames (" + framesWritten + ") is not the same " +
						"as the indicated total number of frames (" + numFrames + ")"
				);
			WriteIENDChunk();
			writer.Close();
		}

		#region CRC Computation
		private unsafe uint ReadPNGu32(byte* start)
		{
			// Reads big-endian, as PNG stores integers, so bytes 00 00 01 0D read as 269.
			return (uint)( *(start  ) << 24 | *(start+1) << 16 |
				  *(start+2) <<  8 | *(start+3)       );
		}
		private unsafe uint ReadPNGu16(byte* start)
		{
			return (uint)( *(start  ) << 8 | *(start+1));
		}

		private unsafe string ReadPNGString(byte* start, int length)
		{
			string ret = "";
			for(int i = 0; i < length; i++)
				ret += (char)*(start+i);
			return ret;
		}

		private unsafe void WritePNGu32(byte* dest, uint value)
		{
			*dest       = (byte)((value >> 24) & 0xFF);
			*(dest+1) = (byte)((value >> 16) & 0xFF);
			*(dest+2) = (byte)((value >>  8) & 0xFF);
			*(dest+3) = (byte)((value      ) & 0xFF);
		}

		private unsafe void WritePNGu16(byte* dest, ushort value)
		{
			*dest = (byte)((value >> 8) & 0xFF);
			*(dest+1) = (byte)(value & 0xFF);
		}

		private uint[] crc_table = new uint[256]; // Table of CRCs of all 8-bit messages.
		private bool crc_table_computed = false; //  Flag: has the table been computed?

		/// <summary>
		/// Each entry is the CRC register after shifting byte n through eight steps with the
		/// reflected polynomial 0xEDB88320 of PNG's CRC-32.
		/// </summary>
		private void make_crc_table()
		{
			ulong c;

			for(int n = 0; n < 256; n++)
			{
				c = (uint)n;
				for(int k = 0; k < 8; k++)
				{
					if((c & 1) > 0)
						c = 0xedb88320L ^ (c >> 1);
					else c >>= 1;
				}
				crc_table[n] = (uint)(c & 0xffffffffL);
			}
			crc_table_computed = true;
		}
	
		/* Update a running CRC with the bytes buf[0..len-1]--the CRC
		   should be initialized to all 1's, and the transmitted value
		   is the 1's complement of the final running CRC (see the
		   crc() routine below)). */

		private unsafe ulong update_crc(ulong crc, byte* buf, int len)
		{
			ulong c = crc;

			// The table is built on the first CRC call and reused afterwards.
			if(!crc_table_computed)
				make_crc_table();
			for(int n = 0; n < len; n++)
			{
				c = crc_table[(c ^ buf[n]) & 0xff] ^ (c >> 8);
			}

			return c;
		}
	
		/* Return the CRC of the bytes buf[0..len-1]. */
		public unsafe uint CRC(byte* buf, int len)
		{
			// Starts from all ones and inverts the result, which gives the CRC-32 value stored in
			// each chunk.
			return (uint)(update_crc(0xffffffffL, buf, len) ^ 0xffffffffL);
		}
		#endregion
	}
}
