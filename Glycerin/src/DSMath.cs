using System;

namespace Glycerin
{
	/// <summary>
	/// Collection of mathematical operations commonly used in DS formats and programming.
	/// </summary>
	public static class DSMath
	{
		/// <summary>
		/// Converts a 20-bit signed fixed point integer from libnds-style to a float.
		/// </summary>
		/// <param name="i">The input little endian</param>
		/// <returns>this as a floating point number (int part = <c>(i &amp; 0xFFFFF000) &gt;&gt;12</c>).</returns>
		public static float IntToF32(uint i)
		{
			int dec = (int)(i & 0xFFF);
			int int_ = (int)((i & 0xFFFFF000) >> 12);
			if (int_ >= 0x80000) { int_ -= 0x100000; }
			return int_ + (float)dec / 0x1000;
		}

		/// <summary>
		/// Converts a 16bit fixed point integer from libnds style to a float, Q4.12.
		/// </summary>
		/// <param name="s">The input fixed point integer.</param>
		/// <returns>this sshort as a floating point number.</returns>
		public static float ShortToV16(ushort s)
		{
			int dec = s & 0xFFF; //v16 = Vector16 = Q4.12
			int int_ = (s & 0xF000) >> 12;
			if (int_ >= 8) { int_ -= 16; }
			return int_ + (float)dec / 0x1000;
		}
		
		/// <summary>
		/// Takes two signed (two's complement) Q4.12 fixed point integers and returns the fixed
		/// point product.
		/// </summary>
		/// <param name="a">The first factor.</param>
		/// <param name="b">The second factor.</param>
		/// <returns><c>int((<paramref name="a"/> * <paramref name="b"/>) &gt;&gt; 12)</c></returns>
		public static ushort MultiplyV16(ushort a, ushort b)
		{
			return (ushort)(((short)a * (short)b) >> 12);
		}
		
		/// <summary>
		/// Converts an 8bit-fixed point integer to a float.
		/// </summary>
		/// <param name="s">The input fixed point number.</param>
		/// <returns>The fixed point value as a float.</returns>
		public static float ShortToT16(ushort s)
		{
			int dec = s & 0xF; //T16 = 8*Tex Coords per unit, max = 16
			int int_ = (s & 0xFFF0) >> 4;
			if (int_ >= 0x800) { int_ -= 0x1000; }
			return int_ + (float)dec / 16;
		}

		/// <summary>
		/// Convert a 16-bit RGB color as present in most Nintendo things i saw so far to the .NET 32-bit ARGB format.
		/// </summary>
		/// <param name="bgr">uint16 containing the 16bit RGB color (the highest bit is ignored).</param>
		/// <returns>ARGB color represention of the input</returns>
		public static int Bgr2Argb(ushort bgr)
		{
			int r = ((bgr >> 10) & 31) << 3;
			int g = ((bgr >> 5) & 31) << 3;
			int b = (bgr & 31) << 3;
			
			return (int)(0xFF000000 | (b << 16) | (g << 8) | r);
		}
	}
}
