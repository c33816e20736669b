using Glycerin.Graphics2D;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace Glycerin.Drawing.Graphics2D {
    public static class NMCRPainter {
        /// <summary>
        /// Converts a mapping at its current frame to a Bitmap.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="frames">The frames.</param>
        /// <param name="nanr">The nanr.</param>
        /// <param name="ncer">The ncer.</param>
        /// <param name="ncgr">The ncgr.</param>
        /// <param name="nclr">The nclr.</param>
        /// <param name="drawOrigin">if set to <c>true</c> [draw origin].</param>
        /// <returns></returns>
        public static Bitmap Mapping2BMP(NMCR.MCBK.Mapping map, FrameSet frames, NANR nanr, NCER ncer, NCGR ncgr, NCLR nclr, bool drawOrigin, bool draw0, bool ignore0length) {
            // A mapping with no parts gets a 1x1 placeholder instead of a padded empty image.
            if (map.PartCount == 0) // current frame draws nothing, return dummy
                return new Bitmap(1, 1, PixelFormat.Format32bppArgb);

            int xMin, xMax, yMin, yMax;
            byte[] frame = NMCRPainter.Mapping2Idxs(map, frames, nanr,
                ncer, ncgr, ignore0length, 0, 0, out xMin, out xMax, out yMin, out yMax);

            // Adds a 4-pixel margin on every side. For bounds -16..24 the width is 40 + 8 = 48,
            // and the mapping origin lands at x = 4 - (-16) = 20.
            Bitmap bmp = new Bitmap(xMax - xMin + 8, yMax - yMin + 8, PixelFormat.Format32bppArgb);
            NANRPainter.PaintFrame(bmp, 4 - xMin, 4 - yMin, frame, xMin, xMax, yMin, yMax, nclr);

            // Uses palette entry 0 and covers only the area inside the margin.
            if (draw0)
                NANRPainter.PaintBG(bmp, nclr.Pltt[0], 4, 4, xMax - xMin, yMax - yMin);

            if (drawOrigin)
                NANRPainter.PaintOriginIndicator(bmp, 0, 0, xMin, yMin, xMax - xMin, yMax - yMin);

            return bmp;
        }

        /// <summary>
        /// Converts a mapping at its current frame to an image of indexes.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="frames">The frames.</param>
        /// <param name="nanr">The nanr.</param>
        /// <param name="ncer">The ncer.</param>
        /// <param name="ncgr">The ncgr.</param>
        /// <param name="ignore0length">if set to <c>true</c> [ignore0length].</param>
        /// <param name="xDisp">The x disp.</param>
        /// <param name="yDisp">The y disp.</param>
        /// <param name="mxMin">The mx min.</param>
        /// <param name="mxMax">The mx max.</param>
        /// <param name="myMin">My min.</param>
        /// <param name="myMax">My max.</param>
        /// <returns></returns>
        public static unsafe byte[] Mapping2Idxs(NMCR.MCBK.Mapping map, FrameSet frames, NANR nanr, NCER ncer, NCGR ncgr,
            bool ignore0length,
            int xDisp, int yDisp,
            out int mxMin, out int mxMax, out int myMin, out int myMax) {
            NMCRPainter.GetMappingBounds(map, nanr, ncer, ignore0length, out mxMin, out mxMax, out myMin, out myMax);

            // The bounds always contain the origin, so neither size is negative.
            int mWidth = mxMax - mxMin;
            int mHeight = myMax - myMin;
            byte[] mcBmp = new byte[mWidth * mHeight];

            // This is the centre of the bounds. For mxMin = -16 and mxMax = 24 it is -16 + 40/2 =
            // 4.
            int originX = mxMin + (mWidth / 2);
            int originY = myMin + (mHeight / 2);

            for (int i = 0; i < map.PartCount; ++i) {
                int xMin, xMax, yMin, yMax;
                // The frame is looked up per part position i, but the animation is looked up by
                // AnimationIndex. So frames needs at least PartCount entries in part order.
                byte[] frame = NANRPainter.Frame2Idxs(nanr.Abnk[map[i].AnimationIndex][frames[i]],
                    ncer, ncgr, originX - map[i].X - xDisp, originY - map[i].Y - yDisp, out xMin, out xMax, out yMin, out yMax);

                if (frame.Length == 0) // frame is empty
                    continue;

                int destX = xMin - mxMin + map[i].X;
                int destY = yMin - myMin + map[i].Y;
                // Checked here because the pointer copy below does no bounds checking. A part
                // extending past the mapping would otherwise write outside mcBmp.
                if (destX < 0 || destY < 0 || destX + (xMax - xMin) > mWidth || destY + (yMax - yMin) > mHeight
                    || frame.Length < (xMax - xMin) * (yMax - yMin))
                    throw new IndexOutOfRangeException(string.Format("Part {0:d} lies outside the mapping bounds", i));

                // This equals destY * mWidth + destX.
                int mbIdx = (yMin - myMin + map[i].Y) * mWidth +
                    (xMin - mxMin + map[i].X);

                fixed (byte* ptrmc = &mcBmp[mbIdx], ptrolf = &frame[0]) {
                    byte* ptrmcC = ptrmc, ptrolfC = ptrolf;
                    for (int y = yMin; y < yMax; ++y) {
                        for (int x = xMin; x < xMax; ++x)
                            NMCRPainter.CopyIndex(ptrmcC++, ptrolfC++);
                        // Skips the rest of the mapping row to reach this part's column in the
                        // next row. For mapping width 40 and part width 16, that is 24 bytes.
                        ptrmcC += mxMax - mxMin - (xMax - xMin);
                    }
                }
            }

            return mcBmp;
        }

        /// <summary>
        /// Copies the specified index from a OBJ frame to the MC.
        /// </summary>
        /// <param name="dest">The dest.</param>
        /// <param name="src">The src.</param>
        private static unsafe void CopyIndex(byte* dest, byte* src) {
            // Index 0 counts as empty, so a pixel is set only once. Parts earlier in the mapping
            // stay on top of later ones.
            if (*dest == 0)
                *dest = *src;
        }

        /// <summary>
        /// Gets the mapping bounds.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="nanr">The nanr.</param>
        /// <param name="ncer">The ncer.</param>
        /// <param name="ignore0length">if set to <c>true</c> [ignore0length].</param>
        /// <param name="xMin">The x min.</param>
        /// <param name="xMax">The x max.</param>
        /// <param name="yMin">The y min.</param>
        /// <param name="yMax">The y max.</param>
        internal static void GetMappingBounds(NMCR.MCBK.Mapping map, NANR nanr, NCER ncer, bool ignore0length, out int xMin, out int xMax, out int yMin, out int yMax) {
            // Starting at 0 keeps the origin inside the box even when every part lies to one side
            // of it.
            xMin = 0;
            xMax = 0;
            yMin = 0;
            yMax = 0;

            int _xMin, _xMax, _yMin, _yMax;
            for (int i = 0; i < map.PartCount; ++i) {
                // The box comes from each part's animation rather than from a FrameSet. It
                // therefore does not depend on which frames are current.
                NANRPainter.GetAnimationBounds(nanr.Abnk[map[i].AnimationIndex], ncer, ignore0length,
                   out _xMin, out _xMax, out _yMin, out _yMax);
                xMin = Math.Min(xMin, _xMin + map[i].X);
                xMax = Math.Max(xMax, _xMax + map[i].X);
                yMin = Math.Min(yMin, _yMin + map[i].Y);
                yMax = Math.Max(yMax, _yMax + map[i].Y);
            }
        }
    }
}
