/*
 * Hosts three chained viewers for NCLR, NCGR and NSCR files, each fed by its own FileRectangle.
 * The constructor links the viewers so the NSCR viewer reaches the NCGR viewer and, through it,
 * the NCLR viewer. It also gives each rectangle a validator, an error output and change
 * notifications. A loaded file is parsed by a Validate method that hands the result straight to
 * its viewer. A change to a lower file clears the cache of every viewer built on it, and clicking
 * or dropping on a rectangle selects the matching tab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Glycerin.Graphics2D;

namespace OilOfVitriolWPF.UI.G2D {
	/// <summary>
	/// Interaction logic for Graphics2DMapTab.xaml
	/// </summary>
	public partial class Graphics2DMapTab : UserControl, IClipContent {
		public Graphics2DMapTab() {
			this.InitializeComponent();
			// Both links must be set for NSCR rendering, since the NSCR viewer reads its NCLR
			// through ncgrViewer's own SubViewer.
			ncgrViewer.SubViewer = nclrViewer;
			nscrViewer.SubViewer = ncgrViewer;
			nclrViewer.SourceRectangle = fileRectangle1NCLR;
			ncgrViewer.SourceRectangle = fileRectangle2NCGR;
			nscrViewer.SourceRectangle = fileRectangle3NSCR;
			fileRectangle1NCLR.Validator = new FormatValidator(ValidateNCLR);
			fileRectangle2NCGR.Validator = new FormatValidator(ValidateNCGR);
			fileRectangle3NSCR.Validator = new FormatValidator(ValidateNSCR);
			fileRectangle1NCLR.ErrorPrinter = nclrViewer.DisplayError;
			fileRectangle2NCGR.ErrorPrinter = ncgrViewer.DisplayError;
			fileRectangle3NSCR.ErrorPrinter = nscrViewer.DisplayError;
			// Each change clears its own viewer and every viewer above it: an NCLR change reaches
			// all three, an NCGR change two, and an NSCR change only one.
			fileRectangle3NSCR.FileChanged += nscrViewer.ClearCache;
			fileRectangle2NCGR.FileChanged += ncgrViewer.ClearCache;
			fileRectangle2NCGR.FileChanged += nscrViewer.ClearCache;
			fileRectangle1NCLR.FileChanged += nclrViewer.ClearCache;
			fileRectangle1NCLR.FileChanged += ncgrViewer.ClearCache;
			fileRectangle1NCLR.FileChanged += nscrViewer.ClearCache;
		}

		public IEnumerable<FileRectangle> FileRectangles {
			get {
				yield return fileRectangle1NCLR;
				yield return fileRectangle2NCGR;
				yield return fileRectangle3NSCR;
			}
		}

		/// <summary>
		/// The viewer on the tab being left is paused before the tab changes, and only the viewer
		/// for the clicked rectangle is resumed.
		/// </summary>
		private void fileRectangle_MouseDown(object sender, MouseButtonEventArgs e) {
			// Pause viewers as needed
			switch (tabs.SelectedIndex) {
				case 0: nclrViewer.Pause();
					break;
				case 1: ncgrViewer.Pause();
					break;
				case 2: nscrViewer.Pause();
					break;
			}
			if (sender == fileRectangle1NCLR) {
				tabs.SelectedIndex = 0;
				nclrViewer.Resume();
			}
			else if (sender == fileRectangle2NCGR) {
				tabs.SelectedIndex = 1;
				ncgrViewer.Resume();
			}
			else if (sender == fileRectangle3NSCR) {
				tabs.SelectedIndex = 2;
				nscrViewer.Resume();
			}
		}

		/// <summary>
		/// Returns null on success, otherwise the exception message. On success the parsed object
		/// is assigned to the viewer, so validating also loads the file. The two methods below
		/// follow the same pattern.
		/// </summary>
		private string ValidateNCLR(Stream inStream) {
			string ret = null;
			try {
				NCLR nclr = new NCLR(new BinaryReader(inStream));
				nclrViewer.NCLR = nclr;
			}
			catch (Exception ex) {
				ret = ex.Message;
			}
			return ret;
		}
		private string ValidateNCGR(Stream inStream) {
			string ret = null;
			try {
				NCGR ncgr = new NCGR(new BinaryReader(inStream));
				ncgrViewer.NCGR = ncgr;
			}
			catch (Exception ex) {
				ret = ex.Message;
			}
			return ret;
		}
		private string ValidateNSCR(Stream inStream) {
			string ret = null;
			try {
				NSCR nscr = new NSCR(new BinaryReader(inStream));
				nscrViewer.NSCR = nscr;
			}
			catch (Exception ex) {
				ret = ex.Message;
			}
			return ret;
		}


		#region Drag n' Drop
		/// <summary>
		/// Only a single dropped file shows a link effect; several files or non-file data show
		/// none.
		/// </summary>
		private void fileRectangle_DragEnter(object sender, DragEventArgs e) {
			if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
				if ((e.Data.GetData(DataFormats.FileDrop) as Array).Length > 1)
					e.Effects = DragDropEffects.None;
				else e.Effects = DragDropEffects.Link;
			}
			else e.Effects = DragDropEffects.None;
			e.Handled = true;
		}

		private void fileRectangle_Drop(object sender, DragEventArgs e) {
			if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
			// The first path is given to the rectangle that received the drop.
			string filepath = (e.Data.GetData(DataFormats.FileDrop) as Array).GetValue(0) as string;
			(sender as FileRectangle).FilePath = filepath;
		}
		#endregion


		#region TabMenu Definitions
		/// <summary>
		/// The content of the selected tab must implement IClipContent.
		/// </summary>
		public void CopyToClipboard(object sender, RoutedEventArgs e) {
			// Passthru to content
			((tabs.SelectedItem as TabItem).Content as IClipContent).CopyToClipboard(sender, e);
		}
		/// <summary>
		/// Key presses go only to the NSCR viewer, whichever tab is selected.
		/// </summary>
		public void HandleKeyUp(object source, KeyEventArgs e) {
			nscrViewer.HandleKeyUp(source, e);
		}
		#endregion
	}
}
