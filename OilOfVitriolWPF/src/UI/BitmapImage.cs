using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OilOfVitriolWPF.UI
{
    /// <summary>
    /// Shows a bitmap at its own pixel size. After a change of Source, callers invalidate measure
    /// and visual.
    /// </summary>
    public class BitmapImage : FrameworkElement
    {
        public BitmapSource Source { get; set; }

        protected override Size MeasureOverride(Size availableSize)
        {
            if (Source == null)
                return new Size(0, 0);
            return new Size(Source.PixelWidth, Source.PixelHeight);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (Source != null)
                drawingContext.DrawImage(Source, new Rect(0, 0, Source.PixelWidth, Source.PixelHeight));
        }
    }
}
