/*
 * Contract for viewers: pause and resume playback, clear cached state, and copy content to the
 * clipboard.
 */
using System.Windows;

namespace OilOfVitriolWPF.UI.G2D
{
    interface IG2DWindow : IClipContent
    {
        void Pause();
        void Resume();
        void ClearCache();
    }
}

namespace OilOfVitriolWPF.UI
{
    interface IClipContent
    {
        void CopyToClipboard(object sender, RoutedEventArgs e);
    }
}
