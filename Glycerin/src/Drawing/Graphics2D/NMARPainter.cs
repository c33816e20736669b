using System;
using System.Linq;
using Glycerin.Graphics2D;
using NGif;
using System.Drawing;

namespace Glycerin.Drawing.Graphics2D {
    public static class NMARPainter {

        /// <summary>
        /// Builds the index image for one NMCR mapping and shifts its bounds by the frame
        /// displacement so they share the animation's coordinates.
        /// </summary>
        public static byte[] FoMA2Idxs(NANR.ABNK.FrameData frame, FrameSet frames, NMCR nmcr, NANR nanr, NCER ncer, NCGR ncgr,
                            bool ignore0length,
                            out int fxMin, out int fxMax, out int fyMin, out int fyMax) {
            // Frames of type 1 are rejected before any drawing.
            if (frame is NANR.ABNK.FrameData1) {
                throw new Exception("NMAR contains unhandled FrameData of type 1.");
            }
            int ixMin, ixMax, iyMin, iyMax;
            byte[] bimg = NMCRPainter.Mapping2Idxs(nmcr.Mcbk[frame.FrameIdx],
                 frames.Subset(nmcr.Mcbk[frame.FrameIdx]),
                nanr, ncer, ncgr, ignore0length, frame.XDisplacement, frame.YDisplacement, out ixMin, out ixMax, out iyMin, out iyMax);
            fxMin = ixMin + frame.XDisplacement;
            fxMax = ixMax + frame.XDisplacement;
            fyMin = iyMin + frame.YDisplacement;
            fyMax = iyMax + frame.YDisplacement;
            return bimg;
        }


        public static Bitmap FoMA2BMP(NANR.ABNK.Animation animation, int frameIdx,
                                             FrameSet innerFrames, NMCR nmcr, NANR nanr, NCER ncer, NCGR ncgr,
                                             NCLR nclr, bool draw0, bool drawOrigin, bool ignore0length) {

            int xMin, xMax, yMin, yMax;

            // Bounds are taken over every frame of the animation, so all frames rendered from it
            // get the same bitmap size and origin.
            GetAnimationBounds(animation, nmcr, nanr, ncer, ignore0length,
                out xMin, out xMax, out yMin, out yMax);

            /* Per default, the image will have a bound of 4 
             * (counting all borders + areas that are to be shown; the latter are the outer
             * borders) around its displayable contents.
             */
            int width = 8 + xMax - xMin;
            // Adds 4 pixels of margin on each side; e.g. bounds -20..30 give width 8 + 50 = 58.
            int height = 8 + yMax - yMin;

            Bitmap bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            int fxMin, fxMax, fyMin, fyMax;
            byte[] bimg = FoMA2Idxs(animation[frameIdx], innerFrames, nmcr, nanr, ncer, ncgr,
                ignore0length,  out fxMin, out fxMax, out fyMin, out fyMax);
            // Shifting by 4 - xMin places the animation's minimum x at the 4-pixel margin.
            NANRPainter.PaintFrame(bmp, 4 - xMin, 4 - yMin, bimg,
                                   fxMin, fxMax, fyMin, fyMax, nclr);

            if (draw0)
                NANRPainter.PaintBG(bmp, nclr.Pltt[0], 4, 4, xMax - xMin, yMax - yMin);
            if (drawOrigin)
                NANRPainter.PaintOriginIndicator(bmp, 0, 0, xMin, yMin, xMax - xMin, yMax - yMin);

            return bmp;
        }

        /// <summary>
        /// Retrieves the total bounds a sequence of NMCRs will occupy.
        /// I.e. this function returns the maximum/minimum values of all NMCR::GetMappingBounds methods
        /// of all NMCRs whose indices are stored in the FrameDatas passed to this function.
        /// 
        /// This function's purpose is complementing FrameDataSC and FrameDataMC. Animations built from those FrameData types
        /// will reposition the parts as humane as possible, whereas NMCR sequences only offset the parts.
        /// This offset is much too much (for small parts), as this function's usage shows.
        /// </summary>
        public static void GetAnimationBounds(NANR.ABNK.Animation anim, NMCR nmcr, NANR nanr, NCER ncer,
            bool ignore0length, out int xMin, out int xMax, out int yMin, out int yMax) {
            // Starting at zero keeps the origin inside the bounds even when every frame lies to
            // one side of it.
            xMin = 0;
            xMax = 0;
            yMin = 0;
            yMax = 0;
            int mxMin, mxMax, myMin, myMax;
            for (int frameIdx = 0; frameIdx < anim.FrameCount; frameIdx++) {
                NMCRPainter.GetMappingBounds(nmcr.Mcbk[anim[frameIdx].FrameIdx], nanr, ncer, ignore0length,
                    out mxMin, out mxMax, out myMin, out myMax);
                xMin = Math.Min(xMin, mxMin + anim[frameIdx].XDisplacement);
                xMax = Math.Max(xMax, mxMax + anim[frameIdx].XDisplacement);
                yMin = Math.Min(yMin, myMin + anim[frameIdx].YDisplacement);
                yMax = Math.Max(yMax, myMax + anim[frameIdx].YDisplacement);
            }
        }


    }
}
