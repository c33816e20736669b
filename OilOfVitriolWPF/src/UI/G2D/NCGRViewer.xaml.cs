/*
 * Shows an NCGR graphic using the palette held by its NCLRViewer sub viewer, rendered by
 * NCGRPainter.NCGR2BMP with the chosen draw mode and the state of the draw0 menu item. The image
 * is rebuilt whenever the NCGR, the sub viewer, the draw mode or the draw0 option changes, and
 * when ClearCache is called. It can be copied to the clipboard, or exported as PNG or NCGR via a
 * save dialog. Messages, including successes, go to a single-entry status bar stamped with the
 * time.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Drawing;
using System.Drawing.Imaging;
using OilOfVitriol.Utils;
using Microsoft.Win32;
using System.IO;

using Glycerin.Drawing.Graphics2D;

using Glycerin.Graphics2D;
using Glycerin.IO.Graphics2D;

namespace OilOfVitriolWPF.UI.G2D
{
    /// <summary>
    /// Interaction logic for NCGRViewer.xaml
    /// </summary>
    public partial class NCGRViewer : UserControl, IG2DWindow, IClipContent
    {
        /// <summary>
        /// Supplies the palette. While it is null, RefreshImage shows no image.
        /// </summary>
        private NCLRViewer subViewer = null;
        

        private Glycerin.Graphics2D.NCGR ncgr = null;

        /// <summary>
        /// Setting it redraws at once, even before an NCGR is loaded.
        /// </summary>
        public NCLRViewer SubViewer
        {
            get { return subViewer; }
            set
            {
                subViewer = value;
                RefreshImage();
            }
        }

        /// <summary>
        /// Setting it goes through NCGRChangedHandler, which may switch the draw mode before
        /// drawing.
        /// </summary>
        public NCGR NCGR
        {
            get { return ncgr; }
            set
            {
                ncgr = value;
                NCGRChangedHandler();
            }
        }

        private NCGRPainter.NCGRDrawMode drawMode = Glycerin.Drawing.Graphics2D.NCGRPainter.NCGRDrawMode.LINEAR;

        /// <summary>
        /// Assigning the current mode returns early and does not redraw. Otherwise it unchecks
        /// every mode menu item; DrawModeMenuItem_Click re-checks the chosen one afterwards, so
        /// setting this property directly leaves all items unchecked.
        /// </summary>
        public NCGRPainter.NCGRDrawMode DrawMode
        {
            get { return drawMode; }
            set
            {
                if (drawMode == value)
                {
                    return;
                }
                foreach (MenuItem item in this.drawModeMenu.Items)
                {
                    item.IsChecked = false;
                }
                drawMode = value;
                RefreshImage();
            }
        }
        

        private FileRectangle sourceRectangle = null;

        public FileRectangle SourceRectangle
        {
            get { return sourceRectangle; }
            internal set { sourceRectangle = value; }
        }
        

        public NCGRViewer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Expects a non-null ncgr, since it reads ncgr.Char straight away.
        /// </summary>
        private void NCGRChangedHandler()
        {
            // When bit 0 of Char.Unknown3 is clear, the tiled mode is selected through the menu
            // handler so the check mark follows. That path redraws only if the mode actually
            // changes, so with the tiled mode already set it falls back to the redraw below.
            if ((this.ncgr.Char.Unknown3 & 1) == 0 && drawMode != NCGRPainter.NCGRDrawMode.TILED)
            {
                // The second entry of drawModeMenu is passed in. The click handler picks the mode
                // from that entry's header, so it reaches TILED only if the header reads Tiled.
                DrawModeMenuItem_Click(this.drawModeMenu.Items[1], new RoutedEventArgs());
            }
            else
            {
                RefreshImage();
            }
        }

        /// <summary>
        /// Without a sub viewer, or when painting throws, the image is cleared; in the throwing
        /// case the message is also shown. A sub viewer whose NCLR is null is still passed to the
        /// painter, and any failure there lands in the catch.
        /// </summary>
        private void RefreshImage()
        {
            Bitmap image = null;
            if (subViewer != null)
            {
                try
                {
                    bool draw0 = draw0Item.IsChecked;
                    image = NCGRPainter.NCGR2BMP(ncgr, subViewer.NCLR, drawMode, draw0);
                }
                catch (Exception e)
                {
                    DisplayError("Error while displaying NCGR; " + e.Message);
                    if (image != null)
                    {
                        image.Dispose();
                    }
                    image = null;
                }
            }
            if (image != null)
            {
                this.bitmap.Source = ImageUtils.BMP2BitmapSource(image);
            }
            else
            {
                this.bitmap.Source = null;
            }
            // The new bitmap may have different dimensions, so layout is redone as well as the
            // repaint.
            this.bitmap.InvalidateMeasure();
            this.bitmap.InvalidateVisual();
        }

        /// <summary>
        /// The header is lowercased, so "Tiled" and "TILED" both match. An unknown header leaves
        /// the mode unchanged but still checks the item. The check is set last, after the DrawMode
        /// setter has cleared all items.
        /// </summary>
        private void DrawModeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            switch ((sender as MenuItem).Header.ToString().ToLower())
            {
                case "linear":
                    DrawMode = NCGRPainter.NCGRDrawMode.LINEAR;
                    break;
                case "tiled":
                    DrawMode = NCGRPainter.NCGRDrawMode.TILED;
                    break;
                case "blocked":
                    DrawMode = NCGRPainter.NCGRDrawMode.BLOCKED;
                    break;
            }
            (sender as MenuItem).IsChecked = true;
        }

        /// <summary>
        /// RefreshImage reads draw0Item.IsChecked itself, so a redraw is all that is needed.
        /// </summary>
        private void Draw0Item_Click(object sender, RoutedEventArgs e)
        {
            RefreshImage();
        }

        #region IG2DWindow Members

        /// <summary>
        /// Empty because this viewer draws one still image and has nothing to stop or restart.
        /// </summary>
        public void Pause()
        {
        }

        public void Resume()
        {
        }

        /// <summary>
        /// Nothing is cached here; the image is rebuilt from the current NCGR and the sub viewer's
        /// NCLR.
        /// </summary>
        public void ClearCache()
        {
            RefreshImage();
        }

        /// <summary>
        /// Strips the last extension from the source file name, e.g. "a.b.ncgr" becomes "a.b". A
        /// name without a dot is returned as is, and no source rectangle gives "".
        /// </summary>
        private string GetDefaultName()
        {
            if (sourceRectangle == null)
            {
                return "";
            }
            String fileName = sourceRectangle.FileName;
            if (fileName.Contains("."))
            {
                fileName = fileName.Substring(0, fileName.LastIndexOf("."));
            }
            return fileName; 
        }

        /// <summary>
        /// Copies the bitmap as displayed. If nothing is displayed, it returns silently.
        /// </summary>
        public void CopyToClipboard(object sender, RoutedEventArgs e)
        {
            if (NCGR == null)
            {
                DisplayError("Cannot copy no NCGR to the clipboard.");
                return;
            }
            if (subViewer == null || subViewer.NCLR == null)
            {
                DisplayError("An NCLR is required for an NCGR to be displayed.");
                return;
            }
            if (this.bitmap.Source != null)
            {
                Clipboard.SetImage(this.bitmap.Source);
                DisplayError("Copied Image to Clipboard.");
            }
        }

        #endregion

        #region IExportable Members

        /// <summary>
        /// Renders a fresh bitmap with the current mode and draw0 setting instead of reusing the
        /// displayed BitmapSource. A null or false dialog result means the user cancelled.
        /// </summary>
        private void exportPNG_Click(object sender, RoutedEventArgs e)
        {
            if (NCGR == null)
            {
                DisplayError("Cannot copy no NCGR to the clipboard.");
                return;
            }
            if (subViewer == null || subViewer.NCLR == null)
            {
                DisplayError("An NCLR is required for an NCGR to be displayed.");
                return;
            }
            if (this.bitmap.Source == null)
            {
                DisplayError("No valid image to export.");
                return;
            }
            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.AddExtension = true;
            saveDialog.Filter = "Portable Network Graphics (PNG) (*.png)|*.png";
            saveDialog.OverwritePrompt = true;
            saveDialog.ValidateNames = true;
            saveDialog.FileName = GetDefaultName();
            bool? dialogResult = saveDialog.ShowDialog();
            if (dialogResult != null && dialogResult.Value)
            {
                try
                {
                    using Bitmap image = NCGRPainter.NCGR2BMP(
                        this.NCGR,
                        this.SubViewer.NCLR,
                        this.DrawMode,
                        this.draw0Item.IsChecked);
                    // A null painter result is reported rather than saved.
                    if (image == null)
                    {
                        DisplayError("No Image to export.");
                        return;
                    }
                    image.Save(saveDialog.FileName, ImageFormat.Png);
                    image.Dispose();
                    DisplayError("NCGR saved as PNG to " + saveDialog.FileName);
                }
                catch (Exception ex)
                {
                    DisplayError("Error while saving NCGR as PNG: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes the loaded NCGR object through NCGRWriter, not a copy of the source file. An NCLR
        /// is still required even though the writer does not use it.
        /// </summary>
        private void exportNCGR_Click(object sender, RoutedEventArgs e)
        {
            if (NCGR == null)
            {
                DisplayError("Cannot copy no NCGR to the clipboard.");
                return;
            }
            if (subViewer == null || subViewer.NCLR == null)
            {
                DisplayError("An NCLR is required for an NCGR to be displayed.");
                return;
            }
            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.AddExtension = true;
            saveDialog.Filter = "Nitro Character Graphics Resource (NCGR) (*.ncgr)|*.ncgr";
            saveDialog.OverwritePrompt = true;
            saveDialog.ValidateNames = true;
            saveDialog.FileName = GetDefaultName();
            bool? dialogResult = saveDialog.ShowDialog();
            if (dialogResult != null && dialogResult.Value)
            {
                try
                {
                    using Stream outStream = System.IO.File.Create(saveDialog.FileName);
                    NCGRWriter.WriteNCGR(outStream, ncgr);
                    outStream.Close();
                    DisplayError("NCGR saved to " + saveDialog.FileName);
                }
                catch (Exception ex)
                {
                    DisplayError("Error while saving NCGR: " + ex.Message);
                }
            }
        }

        #endregion

        #region IDisplayErrors Members

        /// <summary>
        /// Keeps only the latest message, with a 24-hour time prefix, e.g. "14:03:07: Copied Image
        /// to Clipboard."
        /// </summary>
        public void DisplayError(string message)
        {
            statusBar.Items.Clear();
            statusBar.Items.Add(DateTime.Now.ToString("HH:mm:ss") + ": " + message);
        }

        #endregion
    }
}
