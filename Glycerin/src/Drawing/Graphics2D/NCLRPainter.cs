/*
 * Renders an NCLR palette as a bitmap grid with sixteen colors per row, each color drawn as a
 * scale-by-scale block, and resolves single palette indices to ARGB values.
 */
using System;
using System.Drawing;
using Glycerin.Graphics2D;

namespace Glycerin.Drawing.Graphics2D
{
	public static class NCLRPainter
	{
		public static unsafe Bitmap NCLR2BMP(NCLR nclr, int scale)
		{
			if(nclr == null)
				throw new ArgumentNullException("nclr");

			if(scale < 1)
				throw new ArgumentException("Scale must be a positive value.", "scale");

			int width = Math.Min(16, nclr.Pltt.ColorCount) * scale;
			// Rows round up. For example, 40 colors at scale 2 give a 32x6 image, and the six
			// unused cells of the last row wrap back to the palette start through the modulo in
			// the PLTT indexer.
			int height = ((nclr.Pltt.ColorCount + 15) / 16) * scale;
			Bitmap bmpColMap = new Bitmap(width, height);
			System.Drawing.Imaging.BitmapData bitmapData = bmpColMap.LockBits(
					new System.Drawing.Rectangle(0, 0, width, height), 
					System.Drawing.Imaging.ImageLockMode.WriteOnly,
					System.Drawing.Imaging.PixelFormat.Format32bppArgb
			);

			int* pData = (int*)bitmapData.Scan0.ToPointer();
			for(int y = 0; y < height; y++)
			{
				for(int x = 0; x < width; x++)
				{
					*pData++ = nclr.Pltt[y/scale*16 + x/scale];
				}
			}
			bmpColMap.UnlockBits(bitmapData);
			return bmpColMap;
		}

		public static int GetColor(int index, NCLR palette, bool draw0)
		{
			// Negative indices give 0, an all-zero ARGB value, and so does index 0 unless draw0 is
			// set.
			if(index < 0 || (!draw0 && index == 0))
				return 0;
			return palette.Pltt[index];
		}
	}
}
