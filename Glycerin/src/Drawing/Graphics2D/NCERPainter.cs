/*
 * Turns a cell's OAMs into images. OAM2Idxs pulls one OAM's pixels out of the NCGR character data
 * as palette indexes. Cell2Idxs lays every OAM of a cell into one index buffer over the cell's
 * bounds and applies flips. Cell2BMP maps that buffer to ARGB through NCLRPainter.GetColor.
 * Cell2OAMBMPs does the same for each OAM alone, without flips or placement. Tile numbers depend
 * on leftShift, subImages and the partition start, so the same values must reach every method.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Glycerin.Graphics2D;
using System.Collections.Generic;
using System;
using static Glycerin.Graphics2D.NCER.CEBK;
namespace Glycerin.Drawing.Graphics2D
{
    public static partial class NCERPainter
    {
        /// <summary>
        /// The bitmap covers the union of the cell's bounds and the origin (0,0), plus a 4-pixel
        /// margin on each side; canvas pixels outside the cell are not written. For example, bounds
        /// x -8..8 and y -16..0 give a 24x24 bitmap with the origin at column 12, row 20.
        /// </summary>
        public static unsafe System.Drawing.Bitmap Cell2BMP(CellData cell, int leftShift, bool subImages, NCGR ncgr, PartitionData partition, NCLR nclr, bool drawOriginIndicator, bool draw0)
        {
            int ll, rr, tt, bb;
            byte[] idxs = Cell2Idxs(cell, leftShift, subImages, ncgr, partition, out ll, out rr, out tt, out bb);
            // This is needed because the fixed statement below takes the address of idxs[0], which
            // an empty array does not have.
            if (idxs.Length == 0) return new Bitmap(1, 1);
            // The pointer walk below reads (rr-ll)*(bb-tt) bytes of idxs with no bounds checks, so
            // inverted bounds or a short buffer are refused here.
            if (rr < ll || bb < tt || idxs.Length < (long)(rr - ll) * (bb - tt))
                throw new ArgumentException("Cell bounds do not match the cell image data.");

            int l = Math.Min(0, ll), r = Math.Max(0, rr), t = Math.Min(0, tt), b = Math.Max(0, bb);

            int w = r - l+8, h = b - t+8;
            Bitmap bitmap = new Bitmap(w, h);
            BitmapData bd = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            fixed (byte* idxPtr = &idxs[0])
            {
                int* ptr = (int*)bd.Scan0.ToPointer();
                byte* idx = idxPtr;
                ptr += w * ((4) + (tt - t));
                for (int yy = tt; yy < bb; yy++)
                {
                    // Each row first skips the left margin plus the gap from l to ll, then writes
                    // rr-ll pixels, then skips the gap to r plus the right margin. The three steps
                    // sum to 8+r-l = w, so each row ends exactly one scanline further on.
                    ptr += (4) + (ll - l);
                    for (int xx = ll; xx < rr; xx++)
                        *ptr++ = NCLRPainter.GetColor(*idx++, nclr, draw0);
                    ptr += (4) + (r - rr);
                }
            }
            // The marker is three-pixel ticks in the margins: down the origin's column at the top
            // and bottom edges, and along the origin's row at the left and right edges. Offsetting
            // by w-5 and (h-5)*w puts the far ticks at columns and rows w-4..w-2 and h-4..h-2.
            if (drawOriginIndicator)
            {
                int* bits = (int*)bd.Scan0.ToPointer();
                int* org = bits + 4 - l;
                int* down = bits + (4 - t) * w;
                int* bdown = down + w - 5;
                int* borg = org + (h - 5) * w;
                int purple = unchecked((int)0xFFFF00FF);
                for (int i = 1; i < 4; i++)
                {
                    org[i * w] = purple;
                    borg[i * w] = purple;
                }
                for (int i = 1; i < 4; i++)
                {
                    down[i] = purple;
                    bdown[i] = purple;
                }
            }
            bitmap.UnlockBits(bd);
            return bitmap;
        }

        public static unsafe List<Bitmap> Cell2OAMBMPs(CellData cell, int leftShift, bool subImages, NCGR ncgr, PartitionData partition, NCLR nclr, bool draw0)
        {
            List<Bitmap> result = new List<Bitmap>(cell.OAMCount);
            int basetile = partition.Start;
            // This converts partition.Start into a tile number: it is divided by 64 at depth 4 and
            // by 32 otherwise, so 0x800 gives 32 or 64.
            if (ncgr.Char.ColorDepth == 4) basetile /= 64;
            else basetile /= 32;
            for (int i = 0; i < cell.OAMCount; i++)
            {
                byte[] idxs = OAM2Idxs(ncgr, cell[i], leftShift, subImages, basetile);

                Bitmap bitmap = new Bitmap(cell[i].Width, cell[i].Height);
                BitmapData bd = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                fixed (byte* idxPtr = &idxs[0])
                {
                    int* ptr = (int*)bd.Scan0.ToPointer();
                    byte* idx = idxPtr;
                    for (int y = 0; y < cell[i].Height; y++)
                        for (int x = 0; x < cell[i].Width; x++)
                            *ptr++ = NCLRPainter.GetColor(*idx++, nclr, draw0);
                }
                bitmap.UnlockBits(bd);
                result.Add(bitmap);
            }
            return result;
        }

        /// <summary>
        /// The tile number is TileIndex shifted left by leftShift, halved at depth 4, plus
        /// baseTile. For example, TileIndex 3, leftShift 1, depth 4 and baseTile 2 give
        /// (6&gt;&gt;1)+2 = 5.
        /// </summary>
        public static unsafe byte[] OAM2Idxs(NCGR ncgr, OAMData oam, int leftShift, bool subImages, int baseTile)
        {
            int tileIdx = oam.TileIndex << leftShift;
            if (ncgr.Char.ColorDepth == 4) tileIdx >>= 1;
            tileIdx += baseTile;
            int palOffset = oam.PaletteIndex * (ncgr.Char.ColorDepth==3?16:256);
            byte[] bytes = new byte[oam.Width * oam.Height];
            // There are three copy modes. With subImages, a Width-by-Height rectangle is read. If
            // bit 0 of Unknown3 is set, Width*Height bytes are read linearly from byte tileIdx*64.
            // Otherwise the image is built from consecutive 8x8 tiles.
            if (subImages) ncgr.Char.CopySubImage(bytes, 0, oam.Width, tileIdx, oam.Width, oam.Height);
            else if ((ncgr.Char.Unknown3 & 1) == 1)
            {
                ncgr.Char.CopyData(bytes, 0, tileIdx * 64, oam.Width * oam.Height);
            }
            else
            {
                // Tile (x, y) comes from tileIdx+y*w+x and lands at byte y*Width*8+x*8. For a
                // 16x16 OAM, tile (1,1) is tileIdx+3 and lands at byte 136.
                int h = oam.Height / 8;
                int w = oam.Width / 8;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        ncgr.Char.CopyTile(bytes, y * oam.Width * 8 + x * 8, oam.Width, tileIdx + y * w + x);
            }
            // Every non-zero index is moved into the OAM's palette: with PaletteIndex 2 at depth
            // 3, palOffset is 32, so index 5 becomes 37. Zero stays transparent. Because the byte
            // cast wraps, a multiple of 256 leaves the index unchanged.
            fixed (byte* ptr0 = &bytes[0])
            {
                byte* ptr = ptr0;
                for (int i = 0; i < bytes.Length; i++, ptr++)
                    if (*ptr > 0) *ptr = (byte)(*ptr+ palOffset);
            }
            return bytes;
        }

        /// <summary>
        /// Lays the cell's OAMs down as palette indexes, one byte a pixel, row by row over the
        /// cell's bounds; 0 is transparent, and an earlier OAM stays on top of a later one.
        /// </summary>
        public static unsafe byte[] Cell2Idxs(CellData cell, int leftShift, bool subImages, NCGR ncgr, PartitionData partition, out int xMin, out int xMax, out int yMin, out int yMax)
        {
            cell.GetBounds(out xMin, out xMax, out yMin, out yMax);
            int width = xMax - xMin;
            byte[] result = new byte[width * (yMax - yMin)];
            int basetile = partition.Start;
            if (ncgr.Char.ColorDepth == 4) basetile /= 64;
            else basetile /= 32;
            fixed (byte* dest = result)
            {
                for (int i = 0; i < cell.OAMCount; i++)
                {
                    OAMData oam = cell[i];
                    byte[] idxs = OAM2Idxs(ncgr, oam, leftShift, subImages, basetile);
                    // a double-size OAM sits in the middle of its doubled area
                    int left = oam.X - xMin + (oam.DoubleSize ? oam.Width / 2 : 0);
                    int top = oam.Y - yMin + (oam.DoubleSize ? oam.Height / 2 : 0);
                    fixed (byte* src = idxs)
                    {
                        for (int y = 0; y < oam.Height; y++)
                        {
                            // With FlipV on an 8-high OAM, destination row 0 takes source row 7;
                            // FlipH mirrors columns the same way.
                            int sy = oam.FlipV ? oam.Height - 1 - y : y;
                            for (int x = 0; x < oam.Width; x++)
                            {
                                int sx = oam.FlipH ? oam.Width - 1 - x : x;
                                CopyIndex(dest + (top + y) * width + left + x, src + sy * oam.Width + sx);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A zero source written over a zero destination leaves it zero, so an earlier OAM's
        /// transparent pixels let a later OAM show through.
        /// </summary>
        private unsafe static void CopyIndex(byte* dest, byte* src)
        {
            if (*dest == 0) *dest = *src;
        }
    }
}
