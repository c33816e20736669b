/*
 * Shows the cells of an NCER, built from tiles in an NCGR and colours from an NCLR. It draws
 * either the selected cell or all cells stacked vertically. The NCGR comes from the NCGRViewer in
 * SubViewer and the NCLR from that viewer's own SubViewer, so both links must be set before
 * anything is drawn. Setting NCER fills the cell list; setting SubViewer or changing options
 * re-renders through RefreshImages. Rendered cells can be copied or saved as PNG, and the distinct
 * OAM pieces of all cells can be copied side by side.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using OilOfVitriol.Utils;
using OilOfVitriolWPF.UI.G2D;
using Glycerin.Graphics2D;
using Glycerin.Drawing.Graphics2D;

namespace OilOfVitriolWPF.UI.G2D
{
    /// <summary>
    /// Interaction logic for NCERViewer.xaml
    /// </summary>
    public partial class NCERViewer : UserControl, IG2DWindow, IClipContent
    {
        private NCER ncer;
        /// <summary>
        /// Setting a new NCER rebuilds the cell list but does not call RefreshImages directly.
        /// Drawing also needs the NCGR and NCLR reached through SubViewer.
        /// </summary>
        public NCER NCER
        {
            get { return ncer; }
            set
            {
                ncer = value;
                NCERChangedHandler();
            }
        }
        private NCGR NCGR
        {
            get { return (SubViewer == null) ? null : SubViewer.NCGR; }
        }
        private NCLR NCLR
        {
            // Null while either SubViewer level is missing.
            get { return (SubViewer == null || SubViewer.SubViewer == null) ? null : SubViewer.SubViewer.NCLR; }
        }
        private NCGRViewer subViewer;
        /// <summary>
        /// Assigning a viewer re-renders at once, reading its NCGR and its own SubViewer's NCLR.
        /// </summary>
        public NCGRViewer SubViewer
        {
            get { return subViewer; }
            set { subViewer = value; RefreshImages(); }
        }
        
        /// <summary>
        /// Supplies the source file name used to build default export names.
        /// </summary>
        private FileRectangle sourceRectangle;
        public FileRectangle SourceRectangle
        {
            get { return sourceRectangle; }
            internal set { sourceRectangle = value; }
        }

		public NCERViewer()
		{
			this.InitializeComponent();
		}

        private void NCERChangedHandler()
        {
            cellsBox.Items.Clear();
            if (ncer == null)
                return;
            // Each cell is listed as its index plus its label, or "??" when the label block is
            // absent or shorter than the cell count. For example, cell 2 with no labels shows "2
            // (??)".
            for (int i = 0; i < ncer.Cebk.CellCount; i++)
            {
                string name = "??";
                if (ncer.Labl != null && ncer.Labl.Count > i)
                    name = ncer.Labl[i];
                cellsBox.Items.Add(i + " (" + name + ")");
            }
            cellsBox.SelectedIndex = 0;
        }

        private void RefreshImages()
        {
            // The panel is cleared first so that every early return leaves no stale images. A
            // missing viewer chain or a missing NCER returns quietly. A loaded NCER without an
            // NCGR or NCLR gets a status message instead.
            stackPanel.Children.Clear();
            if (subViewer == null || subViewer.SubViewer == null)
                return;
            NCGR ncgr = NCGR;
            NCLR nclr = NCLR;
            if (ncer == null)
                return;
            if (ncgr == null || nclr == null)
            {
                DisplayError("NCER, NCGR and NCLR are required to display an NCER.");
                return;
            }
            // Sub-image addressing cannot render when the NCGR's character width is negative, so
            // that case stops with a message.
            if (ncer.Cebk.SubImages && ncgr.Char.Width < 0)
            {
                DisplayError("Invalid NCGR: NCGR should have a width for Sub-Image addressing.");
                return;
            }
            try
            {
                bool drawOrigin = drawOriginItem.IsChecked;
                bool draw0 = draw0Item.IsChecked;
                if (showAllItem.IsChecked)
                {
                    for (int i = 0; i < ncer.Cebk.CellCount; i++)
                    {
                        Bitmap bmp = NCERPainter.Cell2BMP(ncer.Cebk[i], ncer.Cebk.LeftShift, ncer.Cebk.SubImages, ncgr, ncer.Cebk.Partitions[i], nclr, drawOrigin, draw0);
                        System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                        // BMP2BitmapSource disposes bmp, so it is not disposed here.
                        image.Source = ImageUtils.BMP2BitmapSource(bmp);
                        stackPanel.Children.Add(image);
                    }
                }
                else
                {
                    int cell = cellsBox.SelectedIndex;
                    // With no selection SelectedIndex is -1, so the first cell is drawn instead.
                    if (cell < 0)
                        cell = 0;
                    Bitmap bmp = NCERPainter.Cell2BMP(ncer.Cebk[cell], ncer.Cebk.LeftShift, ncer.Cebk.SubImages, ncgr, ncer.Cebk.Partitions[cell], nclr, drawOrigin, draw0);
                    System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                    image.Source = ImageUtils.BMP2BitmapSource(bmp);
                    stackPanel.Children.Add(image);
                }
            }
            catch (Exception e)
            {
                // Any exception thrown while rendering is treated as a mismatched NCGR and shown
                // in the status bar rather than propagated.
                DisplayError("Mismatched NCGR file; " + e.Message);
            }
        }

        private void RefresherHandler(object sender, EventArgs e)
        {
            RefreshImages();
        }

        private void showAllItem_Click(object sender, RoutedEventArgs e)
        {
            // The cell list is disabled while all cells are shown, because the selection has no
            // effect in that mode.
            cellsBox.IsEnabled = !showAllItem.IsChecked;
            RefresherHandler(sender, e);
        }
        #region IG2DWindow Members

        public void Pause()
        {
        }

        public void Resume()
        {
        }

        public void ClearCache()
        {
            // Clearing the cache here re-renders from the current NCER, NCGR and NCLR.
            RefreshImages();
        }
        #endregion


        /// <summary>
        /// Strips the last extension from the source file name. In single-cell mode it appends the
        /// cell index, zero-padded to the number of digits in the list size. For example,
        /// "hero.NCER" with 12 cells and cell 3 selected gives "hero_03". Without a source file the
        /// name is empty.
        /// </summary>
        private string GetDefaultName()
        {
            if (sourceRectangle == null)
                return "";
            string fileName = sourceRectangle.FileName;
            if (fileName.Contains("."))
                fileName = fileName.Substring(0, fileName.LastIndexOf("."));
            if (!showAllItem.IsChecked)
                fileName = fileName + "_" + cellsBox.SelectedIndex.ToString().PadLeft(Math.Max(cellsBox.Items.Count.ToString().Length, 1), '0');
            return fileName;
        }
        /// <summary>
        /// Renders every cell and stacks them top to bottom in one bitmap as wide as the widest
        /// cell and as tall as all cells combined. Narrower cells leave the rest of their rows
        /// untouched. Each cell bitmap is disposed after it is copied.
        /// </summary>
        private unsafe Bitmap ToSingleBitmap()
        {
            Bitmap[] images = new Bitmap[ncer.Cebk.CellCount];
            for (int i = 0; i < images.Length; i++)
            {
                images[i] = NCERPainter.Cell2BMP(ncer.Cebk[i], ncer.Cebk.LeftShift, ncer.Cebk.SubImages, NCGR, ncer.Cebk.Partitions[i], NCLR, drawOriginItem.IsChecked, draw0Item.IsChecked);
            }
            int maxWidth = 0;
            int heightSum = 0;
            for (int i = 0; i < images.Length; i++)
            {
                heightSum += images[i].Height;
                maxWidth = Math.Max(images[i].Width, maxWidth);
            }
            // The output takes the first cell's pixel format, so with zero cells this indexing
            // throws; both callers catch the exception and report it.
            Bitmap final = new Bitmap(maxWidth, heightSum, images[0].PixelFormat);
            int h = 0;
            for (int k = 0; k < images.Length; k++)
            {
                // Locking only the band that starts at row h makes Scan0 point at that band's
                // first row. The copy therefore writes from column 0 at the current height.
                System.Drawing.Imaging.BitmapData fdata = final.LockBits(new Rectangle(0, h, images[k].Width, images[k].Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, final.PixelFormat);
                System.Drawing.Imaging.BitmapData imageData = images[k].LockBits(new Rectangle(0, 0, images[k].Width, images[k].Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                int* image, data;
                image = (int*) imageData.Scan0.ToPointer();
                data = (int*) fdata.Scan0.ToPointer();
                for (int i = 0; i < imageData.Height; i++)
                {
                    for (int j = 0; j < imageData.Width; j++)
                    {
                        *(data++) = *(image++);
                    }
                    // After each row the pointer skips the rest of the output row. Stride/4 is the
                    // row length in 4-byte units, minus the pixels just written; for example, a
                    // 64-wide output and a 16-wide cell skip 48.
                    data += fdata.Stride/4 - imageData.Width;
                }
                h += imageData.Height;
                images[k].UnlockBits(imageData);
                final.UnlockBits(fdata);
                images[k].Dispose();
            }
            return final;
        }
        private Bitmap GetCurrentAsBitmap()
        {
            int cell = cellsBox.SelectedIndex;
            // Renders only the selected cell, using the current origin and colour-0 drawing
            // options.
            return NCERPainter.Cell2BMP(ncer.Cebk[cell], ncer.Cebk.LeftShift, ncer.Cebk.SubImages, NCGR, ncer.Cebk.Partitions[cell], NCLR, drawOriginItem.IsChecked, draw0Item.IsChecked);
        }

        public void CopyToClipboard(object sender, RoutedEventArgs e)
        {
            // Copying, like exporting, needs the NCER plus the NCGR and NCLR reached through
            // SubViewer.
            if (NCER == null)
            {
                DisplayError("No NCER to copy.");
                return;
            }
            if (NCGR == null || NCLR == null)
            {
                DisplayError("NCGR and NCLR are required to display an NCER.");
                return;
            }
            try
            {
                Bitmap bitmap;
                if (showAllItem.IsChecked)
                {
                    bitmap = ToSingleBitmap();
                }
                else
                {
                    bitmap = GetCurrentAsBitmap();
                }
                // BMP2BitmapSource disposes bitmap after converting it, so no separate Dispose is
                // needed.
                Clipboard.SetImage(OilOfVitriol.Utils.ImageUtils.BMP2BitmapSource(bitmap));
                DisplayError("Copied Cell(s) to Clipboard.");
            }
            catch (Exception ex)
            {
                DisplayError("Error while copying to the clipboard: " + ex.Message);
            }
        }
        private void exportPNG_Click(object sender, RoutedEventArgs e)
        {
            if (NCER == null)
            {
                DisplayError("No NCER to export.");
                return;
            }
            if (NCGR == null || NCLR == null)
            {
                DisplayError("NCGR and NCLR are required to display an NCER.");
                return;
            }
            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.AddExtension = true;
            saveDialog.Filter = "Portable Network Graphics (PNG) (*.png)|*.png";
            saveDialog.OverwritePrompt = true;
            saveDialog.ValidateNames = true;
            // A single labelled cell is offered under its label; otherwise the derived default
            // name is used.
            if (!showAllItem.IsChecked && ncer.Labl != null && ncer.Labl.Count > cellsBox.SelectedIndex)
                saveDialog.FileName = ncer.Labl[cellsBox.SelectedIndex];
            else
                saveDialog.FileName = GetDefaultName();
            if (saveDialog.ShowDialog() != true)
                return;
            try
            {
                Bitmap bitmap;
                if (showAllItem.IsChecked)
                {
                    bitmap = ToSingleBitmap();
                }
                else
                {
                    bitmap = GetCurrentAsBitmap();
                }
                bitmap.Save(saveDialog.FileName);
                // This bitmap is saved directly rather than converted, so it is disposed here.
                bitmap.Dispose();
                DisplayError("NCER Cell(s) saved as PNG to " + saveDialog.FileName);
            }
            catch (Exception ex)
            {
                DisplayError("Error while saving NCER cells as PNG: " + ex.Message);
            }
        }

        /// <summary>
        /// Collects the OAM bitmaps of every cell and keeps one copy of each pixel-identical image.
        /// It lays the unique ones left to right, top-aligned with 4-pixel gaps, then copies the
        /// strip to the clipboard.
        /// </summary>
        private unsafe void copyOAMs_Click(object sender, RoutedEventArgs e)
        {
            if (ncer == null || NCGR == null || NCLR == null)
            {
                DisplayError("Need a valid NCLR, NCGR and NCER to export OAMs");
                return;
            }
            List<Bitmap> sub = new List<Bitmap>();
            try
            {
                for (int i = 0; i < ncer.Cebk.CellCount; i++)
                {
                    List<Bitmap> sub2 = NCERPainter.Cell2OAMBMPs(ncer.Cebk[i], ncer.Cebk.LeftShift, ncer.Cebk.SubImages, NCGR, ncer.Cebk.Partitions[i], NCLR, draw0Item.IsChecked);
                    for (int j = 0; j < sub2.Count; j++)
                    {
                        // Duplicates are found by exact size and pixel comparison. A repeated
                        // bitmap is disposed at once, since only the kept list holds images past
                        // this loop.
                        if (!ImageUtils.Contains(sub, sub2[j]))
                        {
                            sub.Add(sub2[j]);
                        }
                        else
                        {
                            sub2[j].Dispose();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                DisplayError(exc.Message);
                return;
            }
            int width = 0, height = 0;
            foreach (Bitmap bit in sub)
            {
                width += bit.Width + 4;
                height = Math.Max(height, bit.Height);
            }
            // Each image adds its width plus a 4-pixel gap, and the trailing gap is removed. For
            // example, OAMs 8 and 16 wide give 12 + 20 - 4 = 28 pixels, with the second one
            // starting at x = 12.
            width -= 4;
            Bitmap target = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            System.Drawing.Imaging.BitmapData datadest = target.LockBits(new Rectangle(0, 0, target.Width, target.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            int* desti = (int*)datadest.Scan0.ToPointer();
            System.Drawing.Imaging.BitmapData datasrc;
            int* srci;
            int x = 0;
            foreach (Bitmap bit in sub)
            {
                datasrc = bit.LockBits(new Rectangle(0, 0, bit.Width, bit.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                srci = (int*)datasrc.Scan0.ToPointer();
                for (int row = 0; row < bit.Height; row++)
                    for (int col = 0; col < bit.Width; col++)
                        *(desti + (x + row * width) + col) = *(srci + row * bit.Width + col);
                bit.UnlockBits(datasrc);
                x += bit.Width + 4;
                // Each source is disposed once it has been drawn, after x has moved past it and
                // its gap.
                bit.Dispose();
            }
            target.UnlockBits(datadest);
            System.Windows.Clipboard.SetImage(OilOfVitriol.Utils.ImageUtils.BMP2BitmapSource(target));
            DisplayError("Copied Unique OAMs to Clipboard.");
        }

        /// <summary>
        /// Replaces the status bar contents with a single time-stamped line, so only the latest
        /// message shows. It is used for success messages as well as errors.
        /// </summary>
        public void DisplayError(string message)
        {
            statusBar.Items.Clear();
            statusBar.Items.Add(DateTime.Now.ToString("HH:mm:ss") + ": " + message);
        }
    }
}
