/*
 * Looks up colours by palette and index or by flat index, with counts.
 */
using Glycerin.Graphics2D;

namespace Glycerin.Interfaces {
    public interface IPalette {
        int this[int palnr, int index] { get; }
        int this[int index]{ get; }
        int PaletteCount { get; }
        int GetColorCount(int index);
        int TotalColorCount { get; }
    }
}
