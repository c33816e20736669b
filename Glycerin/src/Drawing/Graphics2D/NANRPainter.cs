using Glycerin.Graphics2D;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace Glycerin.Drawing.Graphics2D {
    public static class NANRPainter {
        public enum OriginLocation {
            ZEROZERO,
            CELLCENTER,
            FRAMECENTER
        }

        public static OriginLocation originLoc = OriginLocation.FRAMECENTER;
        public static double piMultiplier = 1;

        public enum PositionRounding {
            NONE,
            FLOOR,
            CEIL,
            ROUND,
            TOZERO,
            FROMZERO,
            NOFRACT
        }

        public static PositionRounding positionRounding = PositionRounding.ROUND;

        /// <summary>
        /// Converts the selected animation to a Bitmap.
        /// Each frame width will be the larget frame width.
        /// Each frame height will be the larget frame height.
        /// If two frames are offset, both will be drawn in the same frame.
        /// X and Y displacements are not considered for size calculations.
        /// </summary>
        /// <param name="anim">The anim.</param>
        /// <param name="ncer">The ncer.</param>
        /// <param name="ncgr">The ncgr.</param>
        /// <param name="nclr">The nclr.</param>
        /// <param name="drawOriginIndicator">if set to <c>true</c> [draw origin indicator].</param>
        /// <param name="draw0">if set to <c>true</c> [draw0].</param>
        /// <param name="ignore0length">if set to <c>true</c> [ignore0length].</param>
        /// <returns></returns>
        public static Bitmap Animation2BMP(NANR.ABNK.Animation anim, NCER ncer, NCGR ncgr, NCLR nclr, bool drawOriginIndicator, bool draw0, bool ignore0length) {
            if (anim == null || ncer == null || ncgr == null || nclr == null)
                return null;

            int axMin, axMax, ayMin, ayMax, awidth, aheight; // width and height of full animation in px
            NANRPainter.GetAnimationBounds(anim, ncer, ignore0length, out axMin, out axMax, out ayMin, out ayMax);
            awidth = axMax - axMin;
            aheight = ayMax - ayMin;

            int frameCount = ignore0length ? anim.Non0LengthFrameCount : anim.FrameCount;
            int width = frameCount * (awidth + 8); // account for 4px outline around each frame
            int height = aheight + 8;
            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);

            int widthAdd = 0;
            for (int f = 0; f < anim.FrameCount; ++f) {
                if (ignore0length && anim.GetDelay(f) == 0)
                    continue;
                int xMin, xMax, yMin, yMax;
                byte[] frame = NANRPainter.Frame2Idxs(anim[f], ncer, ncgr, 0, 0,
                    out xMin, out xMax, out yMin, out yMax);
                NANRPainter.PaintFrame(bmp, widthAdd + 4 - axMin, 4 - ayMin, frame,
                    xMin, xMax, yMin, yMax, nclr);

                if (draw0) {
                    NANRPainter.PaintBG(bmp, nclr.Pltt[0], widthAdd + 4, 4, axMax - axMin, ayMax - ayMin);
                }
                if (drawOriginIndicator) {
                    NANRPainter.PaintOriginIndicator(bmp, widthAdd, 0, axMin, ayMin, awidth, aheight);
                }
                widthAdd += awidth + 8;
            }
            return bmp;
        }

        /// <summary>
        /// Converts the selected frame to a Bitmap.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="ncer">The ncer.</param>
        /// <param name="ncgr">The ncgr.</param>
        /// <param name="nclr">The nclr.</param>
        /// <param name="drawOrigin">if set to <c>true</c> [draw origin].</param>
        /// <returns></returns>
        public static Bitmap Frame2BMP(NANR.ABNK.FrameData frame, NCER ncer, NCGR ncgr, NCLR nclr,
            int orX, int orY,
            int xMin, int xMax, int yMin, int yMax, bool draw0, bool drawOrigin) {
            int fxMin, fxMax, fyMin, fyMax;
            byte[] frameImg = NANRPainter.Frame2Idxs(frame, ncer, ncgr, orX, orY, out fxMin, out fxMax, out fyMin, out fyMax);

            int width = xMax - xMin + 8;
            int height = yMax - yMin + 8;

            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            NANRPainter.PaintFrame(bmp, 4 - xMin, 4 - yMin, frameImg, fxMin, fxMax, fyMin, fyMax, nclr);
            if (draw0) {
                NANRPainter.PaintBG(bmp, nclr.Pltt[0], 4, 4, xMax - xMin, yMax - yMin);
            }
            if (drawOrigin) {
                NANRPainter.PaintOriginIndicator(bmp, 0, 0, xMin, yMin, width - 8, height - 8);
            }
            return bmp;
        }

        /// <summary>
        /// Converts the selected frame to an array of indexes.
        /// OriginX and OriginY set the location of the pixel that is at (0,0) in this image.
        /// xMin is the the OriginX minus the number of pixels queried towards the left.
        /// xMax is the the OriginX plus the number of pixels queried towards the right.
        /// yMin is the the OriginY minus the number of pixels queried towards the up.
        /// yMax is the the OriginY plus the number of pixels queried towards the down.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="ncer">The ncer.</param>
        /// <param name="ncgr">The ncgr.</param>
        /// <param name="orX">The origin X.</param>
        /// <param name="orY">The origin Y.</param>
        /// <returns></returns>
        public static unsafe byte[] Frame2Idxs(NANR.ABNK.FrameData frame, NCER ncer, NCGR ncgr,
            int orX, int orY,
            out int xMin, out int xMax, out int yMin, out int yMax) {
            int cStarX, cEndX, cStarY, cEndY; // bounds of the cell
            byte[] cell = NCERPainter.Cell2Idxs(ncer.Cebk[frame.FrameIdx], ncer.Cebk.LeftShift,
                ncer.Cebk.SubImages, ncgr, ncer.Cebk.Partitions[frame.FrameIdx],
                out cStarX, out cEndX, out cStarY, out cEndY);

            xMin = cStarX + frame.XDisplacement;
            xMax = cEndX + frame.XDisplacement;
            yMin = cStarY + frame.YDisplacement;
            yMax = cEndY + frame.YDisplacement;

            int Ox = xMin; // X of the origin pixel on the cell
            int Oy = yMin;

            xMin = Math.Min(xMin, 0);
            xMax = Math.Max(xMax, 0);
            yMin = Math.Min(yMin, 0);
            yMax = Math.Max(yMax, 0);

            int width = xMax - xMin;
            int height = yMax - yMin;

            byte[] bmp = new byte[width * height];
            if (cell.Length == 0)
                return bmp;

            // no stretching or rotation: normal alpha
            if (frame is NANR.ABNK.FrameData0 || frame is NANR.ABNK.FrameData2) {

                int wantedFrameInit = (Oy - yMin) * width + (Ox - xMin);
                fixed (byte* ptrfr = &cell[0], ptrbm = &bmp[wantedFrameInit]) {
                    byte* ptrfrc = ptrfr, ptrbmc = ptrbm;
                    for (int y = cStarY; y < cEndY; ++y) {
                        for (int x = cStarX; x < cEndX; ++x) {
                            *ptrbmc++ = *ptrfrc++;
                        }
                        ptrbmc += width - (cEndX - cStarX);
                    }
                }
                return bmp;
            }
            // rotate and stretch
            else {
                int rotation = frame.RawRotation;
                if (rotation > 0x8000)
                    rotation -= 0x10000;
                double PHI = rotation / (double)0x8000 * (Math.PI * piMultiplier);

                double cosPHI = Math.Cos(-PHI);
                double sinPHI = Math.Sin(-PHI);

                int ptrOx = (int)((cEndX - cStarX) / 2f + cStarX);
                int ptrOy = (int)((cEndY - cStarY) / 2f + cStarY);
                if (originLoc == OriginLocation.ZEROZERO) {
                    ptrOx = 0;
                    ptrOy = 0;
                }
                else if (originLoc == OriginLocation.FRAMECENTER) {
                    ptrOx = (int)((xMax - xMin) / 2f + xMin);
                    ptrOy = (int)((yMax - yMin) / 2f + yMin);
                }

                ptrOx -= orX;
                ptrOy -= orY;

                int cellWidth = cEndX - cStarX;

                /* pseudocode for mem to disp
                 * returns i and j on the disp matrix, given i_f, j_f on the wanted matrix
                 * 
                 *    = [cosphi /xscale, -sinphi /yscale][(x-Ox), (y-Oy)] + Ox
                 *   x
                 *  
                 *  
                 *   = [sinphi /xscale,  cosphi /yscale][(x-Ox), (y-Oy)] + Oy
                 *   y
                 * 
                 *  where (x, y) is another position on the wanted matrix
                 * 
                 * for matrix multiplication,
                 * a[x][y] * b[y] = (sum n from 0 to x)(a[x][n] * b[n])
                 * 
                 * x =   ((i_f - Ox) * cosphi / xscale - (j_f - Oy) * sinphi / yscale) + Ox
                 * y =   ((i_f - Ox) * sinphi / xscale + (j_f - Oy) * cosphi / yscale) + Oy
                 *  
                 */
                for (int y = yMin; y < yMax; ++y) {
                    for (int x = xMin; x < xMax; ++x) {

                        double posX = (x - ptrOx) * cosPHI / frame.XScale - (y - ptrOy) * sinPHI / frame.YScale + ptrOx;
                        double posY = (x - ptrOx) * sinPHI / frame.XScale + (y - ptrOy) * cosPHI / frame.YScale + ptrOy;

                        int posXI;
                        int posYI;
                        switch (NANRPainter.positionRounding) {
                        case PositionRounding.NONE:
                            posXI = (int)posX;
                            posYI = (int)posY;
                            break;
                        case PositionRounding.FLOOR:
                            posXI = (int)Math.Floor(posX);
                            posYI = (int)Math.Floor(posY);
                            break;
                        case PositionRounding.CEIL:
                            posXI = (int)Math.Ceiling(posX);
                            posYI = (int)Math.Ceiling(posY);
                            break;
                        case PositionRounding.ROUND:
                            posXI = (int)Math.Round(posX);
                            posYI = (int)Math.Round(posY);
                            break;
                        case PositionRounding.TOZERO:
                            posXI = (int)(Math.Floor(Math.Abs(posX)) * Math.Sign(posX));
                            posYI = (int)(Math.Floor(Math.Abs(posY)) * Math.Sign(posY));
                            break;
                        case PositionRounding.FROMZERO:
                            posXI = (int)(Math.Ceiling(Math.Abs(posX)) * Math.Sign(posX));
                            posYI = (int)(Math.Ceiling(Math.Abs(posY)) * Math.Sign(posY));
                            break;
                        case PositionRounding.NOFRACT:
                            posXI = (int)(posX - posX % 1);
                            posYI = (int)(posY - posY % 1);
                            break;
                        default:
                            throw new Exception();
                        }

                        posXI -= frame.XDisplacement;
                        posYI -= frame.YDisplacement;

                        // point is out on the cell
                        if (posXI < cStarX || posXI >= cEndX || posYI < cStarY || posYI >= cEndY)
                            bmp[(y - yMin) * width + (x - xMin)] = 0;
                        // point is inside the cell
                        else {
                            byte pixel = cell[(posYI - cStarY) * cellWidth + (posXI - cStarX)];
                            bmp[(y - yMin) * width + (x - xMin)] = pixel;
                        }
                    }
                }
                return bmp;
            }
        }

        /// <summary>
        /// Paints a frame to a bitmap at the specified coords.
        /// </summary>
        /// <param name="bmp">The BMP.</param>
        /// <param name="fxMin">The f x min.</param>
        /// <param name="fxMax">The f x max.</param>
        /// <param name="fyMin">The f y min.</param>
        /// <param name="fyMax">The f y max.</param>
        /// <param name="frame">The frame.</param>
        internal static unsafe void PaintFrame(Bitmap bmp, int x0, int y0, byte[] frame, int fxMin, int fxMax, int fyMin, int fyMax, NCLR nclr) {
            Rectangle rect = new Rectangle(x0 + fxMin, y0 + fyMin, fxMax - fxMin, fyMax - fyMin);
            if (rect.Width == 0 || rect.Height == 0)
                return;
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            int* ptrbmp = (int*)data.Scan0.ToPointer() + rect.Y * data.Stride / 4 + rect.X;
            fixed (byte* ptrfrm = &frame[0]) {
                byte* ptrfrmC = ptrfrm;
                for (int y = 0; y < rect.Height; ++y) {
                    for (int x = 0; x < rect.Width; ++x) {
                        // fill in only the holes
                        if (*ptrbmp == 0 && *ptrfrmC != 0)
                            *ptrbmp = NCLRPainter.GetColor(*ptrfrmC, nclr, false);
                        ++ptrbmp;
                        ++ptrfrmC;
                    }
                    ptrbmp += data.Stride / 4 - rect.Width;
                }
            }
            bmp.UnlockBits(data);
        }

        /// <summary>
        /// Draws the BG color over each empty pixel of an area of a bitmap.
        /// </summary>
        /// <param name="bmp">The BMP.</param>
        /// <param name="xTL">The x TL.</param>
        /// <param name="yTL">The y TL.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        internal static unsafe void PaintBG(Bitmap bmp, int bgColor, int xTL, int yTL, int width, int height) {
            if (width == 0 || height == 0)
                return;
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            int* ptr = (int*)data.Scan0.ToPointer() + yTL * data.Stride / 4 + xTL;
            for (int y = 0; y < height; ++y) {
                for (int x = 0; x < width; ++x) {
                    if (*ptr == 0)
                        *ptr = bgColor;
                    ++ptr;
                }
                ptr += bmp.Width - width;
            }
            bmp.UnlockBits(data);
        }

        /// <summary>
        /// Paints a purple horizontal and vertical bar through a bitmap's coords.
        /// </summary>
        /// <param name="bmp">The BMP.</param>
        /// <param name="fxMin">The f x min.</param>
        /// <param name="fyMin">The f y min.</param>
        /// <param name="fwidth">The width.</param>
        /// <param name="fheight">The height.</param>
        internal static unsafe void PaintOriginIndicator(Bitmap bmp, int xTL, int yTL, int fxMin, int fyMin, int fwidth, int fheight) {
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            // ptrline is the vertical line
            int* ptrbmp = (int*)data.Scan0.ToPointer() + yTL * data.Stride / 4 + xTL;
            int* ptrline = ptrbmp + 4 - fxMin;
            // if y == 0 goes through the middle of the frame
            int* ptrolfln = ptrbmp + (4 - fyMin) * bmp.Width;
            int* endolfln = ptrolfln + (fwidth + 8 - 4);
            int* endline = ptrline + (fheight + 8 - 4) * bmp.Width;

            int nColor = unchecked((int)0xFFFF00FF);
            for (int i = 1; i < 4; ++i) {
                ptrline[i * bmp.Width] = nColor;
                endline[(i - 1) * bmp.Width] = nColor;
            }
            for (int i = 1; i < 4; ++i) {
                ptrolfln[i] = nColor;
                endolfln[i - 1] = nColor;
            }

            bmp.UnlockBits(data);
        }

        /// <summary>
        /// Gets the animation bounds.
        /// </summary>
        /// <param name="anim">The anim.</param>
        /// <param name="ncer">The ncer.</param>
        /// <param name="ignore0length">if set to <c>true</c> [ignore0length].</param>
        /// <param name="axMin">The ax min.</param>
        /// <param name="axMax">The ax max.</param>
        /// <param name="ayMin">The ay min.</param>
        /// <param name="ayMax">The ay max.</param>
        public static void GetAnimationBounds(NANR.ABNK.Animation anim, NCER ncer, bool ignore0length,
            out int axMin, out int axMax, out int ayMin, out int ayMax) {
            axMin = 0;
            axMax = 0;
            ayMin = 0;
            ayMax = 0;

            int xMin, xMax, yMin, yMax;
            for (int i = 0; i < anim.FrameCount; ++i) {
                if (ignore0length && anim.GetDelay(i) == 0)
                    continue;
                ncer.Cebk[anim[i].FrameIdx].GetBounds(out xMin, out xMax, out yMin, out yMax);
                axMin = Math.Min(axMin, xMin + anim[i].XDisplacement);
                axMax = Math.Max(axMax, xMax + anim[i].XDisplacement);
                ayMin = Math.Min(ayMin, yMin + anim[i].YDisplacement);
                ayMax = Math.Max(ayMax, yMax + anim[i].YDisplacement);
            }
        }
    }
}
