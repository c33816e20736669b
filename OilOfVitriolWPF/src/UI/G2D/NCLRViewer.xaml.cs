/*
 * Shows the assigned NCLR object as a bitmap drawn by NCLRPainter at an adjustable scale, and
 * re-renders it whenever the NCLR, the Scale or ClearCache triggers RefreshImage. The copy and
 * export handlers follow one pattern: refuse when no NCLR is set, ask for a save path pre-filled
 * with the source file name minus its extension, write through NCLRWriter or the painter, then
 * report the outcome. DisplayError carries every status line, successes included, and each new
 * line replaces the previous one.
 */
using System;
using System.IO;
using OilOfVitriol.Utils;
using Glycerin.Drawing.Graphics2D;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using Glycerin.IO.Graphics2D;
using Microsoft.Win32;

namespace OilOfVitriolWPF.UI.G2D {
  /// <summary>
  /// Interaction logic for NCLRViewer.xaml
  /// </summary>
  public partial class NCLRViewer : UserControl, IG2DWindow, IClipContent {
    /// <summary>
    /// Stays null until assigned; every copy and export handler checks for null first, but
    /// RefreshImage passes it straight to the painter.
    /// </summary>
    private Glycerin.Graphics2D.NCLR nclr = null;
    private FileRectangle sourceRectangle;

    /// <summary>
    /// Magnification passed to NCLR2BMP for both the on-screen image and the PNG export.
    /// </summary>
    private int scale = 8;

    public Glycerin.Graphics2D.NCLR NCLR {
      get { return this.nclr; }
      // Re-renders on every assignment, including null or the same object.
      set {
        this.nclr = value;
        RefreshImage();
      }
    }

    public int Scale {
      get { return this.scale; }
      set {
        // Returning early leaves the menu checks untouched, so re-clicking the current scale keeps
        // its item checked. Values below 1 are clamped, e.g. 0 becomes Math.Max(1, 0) = 1.
        if (value == this.scale) return;
        this.scale = Math.Max (1, value);
        // All items are unchecked here so that, after the click handler checks the clicked one,
        // exactly one scale item is checked.
        foreach (MenuItem item in this.scaleMenu.Items) {
          item.IsChecked = false;
        }
        // We don't need to check the item we clicked as we do that in the click event.
        RefreshImage();
      }
    }
    public FileRectangle SourceRectangle {
      get { return this.sourceRectangle; }
      // Only code in this assembly can set the source; GetDefaultName reads it to seed save
      // dialogs.
      internal set { this.sourceRectangle = value; }
    }

    public NCLRViewer() {
      InitializeComponent();
    }

    private void RefreshImage() {
      try {
        // The painter may return null, in which case the image is cleared instead of converted.
        System.Drawing.Bitmap bitmap = NCLRPainter.NCLR2BMP(this.nclr, this.scale);
        if (bitmap != null) {
          this.bitmap.Source = ImageUtils.BMP2BitmapSource(bitmap);
        } else {
          this.bitmap.Source = null;
        }
        // Invalidating measure lets the layout resize to the new scaled image dimensions.
        this.bitmap.InvalidateMeasure();
        this.bitmap.InvalidateVisual();
      } catch (Exception ex) {
        // Render failures go to the status bar rather than escaping the NCLR or Scale setters.
        this.DisplayError("Error while displaying NCLR; " + ex.Message);
      }
    }

    private void ScaleMenuItem_Clicked (object sender, RoutedEventArgs e) {
      // The header text must be a plain integer such as "4", because Int32.Parse throws on
      // anything else.
      this.Scale = Int32.Parse ((sender as MenuItem).Header.ToString());
      (sender as MenuItem).IsChecked = true;
    }

    #region IG2DWindow Members
    public void Pause() { }
    public void Resume() { }
    /// <summary>
    /// Nothing is cached here, so clearing means rendering again.
    /// </summary>
    public void ClearCache() {
      this.RefreshImage();
    }
    #endregion

    #region Buttons
    /// <summary>
    /// Cuts at the last dot only, e.g. "a.b.nclr" becomes "a.b"; with no source rectangle the
    /// dialog starts with an empty name.
    /// </summary>
    private string GetDefaultName() {
      if (this.sourceRectangle == null) {
        return "";
      }
      string fileName = this.sourceRectangle.FileName;
      if (fileName.Contains (".")) {
        fileName = fileName.Substring (0, fileName.LastIndexOf ("."));
      }
      return fileName;
    }

    public void CopyToClipboard(object sender, RoutedEventArgs e) {
      if (this.NCLR == null) {
        this.DisplayError (
          "Cannot copy no NCLR to the clipboard."
        );
        return;
      }
      // Using clipboard.setimage instead of clipboard.setdata because of color transparency
      System.Windows.Clipboard.SetImage(this.bitmap.Source);
      this.DisplayError("Copied NCLR image to clipboard.");
    }

