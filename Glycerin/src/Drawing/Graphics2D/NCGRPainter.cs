/*
 * Turns a character-graphics resource and its palette into a 32-bit ARGB bitmap. NCGR2BMP first
 * fills a row-major buffer with one palette-index byte per pixel, using the chosen tile layout. It
 * then converts each byte to a colour through NCLRPainter.GetColor. For the blocked layout,
 * FillBlockedData recursively cuts the tile grid into power-of-two legs.
 */
using System;
using System.Drawing.Imaging;
using System.Drawing;

using Glycerin.Graphics2D;

namespace Glycerin.Drawing.Graphics2D;

public static class NCGRPainter {
	public enum NCGRDrawMode {
		LINEAR,
		TILED,
		BLOCKED,
	}

	public static unsafe Bitmap? NCGR2BMP(NCGR? ncgr, NCLR? nclr, NCGRDrawMode drawMode, 
		bool draw0) {
		if (ncgr == null || nclr == null) return null;

		// Sizes are stored in 8-pixel tiles, so a 4×2 tile grid gives a 32×16 image.
		int width = ncgr.Char.Width * 8;
		int height = ncgr.Char.Height * 8;
		if (width <= 0 || height <= 0)
			throw new ArgumentException("NCGR has an unspecified width and/or height.");

		byte[] data = new byte[width * height];

		// fill in data
		switch (drawMode) {
			case NCGRDrawMode.LINEAR:
				ncgr.Char.CopyData(data, 0, 0, width * height);
				break;

			case NCGRDrawMode.TILED:
				int numTileRows = height / 8;
				int numTileCols = width / 8;
				// Tiles are numbered row by row, and each one lands at its top-left pixel. With 4
				// tile columns, tile (ty=1, tx=2) is number 6 and lands at offset 8*width+16.
				for (int ty = 0; ty < numTileRows; ty++)
				for (int tx = 0; tx < numTileCols; tx++)
					ncgr.Char.CopyTile(data, ty * 8 * width + tx * 8, width, 
						ty * numTileCols + tx);
				break;

			case NCGRDrawMode.BLOCKED:
				FillBlockedData(data, 0, width, ncgr, 0, width / 8, height / 8);
				break;
		}

		// fill in bitmap
		Bitmap bmp = new(width, height, PixelFormat.Format32bppArgb);
		BitmapData bmpData = bmp.LockBits(new(0, 0, width, height), ImageLockMode.WriteOnly,
		                                  PixelFormat.Format32bppArgb);
		// A 32bpp row is exactly width*4 bytes, so pixels are written as one unbroken run of ints
		// across rows.
		int* iptr = (int*)bmpData.Scan0.ToPointer();

		fixed (byte* ptr = &data[0]) {
			byte* dptr = ptr;
			for (int y = 0; y < height; y++)
			for (int x = 0; x < width; x++) *iptr++ = NCLRPainter.GetColor(*dptr++, nclr, draw0);
		}

		bmp.UnlockBits(bmpData);
		return bmp;
	}

	/// <summary>
	/// Each leg takes its tiles in order before the next leg starts, and tiles are row-major inside
	/// a leg.
	/// </summary>
	private static void FillBlockedData(byte[] data, int offset, int scanWidth, NCGR ncgr,
	                                    int tileIdx, int ntx, int nty) {
		// halve until a single "leg" is what fits
		if (nty != 8 && nty != 4 && nty != 2 && nty != 1) {
			// what are the next larger legs
			int k = 1;
			// For nty=5, k grows to 8 and then halves to 4. That gives a 4-row leg, then a 1-row
			// leg starting 4*ntx tiles later.
			while (k < 8 && k < nty)
				k *= 2;
			if (k > nty) k /= 2;

			FillBlockedData(data, offset, scanWidth, ncgr, tileIdx, ntx, k);
			FillBlockedData(data, offset + k * 8 * scanWidth, scanWidth, ncgr,
			                tileIdx + k * ntx, ntx, nty - k);
			return;
		}

		// now draw the leg
		// a leg is at most as wide as it is high; wider ones are split into square legs, and a
		// narrower rest is drawn as one leg

		if (ntx > nty) {
			// Here nty is 1, 2, 4 or 8, so k ends equal to nty. With ntx=5 and nty=4, a 4×4 square
			// takes tiles 0–15 and the 1×4 rest starts at tile 16.
			int k = 8;
			while (k > nty)
				k /= 2;
			FillBlockedData(data, offset, scanWidth, ncgr, tileIdx, k, nty);
			FillBlockedData(data, offset + k * 8, scanWidth, ncgr, tileIdx + k * nty, ntx - k,
			                nty);
			return;
		}

		for (int j = 0; j < nty; j++)
			for (int i = 0; i < ntx; i++)
				ncgr.Char.CopyTile(data, offset + j * 8 * scanWidth + i * 8, scanWidth,
				                   tileIdx + j * ntx + i);
	}
}
