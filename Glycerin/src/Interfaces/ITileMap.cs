/*
 * Gives a tile map's size and decodes one entry into tile, palette and flips.
 */
namespace Glycerin.Interfaces {
    public interface ITileMap {
        int Width {
            get;
        }
        int Height {
            get;
        }

        void GetData(int index, out int tileIdx, out int palNr, out bool flipX, out bool flipY);
    }
}
