/*
 * Shows an NSCR as an image drawn by NSCRPainter, using the NCGR and NCLR taken from the chained
 * sub-viewers. Assigning an NSCR chooses a screen size from its header. Every size change, cache
 * clear or new NSCR re-renders through RefreshImage. The shown image can be copied to the
 * clipboard, or re-rendered and saved as PNG. The screen size is a static setting on NSCRPainter,
 * chosen from a menu or cycled with the S key, and all status text goes to a status bar holding
 * one message.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

using Microsoft.Win32;

using Glycerin;
using Glycerin.Drawing.Graphics2D;
using Glycerin.Graphics2D;
using OilOfVitriol.Utils;

using Graph = System.Drawing.Graphics;

namespace OilOfVitriolWPF.UI.G2D {
	/// <summary>
	/// Interaction logic for NSCRViewer.xaml
	/// </summary>
	public partial class NSCRViewer : UserControl, IG2DWindow, IClipContent {
		private NSCR nscr = null;
		public NSCR NSCR {
			get {
				return nscr;
			}
			// A null NSCR calls RefreshImage, which returns at once. Otherwise the header's
			// ScreenSize maps to a menu item: 0 normal, 1 wide, 2 long, 3 large, and any other
			// value insane, so huge is never picked here. Going through the click handler also
			// renders the image.
			set {
				nscr = value;
				if (nscr == null) RefreshImage();
				else {
					switch (nscr.Scrn.ScreenSize) {
						case 0: ScreenSizeItem_Click(normalSizeItem, null);
							break;
						case 1: ScreenSizeItem_Click(wideSizeItem, null);
							break;
						case 2: ScreenSizeItem_Click(longSizeItem, null);
							break;
						case 3: ScreenSizeItem_Click(largeSizeItem, null);
							break;
						default: ScreenSizeItem_Click(insaneSizeItem, null);
							break;
					}
				}
			}
		}

		/// <summary>
		/// Set by the hosting tab; the NCGR and NCLR properties below read through it.
		/// </summary>
		public NCGRViewer SubViewer { get; set; }

		/// <summary>
		/// Null until a sub-viewer is attached.
		/// </summary>
		private NCGR NCGR {
			get {
				if (SubViewer != null) return SubViewer.NCGR;
				return null;
			}
		}
		private NCLR NCLR {
			get {
				// Reaches two levels down, so it is null while either level is missing.
				if (SubViewer != null && SubViewer.SubViewer != null) return SubViewer.SubViewer.NCLR;
				return null;
			}
		}
		private FileRectangle sourceRectangle;
		public FileRectangle SourceRectangle {
			get {
				return sourceRectangle;
			}
			internal set {
				sourceRectangle = value;
			}
		}

		public NSCRViewer() {
			this.InitializeComponent();
		}

		public void Pause() {
		}
		public void Resume() {
		}

		/// <summary>
		/// Hooked to FileChanged events of this and the lower rectangles, so a change anywhere in
		/// the chain re-renders.
		/// </summary>
		public void ClearCache() {
			RefreshImage();
		}

		/// <summary>
		/// Renders only when an NSCR, NCGR and NCLR are all present. If either sub-file is missing,
		/// a status message is shown and the current image is left as it is.
		/// </summary>
		private void RefreshImage() {
			Bitmap b = null;
			if (nscr == null) return;
			NCGR ncgr = NCGR;
			NCLR nclr = NCLR;
			if (ncgr == null || nclr == null) {
				DisplayError("NCGR and NCLR are required for displaying an NSCR.");
				return;
			}
			try {
				b = NSCRPainter.NSCR2BMP(nscr, ncgr, nclr);
			}
			catch (Exception ex) {
				DisplayError("Error while displaying NSCR; " + ex.Message);
				if (b != null) b.Dispose();
				b = null;
			}
			// The GDI bitmap is converted to a WPF BitmapSource. If rendering threw, the source is
			// set to null.
			if (b != null) bitmap.Source = ImageUtils.BMP2BitmapSource(b);
			else bitmap.Source = null;
			// Both invalidations make the Image control pick up the new source size and redraw.
			bitmap.InvalidateMeasure();
			bitmap.InvalidateVisual();
		}

		/// <summary>
		/// Drops the last extension for the save dialog, so "map.bin.nscr" becomes "map.bin".
		/// Without a source rectangle, no default name is given.
		/// </summary>
		private string GetDefaultName() {
			if (sourceRectangle == null) return "";
			string s = sourceRectangle.FileName;
			if (s.Contains(".")) s = s.Substring(0, s.LastIndexOf("."));
			return s;
		}

		/// <summary>
		/// Copies the already rendered image without re-rendering, so nothing is copied if the last
		/// render failed.
		/// </summary>
		public void CopyToClipboard(object sender, RoutedEventArgs e) {
			if (NSCR == null) {
				DisplayError("Cannot copy no NSCR to the clipboard.");
				return;
			}
			if (NCGR == null || NCLR == null) {
				DisplayError("An NCGR and NCLR are required for an NSCR to be displayed.");
				return;
			}
			if (bitmap.Source != null) {
				Clipboard.SetImage(bitmap.Source);
				DisplayError("Copied Image to Clipboard.");
			}
		}

		
		/// <summary>
		/// Unlike copying, this renders a fresh bitmap after the dialog closes, using the current
		/// screen size and files. A null result or a thrown error is reported in the status bar.
		/// </summary>
		private void exportPNG_Click(object sender, RoutedEventArgs e) {
			if (NSCR == null) {
				DisplayError("Cannot copy no NSCR to the clipboard.");
				return;
			}
			if (NCLR == null || NCGR == null) {
				DisplayError("An NCGR and NCLR are required for an NSCR to be displayed.");
				return;
			}
			if (bitmap.Source == null) {
				DisplayError("No valid image to export.");
				return;
			}
			SaveFileDialog saver = new SaveFileDialog();
			saver.AddExtension = true;
			saver.Filter = "Portable Network Graphics (PNG) (*.png)|*.png";
			saver.OverwritePrompt = true;
			saver.ValidateNames = true;
			saver.FileName = GetDefaultName();
			bool? result = saver.ShowDialog();
			// ShowDialog returns a nullable bool; both null and false mean no file was chosen.
			if (result == null || result == false) return;
			try {
				Bitmap b = NSCRPainter.NSCR2BMP(nscr, NCGR, NCLR);
				if (b == null) {
					DisplayError("No Image to export.");
					return;
				}
				b.Save(saver.FileName, ImageFormat.Png);
				b.Dispose();
				DisplayError("NSCR saved as PNG to " + saver.FileName);
			}
			catch (Exception ex) {
				DisplayError("Error while saving NSCR as PNG: " + ex.Message);
			}
		}

		/// <summary>
		/// Used for all status text, not only errors. Each message replaces the last one and is
		/// prefixed with the 24-hour time.
		/// </summary>
		public void DisplayError(string message) {
			statusBar.Items.Clear();
			statusBar.Items.Add(DateTime.Now.ToString("HH:mm:ss") + ": " + message);
		}

		/// <summary>
		/// Checks only the clicked item, sets the static painter size and re-renders. Because the
		/// size is static, it carries over to later NSCRs. A sender that is not one of the six
		/// items throws.
		/// </summary>
		private void ScreenSizeItem_Click(object sender, RoutedEventArgs e) {
			foreach (MenuItem item in screenSizeMenu.Items) item.IsChecked = false;
			(sender as MenuItem).IsChecked = true;
			if (sender == normalSizeItem) {
				NSCRPainter.ScreenSize = NSCRPainter.ScreenSizes.NORMAL_256x256;
				DisplayError("Set Screen size to Normal (256x256).");
			}
			else if (sender == wideSizeItem) {
				NSCRPainter.ScreenSize = NSCRPainter.ScreenSizes.WIDE_512x256;
				DisplayError("Set Screen size to Wide (512x256).");
			}
			else if (sender == longSizeItem) {
				NSCRPainter.ScreenSize = NSCRPainter.ScreenSizes.LONG_256x512;
				DisplayError("Set Screen size to Long (256x512).");				
			}
			else if (sender == largeSizeItem) {
				NSCRPainter.ScreenSize = NSCRPainter.ScreenSizes.LARGE_512x512;
				DisplayError("Set Screen size to Large (512x512).");
			}
			else if (sender == hugeSizeItem) {
				NSCRPainter.ScreenSize = NSCRPainter.ScreenSizes.HUGE_1024x1024;
				DisplayError("Set Screen size to Huge (1024x1024).");
			}
			else if (sender == insaneSizeItem) {
				NSCRPainter.ScreenSize = NSCRPainter.ScreenSizes.INSANE_4096x4096;
				DisplayError("Set Screen size to Insane (4096x4096).");
			}
			else throw new Exception("Unknown sender for screen size menu click handler.");
			// Re-rendering here is also how a new NSCR first gets drawn by the NSCR setter.
			RefreshImage();
		}

		/// <summary>
		/// S steps forward through normal, wide, long, large, huge and insane, then wraps back to
		/// normal. Shift+S steps backward, so normal goes to insane.
		/// </summary>
		public void HandleKeyUp(object sender, KeyEventArgs e) {
			if (e.Key != Key.S) return;
			// Marked handled before the size check, so S is consumed even when the size matches no
			// case.
			e.Handled = true;
			if (e.KeyboardDevice.IsKeyDown(Key.LeftShift) || e.KeyboardDevice.IsKeyDown(Key.RightShift)) {
				switch (NSCRPainter.ScreenSize) {
					default: return;
					case NSCRPainter.ScreenSizes.NORMAL_256x256:
						ScreenSizeItem_Click(insaneSizeItem, e);
						break;
					case NSCRPainter.ScreenSizes.WIDE_512x256:
						ScreenSizeItem_Click(normalSizeItem, e);
						break;
					case NSCRPainter.ScreenSizes.LONG_256x512:
						ScreenSizeItem_Click(wideSizeItem, e);
						break;
					case NSCRPainter.ScreenSizes.LARGE_512x512:
						ScreenSizeItem_Click(longSizeItem, e);
						break;
					case NSCRPainter.ScreenSizes.HUGE_1024x1024:
						ScreenSizeItem_Click(largeSizeItem, e);
						break;
					case NSCRPainter.ScreenSizes.INSANE_4096x4096:
						ScreenSizeItem_Click(hugeSizeItem, e);
						break;
				}
			}
			else {
				switch (NSCRPainter.ScreenSize) {
					default: return;
					case NSCRPainter.ScreenSizes.NORMAL_256x256:
						ScreenSizeItem_Click(wideSizeItem, e);
						break;
					case NSCRPainter.ScreenSizes.WIDE_512x256:
						ScreenSizeItem_Click(longSizeItem, e);
						break;
					case NSCRPainter.ScreenSizes.LONG_256x512:
						ScreenSizeItem_Click(largeSizeItem, e);
						break;
					case NSCRPainter.ScreenSizes.LARGE_512x512:
						ScreenSizeItem_Click(hugeSizeItem, e);
						break;
					case NSCRPainter.ScreenSizes.HUGE_1024x1024:
						ScreenSizeItem_Click(insaneSizeItem, e);
						break;
					case NSCRPainter.ScreenSizes.INSANE_4096x4096:
						ScreenSizeItem_Click(normalSizeItem, e);
						break;
				}
			}
		}
	}
}
