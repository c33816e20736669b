/*
 * Receives an animation as bitmaps with delays, then Close ends it.
 */
using System.Drawing;

namespace Glycerin.IO.Graphics2D
{
    public interface IAnimationWriter
    {
        void WriteFrame(Bitmap frame, int delay);

        void Close();
    }
}
