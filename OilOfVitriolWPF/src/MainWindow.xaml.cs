/*
 * Hosts the main window. Menu handlers close the window or pass a copy request to whichever tab is
 * selected. Dropped files are pushed into the file slots of the map and cell tabs. Key releases
 * anywhere in the window are passed on to the map tab.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OilOfVitriol.Utils;
using OilOfVitriolWPF.UI;
using OilOfVitriolWPF.UI.G2D;
using Glycerin.Graphics2D;
using Glycerin.Drawing.Graphics2D;
using Glycerin.Archives;

namespace OilOfVitriolWPF
{
	public partial class MainWindow : Window
	{
        
        public MainWindow()
		{
			this.InitializeComponent();
		}

        private void exitItem_Click(object sender, RoutedEventArgs e)
        {
           
            this.Close();
        }

        private void copyItem_Click(object sender, RoutedEventArgs e)
        {
            // The selected tab's content must implement IClipContent. Copying is delegated to it,
            // so each viewer decides which image goes to the clipboard.
            TabItem t = tabControl1.SelectedItem as TabItem;
            IClipContent wind = t.Content as IClipContent;
            wind.CopyToClipboard(sender, e);
        }
        /// <summary>
        /// Used as a CanExecute handler so the bound commands stay enabled whatever the window's
        /// state.
        /// </summary>
        private void CommandBinding_ExecuteAlways(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void listView1_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted, shown with the link cursor; any other data is refused
            // with no effect.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Link;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void listView1_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return;
            // Every dropped path is assigned to every FileRectangle in both tabs. When several
            // files are dropped at once, each later readable file overwrites the earlier one, so
            // the last readable file wins.
            foreach (var o in (e.Data.GetData(DataFormats.FileDrop) as Array))
            {
                string fileName = o as string;
                // Opening the file first rejects an unreadable path, such as a folder or a locked
                // file, before any FileRectangle receives it. The stream is closed in finally.
                Stream fs;
                try
                {
                    fs = File.OpenRead(fileName);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    continue;
                }
                try
                {
                    foreach (FileRectangle fr in graphics2DMapTab.FileRectangles)
                    {
                        fr.FilePath = fileName;
                        fr.ErrorPrinter(null);
                    }
                    foreach (FileRectangle fr in graphics2DCellTab.FileRectangles)
                    {
                        fr.FilePath = fileName;
                        fr.ErrorPrinter(null);
                    }
                }
                finally
                {
                    if (fs != null)
                        fs.Dispose();
                }
            }
            e.Handled = true;
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            // Only the map tab receives key releases; the cell tab gets none from here.
            graphics2DMapTab.HandleKeyUp(sender, e);
        }
	}
}
