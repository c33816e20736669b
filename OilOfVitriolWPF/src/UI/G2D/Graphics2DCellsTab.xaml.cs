/*
 * Hosts six file slots and six viewers for NCLR, NCGR, NCER, NANR, NMCR and NMAR data, chained
 * through SubViewer so that each viewer draws from the one below it. The constructor gives each
 * slot a validator that parses its stream into its viewer, an error printer that writes to that
 * viewer's status bar, and FileChanged handlers that clear every viewer depending on that slot.
 * Dropping a single file on a slot sets its FilePath. Clicking a slot pauses the viewer on the
 * current tab, then switches to the slot's tab and resumes that viewer. Clipboard requests go to
 * whichever tab is selected.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;

namespace OilOfVitriolWPF.UI.G2D
{
    /// <summary>
    /// Interaction logic for Graphics2DCellsTab.xaml
    /// </summary>
    public partial class Graphics2DCellsTab : UserControl, IClipContent
    {
        /// <summary>
        /// Shared frame delay for the animated viewers, one DS display frame (1/60 s) in
        /// milliseconds; it is static, so every tab instance sees the same value.
        /// </summary>
        public static int DSFrameDelay = 16;

        /// <summary>
        /// Wiring order only matters for the FileChanged handlers, which run in the order they are
        /// added; every other assignment here is independent of the others.
        /// </summary>
        public Graphics2DCellsTab()
        {
            InitializeComponent();
            // Builds the chain NMAR → NMCR → NANR → NCER → NCGR → NCLR, each viewer reading its
            // lower-level data from its SubViewer. For NCGRViewer, assigning SubViewer also
            // triggers an immediate redraw.
            ncgrViewer.SubViewer = nclrViewer;
            ncerViewer.SubViewer = ncgrViewer;
            nanrViewer.SubViewer = ncerViewer;
            nmcrViewer.SubViewer = nanrViewer;
            nmarViewer.SubViewer = nmcrViewer;
            nclrViewer.SourceRectangle = fileRectangle1NCLR;
            ncgrViewer.SourceRectangle = fileRectangle2NCGR;
            ncerViewer.SourceRectangle = fileRectangle3NCER;
            nanrViewer.SourceRectangle = fileRectangle4NANR; 
            nmcrViewer.SourceRectangle = fileRectangle5NMCR;
            nmarViewer.SourceRectangle = fileRectangle6NMAR;
            // Each validator parses the stream and, on success, hands the parsed object to the
            // matching viewer. It returns null on success, or the exception message on failure.
            fileRectangle1NCLR.Validator = new FormatValidator(ValidateNCLR);
            fileRectangle2NCGR.Validator = new FormatValidator(ValidateNCGR);
            fileRectangle3NCER.Validator = new FormatValidator(ValidateNCER);
            fileRectangle4NANR.Validator = new FormatValidator(ValidateNANR);
            fileRectangle5NMCR.Validator = new FormatValidator(ValidateNMCR);
            fileRectangle6NMAR.Validator = new FormatValidator(ValidateNMAR);
            // Slot errors appear in the status bar of the viewer for the same format.
            fileRectangle1NCLR.ErrorPrinter = new ErrorPrinter(nclrViewer.DisplayError);
            fileRectangle2NCGR.ErrorPrinter = new ErrorPrinter(ncgrViewer.DisplayError);
            fileRectangle3NCER.ErrorPrinter = new ErrorPrinter(ncerViewer.DisplayError);
            fileRectangle4NANR.ErrorPrinter = new ErrorPrinter(nanrViewer.DisplayError);
            fileRectangle5NMCR.ErrorPrinter = new ErrorPrinter(nmcrViewer.DisplayError);
            fileRectangle6NMAR.ErrorPrinter = new ErrorPrinter(nmarViewer.DisplayError);
            //Add the follow-up event listeners
            fileRectangle6NMAR.FileChanged += new FileRectangle.FileChangedHandler(nmarViewer.ClearCache);
            // Each slot clears its own viewer and every viewer above it in the chain, since they
            // all draw from its data. NMAR clears one viewer, NMCR two, and so on up to NCLR,
            // which clears all six.
            fileRectangle5NMCR.FileChanged += new FileRectangle.FileChangedHandler(nmcrViewer.ClearCache);
            fileRectangle5NMCR.FileChanged += new FileRectangle.FileChangedHandler(nmarViewer.ClearCache);
            fileRectangle4NANR.FileChanged += new FileRectangle.FileChangedHandler(nanrViewer.ClearCache);
            fileRectangle4NANR.FileChanged += new FileRectangle.FileChangedHandler(nmcrViewer.ClearCache);
            fileRectangle4NANR.FileChanged += new FileRectangle.FileChangedHandler(nmarViewer.ClearCache);
            fileRectangle3NCER.FileChanged += new FileRectangle.FileChangedHandler(ncerViewer.ClearCache);
            fileRectangle3NCER.FileChanged += new FileRectangle.FileChangedHandler(nanrViewer.ClearCache);
            fileRectangle3NCER.FileChanged += new FileRectangle.FileChangedHandler(nmcrViewer.ClearCache);
            fileRectangle3NCER.FileChanged += new FileRectangle.FileChangedHandler(nmarViewer.ClearCache);
            fileRectangle2NCGR.FileChanged += new FileRectangle.FileChangedHandler(ncgrViewer.ClearCache);
            fileRectangle2NCGR.FileChanged += new FileRectangle.FileChangedHandler(ncerViewer.ClearCache);
            fileRectangle2NCGR.FileChanged += new FileRectangle.FileChangedHandler(nanrViewer.ClearCache);
            fileRectangle2NCGR.FileChanged += new FileRectangle.FileChangedHandler(nmcrViewer.ClearCache);
            fileRectangle2NCGR.FileChanged += new FileRectangle.FileChangedHandler(nmarViewer.ClearCache);
            // Handlers run in subscription order, so a new palette refreshes the lowest viewer
            // first and the NMAR viewer last.
            fileRectangle1NCLR.FileChanged += new FileRectangle.FileChangedHandler(nclrViewer.ClearCache);
            fileRectangle1NCLR.FileChanged += new FileRectangle.FileChangedHandler(ncgrViewer.ClearCache);
            fileRectangle1NCLR.FileChanged += new FileRectangle.FileChangedHandler(ncerViewer.ClearCache);
            fileRectangle1NCLR.FileChanged += new FileRectangle.FileChangedHandler(nanrViewer.ClearCache);
            fileRectangle1NCLR.FileChanged += new FileRectangle.FileChangedHandler(nmcrViewer.ClearCache);
            fileRectangle1NCLR.FileChanged += new FileRectangle.FileChangedHandler(nmarViewer.ClearCache);
        }

        /// <summary>
        /// Yields the six slots in chain order, NCLR first and NMAR last. The iterator runs afresh
        /// on each enumeration.
        /// </summary>
        public IEnumerable<FileRectangle> FileRectangles
        {
            get
            {
                yield return fileRectangle1NCLR;
                yield return fileRectangle2NCGR;
                yield return fileRectangle3NCER;
                yield return fileRectangle4NANR;
                yield return fileRectangle5NMCR;
                yield return fileRectangle6NMAR;
            }
        }

        /// <summary>
        /// Shared by all six slots. Pauses the viewer of the tab shown now (indexes 0–5; any other
        /// index pauses nothing), then shows the tab of the clicked slot and resumes its viewer.
        /// Clicking the slot of the current tab therefore pauses and immediately resumes that
        /// viewer. A sender that is none of the six slots only causes the pause.
        /// </summary>
        private void fileRectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            switch (tabs.SelectedIndex)
            {
                case 0:
                    nclrViewer.Pause();
                    break;
                case 1:
                    ncgrViewer.Pause();
                    break;
                case 2:
                    ncerViewer.Pause();
                    break;
                case 3:
                    nanrViewer.Pause();
                    break;
                case 4:
                    nmcrViewer.Pause();
                    break;
                case 5:
                    nmarViewer.Pause();
                    break;
            }
            if (sender == this.fileRectangle1NCLR)
            {
                tabs.SelectedIndex = 0;
                nclrViewer.Resume();
            }
            else if (sender == this.fileRectangle2NCGR)
            {
                tabs.SelectedIndex = 1;
                ncgrViewer.Resume();
            }
            else if (sender == this.fileRectangle3NCER)
            {
                tabs.SelectedIndex = 2;
                ncerViewer.Resume();
            }
            else if (sender == this.fileRectangle4NANR)
            {
                tabs.SelectedIndex = 3;
                nanrViewer.Resume();
            }
            else if (sender == this.fileRectangle5NMCR)
            {
                tabs.SelectedIndex = 4;
                nmcrViewer.Resume();
            }
            else if (sender == this.fileRectangle6NMAR)
            {
                tabs.SelectedIndex = 5;
                nmarViewer.Resume();
            }
        }

        /// <summary>
        /// The viewer receives the new NCLR only if the constructor finishes, so a failed parse
        /// keeps the previously loaded palette and reports the error text instead.
        /// </summary>
        private string ValidateNCLR(Stream inStream)
        {
            string result = null;
            try
            {
                Glycerin.Graphics2D.NCLR nclr = new Glycerin.Graphics2D.NCLR(new BinaryReader(inStream));
                nclrViewer.NCLR = nclr;
            }
            catch (Exception e)
            {
                result = e.Message;
            }
            return result;
        }

        private string ValidateNCGR(Stream inStream)
        {
            string result = null;
            try
            {
                // Same contract as ValidateNCLR. Assigning ncgrViewer.NCGR runs that viewer's
                // change handler, which redraws it.
                Glycerin.Graphics2D.NCGR ncgr = new Glycerin.Graphics2D.NCGR(new BinaryReader(inStream));
                ncgrViewer.NCGR = ncgr;
            }
            catch (Exception e)
            {
                result = e.Message;
            }
            return result;
        }

        private string ValidateNCER(Stream inStream)
        {
            string result = null;
            try
            {
                Glycerin.Graphics2D.NCER ncer = new Glycerin.Graphics2D.NCER(new BinaryReader(inStream));
                ncerViewer.NCER = ncer;
            }
            catch (Exception e)
            {
                result = e.Message;
            }
            return result;
        }

        private string ValidateNANR(Stream inStream)
        {
            string result = null;
            try
            {
                Glycerin.Graphics2D.NANR nanr = new Glycerin.Graphics2D.NANR(new BinaryReader(inStream));
                nanrViewer.NANR = nanr;
            }
            catch (Exception e)
            {
                result = e.Message;
            }
            return result;
        }

        private string ValidateNMCR(Stream inStream)
        {
            string result = null;
            try
            {
                Glycerin.Graphics2D.NMCR nmcr = new Glycerin.Graphics2D.NMCR(new BinaryReader(inStream));
                nmcrViewer.NMCR = nmcr;
            }
            catch (Exception e)
            {
                result = e.Message;
            }
            return result;
        }

        private string ValidateNMAR(Stream inStream)
        {
            string result = null;
            try
            {
                Glycerin.Graphics2D.NMAR nmar = new Glycerin.Graphics2D.NMAR(new BinaryReader(inStream));
                nmarViewer.NMAR = nmar;
            }
            catch (Exception e)
            {
                result = e.Message;
            }
            return result;
        }


        /// <summary>
        /// Lets a drop through only when it carries files and the list has at most one entry. For
        /// example, one dropped file gives Link, two give None, and text gives None. Handled is set
        /// in every branch.
        /// </summary>
        private void fileRectangle_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                if ((e.Data.GetData(DataFormats.FileDrop) as Array).Length > 1)
                {
                    e.Effects = DragDropEffects.None;
                }
                else
                {
                    e.Effects = DragDropEffects.Link;
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Only the first path is used; DragEnter has already refused multi-file drops. Non-file
        /// data is left unhandled.
        /// </summary>
        private void fileRectangle_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string filePath = (e.Data.GetData(DataFormats.FileDrop) as Array).GetValue(0) as string;
                (sender as FileRectangle).FilePath = filePath;
                e.Handled = true;
            }
        }

        #region IClipContent Members

        /// <summary>
        /// Delegates to the selected tab's content, which is expected to be a TabItem whose Content
        /// implements IG2DWindow.
        /// </summary>
        public void CopyToClipboard(object sender, RoutedEventArgs e)
        {
            IG2DWindow g2dwindow = (this.tabs.SelectedItem as TabItem).Content as IG2DWindow;
            g2dwindow.CopyToClipboard(sender, e);
        }

        #endregion
    }
}