    private void exportPNG_Click(object sender, RoutedEventArgs e) {
      if (this.NCLR == null) {
        this.DisplayError (
          "Cannot export no NCLR."
        );
        return;
      }

      SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
      dialog.AddExtension = true;
      dialog.Filter = "Portable Network Graphics (PNG) (*.png)|*.png";
      dialog.OverwritePrompt = true;
      dialog.ValidateNames = true;
      dialog.FileName = GetDefaultName();
      bool? result = dialog.ShowDialog();
      if (result.HasValue && result.Value) {
        try {
          using System.Drawing.Bitmap bitmap = NCLRPainter.NCLR2BMP(this.NCLR, this.scale);
          bitmap.Save(dialog.FileName, ImageFormat.Png);
          bitmap.Dispose();
          this.DisplayError("NCLR saved as PNG to " + dialog.FileName);
        } catch (Exception ex) {
          this.DisplayError("Error while exporting NCLR; " + ex.Message);
        }
      }
    }

    private void exportRaw_Click(object sender, RoutedEventArgs e) {
      if (this.NCLR == null) {
        this.DisplayError (
          "Cannot export no NCLR."
        );
        return;
      }

      SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
      dialog.AddExtension = true;
      // The order of these six entries fixes the 1-based FilterIndex values handled by the switch
      // below, so reordering the filter means reordering the cases.
      dialog.Filter = "Adobe Color Table (*.act)|*.act|Raw data file (32bpc argb) (*.dat)|*.dat|Raw data file (32bpc bgra) (*.dat)|*.dat|Raw data file (24bpc rgb) (*.dat)|*.dat|Raw data file (24bpc bgr) (*.dat)|*.dat|Raw data file (16bpc bgr555) (*.dat)|*.dat";
      dialog.OverwritePrompt = true;
      dialog.ValidateNames = true;
      dialog.FileName = GetDefaultName();
      bool? result = dialog.ShowDialog();
      if (result.HasValue && result.Value) {
        try {
          // File.Create truncates an existing file, so overwriting relies on the dialog's
          // OverwritePrompt confirmation.
          FileStream fstream = File.Create (dialog.FileName);
          switch (dialog.FilterIndex) {
            case 1:
              // ACT
              NCLRWriter.WriteACT(fstream, this.nclr);
              break;
            case 2:
              // ARGB32
              NCLRWriter.WriteRaw(fstream, this.nclr, NCLRWriter.ColorFormat.Format_32bpc_argb);
              break;
            case 3:
              // BGRA32
              NCLRWriter.WriteRaw(fstream, this.nclr, NCLRWriter.ColorFormat.Format_32bpc_bgra);
              break;
            case 4:
              // RGB24
              NCLRWriter.WriteRaw(fstream, this.nclr, NCLRWriter.ColorFormat.Format_24bpc_rgb);
              break;
            case 5:
              // BGR24
              NCLRWriter.WriteRaw(fstream, this.nclr, NCLRWriter.ColorFormat.Format_24bpc_bgr);
              break;
            case 6:
              // BGR555
              NCLRWriter.WriteRaw(fstream, this.nclr, NCLRWriter.ColorFormat.Format_16bpc_bgr555);
              break;
          }
          fstream.Close();
          this.DisplayError("NCLR saved as raw color data to " + dialog.FileName);
        } catch (Exception ex) {
          this.DisplayError("Error while exporting NCLR; " + ex.Message);
        }
      }
    }

    private void exportNCLR_Click(object sender, RoutedEventArgs e) {
      if (this.NCLR == null) {
        this.DisplayError (
          "Cannot export no NCLR."
        );
        return;
      }

      SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
      dialog.AddExtension = true;
      dialog.Filter = "Nitro CoLor Resource (*.nclr)|*.nclr";
      dialog.OverwritePrompt = true;
      dialog.ValidateNames = true;
      dialog.FileName = GetDefaultName();
      bool? result = dialog.ShowDialog();
      if (result.HasValue && result.Value) {
        try {
          FileStream fstream = File.Create (dialog.FileName);
          NCLRWriter.WriteNCLR(fstream, this.NCLR);
          fstream.Close();
          this.DisplayError("Exported NCLR to " + dialog.FileName);
        } catch (Exception ex) {
          this.DisplayError("Error while exporting NCLR; " + ex.Message);
        }
      }
    }
    #endregion

    /// <summary>
    /// Shows one timestamped line in 24-hour HH:mm:ss form; it serves both success and error
    /// messages.
    /// </summary>
    public void DisplayError(string message) {
      this.statusBar.Items.Clear();
      this.statusBar.Items.Add(DateTime.Now.ToString("HH:mm:ss") + ": " + message);
    }
  }
}
