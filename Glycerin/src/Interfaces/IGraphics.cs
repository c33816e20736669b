/*
 * Gives a tiled image's size and format, and copies its pixel data out as one tile, a linear run
 * or a rectangular sub-image.
 */
using Glycerin.Graphics2D;

namespace Glycerin.Interfaces {
    public interface IGraphics {
        int Width {
            get;
        }
        int Height {
            get;
        }
        uint Format {
            get;
        }

        byte[] GetTile(int index);
        void GetTile(byte[] outdata, int offset, int tileidx, int scanWidth);
        void GetData(byte[] outdata, int outOffset, int inOffset, int length);
        void GetSubImage(byte[] outdata, int outoffset, int inOffset, int width, int height);
    }
}
