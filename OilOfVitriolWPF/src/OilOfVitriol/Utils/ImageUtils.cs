/*
 * Converts GDI+ bitmaps into WPF image sources and searches a set of bitmaps for an exact pixel
 * match. The conversion takes ownership of its input: it releases both the GDI handle it creates
 * and the bitmap itself. The search reads every image as 32-bit ARGB, whatever its stored format.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace OilOfVitriol.Utils
{
    public static class ImageUtils
    {
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        public static extern bool DeleteObject(IntPtr hObject);

        public static BitmapSource BMP2BitmapSource(System.Drawing.Bitmap bitmap)
        {
            // GetHbitmap allocates a GDI object that the garbage collector does not track, so it
            // is freed with DeleteObject in finally even if conversion throws. The input bitmap is
            // disposed too, so callers must not use it after passing it in.
            IntPtr hBitmap = bitmap.GetHbitmap();

            try
            {
                // Use the CreateBitmapSourceFromHBitmap method to create the bitmap source.
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                            hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty,
                            System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(hBitmap);
                bitmap.Dispose();
            }
        }

        /// <summary>
        /// Returns true when some bitmap in images has the same size and identical 32-bit ARGB
        /// pixels as image. An empty sequence gives false. Candidates of another size are skipped
        /// without being locked.
        /// </summary>
        public static unsafe bool Contains(IEnumerable<Bitmap> images, Bitmap image)
        {
            BitmapData imageData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int* targetData = (int*)imageData.Scan0.ToPointer();
            try
            {
                foreach (Bitmap possible in images)
                {
                    if (possible.Width == image.Width && possible.Height == image.Height)
                    {
                        BitmapData possibleData = possible.LockBits(new Rectangle(0, 0, possible.Width, possible.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                        try
                        {
                            int* possi = (int*)possibleData.Scan0.ToPointer();
                            // The target pointer restarts at the first pixel for every candidate.
                            // Rows are walked as one continuous run because a 32bpp row is exactly
                            // Width*4 bytes, so there is no padding to skip.
                            int* target = targetData;
                            bool sameImage = true;
                            for (int r = 0; r < possible.Height && sameImage; r++)
                                for (int c = 0; c < possible.Width && sameImage; c++)
                                    sameImage = (*(possi++) == *(target++));
                            if (sameImage)
                                return true;
                        }
                        finally
                        {
                            possible.UnlockBits(possibleData);
                        }
                    }
                }
                return false;
            }
            finally
            {
                image.UnlockBits(imageData);
            }
        }
    }
}
