using Glycerin.Graphics2D;

using System;
using System.IO;

namespace Glycerin.IO.Graphics2D
{
	/// <summary>
	/// Provides basic functions to save an NCLR to the disk.
	/// </summary>
	public static class NCLRWriter
	{
		/// <summary>
		/// Specifies a pixel format for the binary output.
		/// </summary>
		public enum ColorFormat
		{
			/// <summary>
			/// Three byte channels and one byte alpha per pixel, ARGB order.
			/// </summary>
			Format_32bpc_argb,
			/// <summary>
			/// Three byte channels and one byte alpha per pixel, BGRA order.
			/// </summary>
			Format_32bpc_bgra,
			/// <summary>
			/// Three byte channels, RGB order.
			/// </summary>
			Format_24bpc_rgb,
			/// <summary>
			/// Three byte channels, BGR order.
			/// </summary>
			Format_24bpc_bgr,
			/// <summary>
			/// Unconverted, 16bpp two byte channels, BGR order.
			/// </summary>
			Format_16bpc_bgr555
		}
		
		/// <summary>
		/// Writes this palette in a common Adobe format (ACT).
		/// </summary>
		/// <param name="output">The stream to write to.</param>
		/// <param name="nclr">The palette to write.</param>
		/// <exception cref="ArgumentNullException">If either the nclr or the output stream are null.</exception>
		/// <exception cref="ArgumentException">If the output stream cannot be written to.</exception>
		public static void WriteACT(Stream output, NCLR nclr)
		{
			WriteRaw(output, nclr, ColorFormat.Format_24bpc_rgb);
		}
		
		/// <summary>
		/// Writes this palette to a byte array in some format, one byte per color channel.
		/// </summary>
		/// <param name="output">The stream to write to.</param>
		/// <param name="nclr">The palette to write.</param>
		/// <param name="format">The format to save the palette in.</param>
		/// <exception cref="ArgumentNullException">If either the nclr or the output stream are null.</exception>
		/// <exception cref="ArgumentException">If the output stream cannot be written to.</exception>
		public static void WriteRaw(Stream output, NCLR nclr, ColorFormat format)
		{
			if (output == null) { throw new ArgumentNullException("output", "The stream to write to must exist."); }
			if (nclr == null) { throw new ArgumentNullException("nclr", "The NCLR to write must exist."); }
			if (!output.CanWrite) { throw new ArgumentException("The stream to write to must be available for writing.", "output"); }
			var writer = new BinaryWriter(output);
			switch (format)
			{
				case ColorFormat.Format_32bpc_argb:
					for (int i = 0; i < nclr.Pltt.ColorCount; i++)
					{
						int clr = nclr.Pltt[i];
						writer.Write((byte)(clr >> 24));
						writer.Write((byte)(clr >> 16));
						writer.Write((byte)(clr >> 8));
						writer.Write((byte)(clr & 0xFF));
					}
					break;
				case ColorFormat.Format_32bpc_bgra:
					for (int i = 0; i < nclr.Pltt.ColorCount; i++)
					{
						int clr = nclr.Pltt[i];
						writer.Write((byte)(clr & 0xFF));
						writer.Write((byte)(clr >> 8));
						writer.Write((byte)(clr >> 16));
						writer.Write((byte)(clr >> 24));
					}
					break;
				case ColorFormat.Format_24bpc_rgb:
					for (int i = 0; i < nclr.Pltt.ColorCount; i++)
					{
						int clr = nclr.Pltt[i];
						writer.Write((byte)(clr >> 16));
						writer.Write((byte)(clr >> 8));
						writer.Write((byte)(clr & 0xFF));
					}
					break;
				case ColorFormat.Format_24bpc_bgr:
					for (int i = 0; i < nclr.Pltt.ColorCount; i++)
					{
						int clr = nclr.Pltt[i];
						writer.Write((byte)(clr & 0xFF));
						writer.Write((byte)(clr >> 8));
						writer.Write((byte)(clr >> 16));
					}
					break;
				case ColorFormat.Format_16bpc_bgr555:
					for (int i = 0; i < nclr.Pltt.ColorCount; i++)
					{
						writer.Write(nclr.Pltt.getData(i));
					}
					break;
				default:
					throw new ArgumentException("Unknown ColorFormat.", "format");
			}
			writer.Flush();
		}
		
		/// <summary>
		/// Writes this palette to an NCLR file. Only writes the PLTT (and maybe PCMP) sections.
		/// </summary>
		/// <param name="output">The stream to write to.</param>
		/// <param name="nclr">The palette to write.</param>
		/// <exception cref="ArgumentNullException">If either the nclr or the output stream are null.</exception>
		/// <exception cref="ArgumentException">If the output stream cannot be written to.</exception>
		public static void WriteNCLR(Stream output, NCLR nclr)
		{
			if (output == null) { throw new ArgumentNullException("output", "The stream to write to must exist."); }
			if (nclr == null) { throw new ArgumentNullException("nclr", "The NCLR to write must exist."); }
			if (!output.CanWrite) { throw new ArgumentException("The stream to write to must be available for writing.", "output"); }
			var writer = new BinaryWriter(output);
			long beginOffset = output.Position;
			
			string magic = nclr.MagicHeader;
			for (int i = 0; i < 4; i++) { writer.Write((byte)magic[i]); }
			writer.Write(nclr.VersionStamp);
			
			var fileSize = 16 + nclr.Pltt.SectionSize;
			if (nclr.Pcmp != null) { fileSize += nclr.Pcmp.SectionSize; }
			
			writer.Write(fileSize);
			writer.Write((ushort)16);
			
			if (nclr.Pcmp == null) { writer.Write((ushort)1); }
			else                   { writer.Write((ushort)2); }
			
			long pltt_start = output.Position;
			
			string magicheader = nclr.Pltt.MagicHeader;
			for (int i = 0; i < 4; i++) { writer.Write((byte)magicheader[i]); }
			writer.Write(nclr.Pltt.SectionSize);
			writer.Write(nclr.Pltt.ColorDepth);
			writer.Write(nclr.Pltt.Unknown1);
			writer.Write(nclr.Pltt.Unknown2);
			writer.Write(nclr.Pltt.DataLength);
			writer.Write(16u);
			
			for (int i = 0; i < nclr.Pltt.ColorCount; i++) { writer.Write(nclr.Pltt.getData(i)); }
			
			long pltt_padstart = nclr.Pltt.SectionSize - (output.Position - pltt_start);
			for (int i = 0; i < pltt_padstart; i++) { writer.Write((byte)0); }
			
			long pcmp_start, pcmp_padend;
			if (nclr.Pcmp != null)
			{
				pcmp_start = output.Position;
				
				string magicheader2 = nclr.Pcmp.MagicHeader;
				for (int i = 0; i < 4; i++) { writer.Write((byte)magicheader2[i]); }
				writer.Write(nclr.Pcmp.SectionSize);
				
				writer.Write(nclr.Pcmp.IndexCount);
				writer.Write((ushort)0xBEEF);
				writer.Write(8u);
				
				for (int i = 0; i < nclr.Pcmp.IndexCount; i++) { writer.Write(nclr.Pcmp[i]); }
				
				pcmp_padend = nclr.Pcmp.SectionSize - (output.Position - pcmp_start);
				for (int i = 0; i < pcmp_padend; i++) { writer.Write((byte)0); }
			}
			
			long eofPadend = nclr.FileSize - (output.Position - beginOffset);
			for (int i = 0; i < eofPadend; i++) { writer.Write((byte)0); }
			
			writer.Flush();
		}
	}
}
