/*
 * Renders a screen map to a 32-bit ARGB bitmap. The static ScreenSize selects the pixel size of
 * one screen block. Tile entries are then read in order from the map. Each entry's 8x8 indexes are
 * copied from the graphic, flipped as the entry asks, and looked up in the palette. Tiles fill one
 * block row by row, and blocks advance left to right and then down. A map wider than one block is
 * therefore laid out as a grid of blocks.
 */
using Glycerin.Graphics2D;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace Glycerin.Drawing.Graphics2D {
    public static class NSCRPainter {
        public enum ScreenSizes {
            NORMAL_256x256 = 0x0,
            WIDE_512x256 = 0x1,
            LONG_256x512 = 0x2,
            LARGE_512x512 = 0x3,

            HUGE_1024x1024 = 0x4,
            INSANE_4096x4096 = 0x5
        }

        /// <summary>
        /// Shared by every call; the static constructor sets it to 256x256.
        /// </summary>
        public static ScreenSizes ScreenSize { get; set; }

        static NSCRPainter() {
            ScreenSize = ScreenSizes.NORMAL_256x256;
        }

        /// <summary>
        /// Converts a Screen image to a Bitmap.
        /// </summary>
        /// <param name="nscr">The nscr.</param>
        /// <param name="ncgr">The ncgr.</param>
        /// <param name="nclr">The nclr.</param>
        /// <returns></returns>
        public static unsafe Bitmap NSCR2BMP(NSCR nscr, NCGR ncgr, NCLR nclr) {
            int screenWidth, screenHeight;
            // Turns the enum into block dimensions; any other value throws, and the message shows
            // the map's own ScreenSize field, not this setting.
            switch (ScreenSize) {
            case ScreenSizes.NORMAL_256x256:
                screenWidth = 256;
                screenHeight = 256;
                break;
            case ScreenSizes.WIDE_512x256:
                screenWidth = 512;
                screenHeight = 256;
                break;
            case ScreenSizes.LONG_256x512:
                screenWidth = 256;
                screenHeight = 512;
                break;
            case ScreenSizes.LARGE_512x512:
                screenWidth = 512;
                screenHeight = 512;
                break;
            case ScreenSizes.HUGE_1024x1024:
                screenWidth = 1024;
                screenHeight = 1024;
                break;
            case ScreenSizes.INSANE_4096x4096:
                screenWidth = 4096;
                screenHeight = 4096;
                break;
            default:
                throw new Exception(string.Format("Unhandled screen size 0x{0:X}", nscr.Scrn.ScreenSize));
            }
            // QUICK FIX for hard clipped screens: adjust target size to size of screenmap.
            int scrW = Math.Min(screenWidth, nscr.Scrn.Width);
            int scrH = Math.Min(screenHeight, nscr.Scrn.Height);

            // Blocks side by side across the map: a 512-wide map with 256-wide blocks gives 2.
            int NSCRperChar = nscr.Scrn.Width / scrW;

            // The bitmap covers the whole map, not one block, so every block lands inside it.
            Bitmap bmp = new Bitmap(nscr.Scrn.Width, nscr.Scrn.Height, PixelFormat.Format32bppArgb);

            int tilesY = nscr.Scrn.Height / 8;
            int tilesX = nscr.Scrn.Width / 8;
            int totalTileCount = tilesY * tilesX;
            // tileXperCharX counts tiles across one block and tileXperCharY counts tiles down one
            // block; 256-pixel blocks give 32 each.
            int tileXperCharX = scrW / 8;
            int tileXperCharY = scrH / 8;

            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                    ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            int* ptr = (int*)data.Scan0.ToPointer();

            int tile; int palette; bool hflip, vflip;
            byte[] tiledat = new byte[8 * 8];
            // cx and cy are the tile column and row inside the current block; charX and charY are
            // the block column and row.
            int cx = 0, cy = 0, charX = 0, charY = 0;
            for (int id = 0; id < totalTileCount; ++id) {
                //get tile data through the ramp
                nscr.Scrn.GetData(id, out tile, out palette, out hflip, out vflip);
                ncgr.Char.CopyTile(tiledat, 0, 8, tile);

                //clut lookup preprocess
                int charAdd = palette * 0x10;
                // Each palette is 16 colours, so palette p starts at p*16, and ColorDepth 4
                // multiplies that by 16 again: palette 2 gives 32, or 512.
                if (ncgr.Char.ColorDepth == 4) charAdd *= 16;

                int tileRow = charY * tileXperCharY * 8 + cy * 8;
                int tileCol = charX * tileXperCharX * 8 + cx * 8;
                // Checks the full 8x8 destination before any pointer write; on failure it unlocks
                // and disposes the bitmap, then throws.
                if (tileRow < 0 || tileCol < 0 || tileRow + 8 > bmp.Height || tileCol + 8 > bmp.Width) {
                    bmp.UnlockBits(data);
                    bmp.Dispose();
                    throw new IndexOutOfRangeException(string.Format("Tile {0:d} lies outside the screen", id));
                }

                // Address of the tile's top-left pixel: the block offset plus the tile offset,
                // with rows counted in bmp.Width ints.
                int* charBase = ptr + charY * tileXperCharY * 8 * bmp.Width + cy * 8 * bmp.Width + charX * tileXperCharX * 8 + cx * 8;

                fixed (byte* tileptr = &tiledat[0]) {
                    if (hflip) {
                        if (vflip) {
                            // Both flips: reading all 64 indexes backwards from the last one
                            // mirrors rows and columns at once.
                            byte* holder = tileptr + 8 * 8 - 1;
                            for (int j = 0; j < 8; ++j) {
                                for (int i = 0; i < 8; ++i) {
                                    *charBase++ = nclr.Pltt[charAdd + *holder--];
                                }
                                charBase += bmp.Width - 8;
                            }
                        }
                        else {
                            // After 8 backward reads, holder sits just before the row it read, so
                            // adding 16 reaches the end of the next row: 7 becomes -1, then 15.
                            byte* holder = tileptr + 8 - 1;
                            for (int j = 0; j < 8; ++j) {
                                for (int i = 0; i < 8; ++i) {
                                    *charBase++ = nclr.Pltt[charAdd + *holder--];
                                }
                                charBase += bmp.Width - 8;
                                holder += 8 * 2;
                            }
                        }
                    }
                    else {
                        if (vflip) {
                            // After 8 forward reads from row 7, holder is at 64; subtracting 16
                            // gives 48, which is row 6.
                            byte* holder = tileptr + 7 * 8;
                            for (int j = 0; j < 8; ++j) {
                                for (int i = 0; i < 8; ++i) {
                                    *charBase++ = nclr.Pltt[charAdd + *holder++];
                                }
                                charBase += bmp.Width - 8;
                                holder = holder - 2 * 8;
                            }
                        }
                        else {
                            byte* holder = tileptr;
                            for (int j = 0; j < 8; ++j) {
                                for (int i = 0; i < 8; ++i) {
                                    *charBase++ = nclr.Pltt[charAdd + *holder++];
                                }
                                charBase += bmp.Width - 8;
                            }
                        }
                    }
                }

                cx++;
                // Starts the next tile row when the block is full across or the map's right edge
                // is reached.
                if (cx >= tileXperCharX || ((cx + charX * tileXperCharX) >= tilesX)) {
                    cy++;
                    cx = 0;
                }
                // After the block's last tile row, or the map's bottom, moves to the block on the
                // right.
                if (cy >= tileXperCharY || ((cy + charY * tileXperCharY) >= tilesY)) {
                    charX++;
                    cy = 0;
                }
                // Wraps past the last block of a block row: a 512x512 map with 256 blocks fills
                // block (0,0) with tiles 0-1023, then block (1,0), then block row 1.
                if (charX >= NSCRperChar) {
                    charY++;
                    charX -= NSCRperChar;
                }
            }
            bmp.UnlockBits(data);


            return bmp;
        }
    }
}
