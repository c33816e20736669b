/*
 * Shows a chosen file's name and type label, and accepts a new path only if the file exists and an
 * optional format validator returns no error text. Assigning FilePath does all the work: it checks
 * that the file exists, stores the path, opens the file for the validator, and on success updates
 * the name label and raises FileChanged. Failures go to the optional ErrorPrinter callback instead
 * of being thrown. Mouse handlers give hover and press feedback by changing the rectangle's stroke
 * thickness and margin.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace OilOfVitriolWPF.UI
{
    public delegate void ErrorPrinter(string error);
    /// <summary>
    /// Returns null or empty when the stream holds an acceptable file; any other string is the
    /// reason for rejection and is put into the error message.
    /// </summary>
    public delegate string FormatValidator(Stream stream);

    /// <summary>
    /// Interaction logic for FileRectangle.xaml
    /// </summary>
    public partial class FileRectangle
    {
        FormatValidator validator;
        ErrorPrinter errPrinter;
        /// <summary>
        /// Starts empty but becomes null after a missing or empty path is assigned, so readers of
        /// FilePath must handle both.
        /// </summary>
        string filePath = "";

        public event FileChangedHandler FileChanged;
        public delegate void FileChangedHandler();

        /// <summary>
        /// Returns null if the label's content is not a string.
        /// </summary>
        public string FileType { get { return fileTypeLabel.Content as string; } set { fileTypeLabel.Content = value; } }
        public string FileName { get { return fileNameLabel.Content as string; } private set { fileNameLabel.Content = value; } }

        public string FilePath
        {
            get { return filePath; }
            set
            {
                if (filePath == value)
                    return;
                // A missing file clears the shown name and the stored path but does not raise
                // FileChanged.
                if (string.IsNullOrEmpty(value) || !File.Exists(value))
                {
                    this.FileName = "None";
                    this.filePath = null;
                    if (errPrinter != null) errPrinter("Could not find file '" + value + "'");
                }
                else
                {
                    string oldFilePath = this.filePath;
                    // Stored before validating because ValidateFile reads this.filePath rather
                    // than taking the path as a parameter.
                    this.filePath = value;
                    
                    if (ValidateFile())
                    {
                        try
                        {
                            this.FileName = Path.GetFileName(value);
                        }
                        catch (ArgumentException)
                        {
                            // If GetFileName throws ArgumentException, the file is still accepted
                            // and FileChanged still fires.
                            this.FileName = "???";
                        }

                        if (FileChanged != null) FileChanged();
                    }
                    else
                    {
                        // Restores the previous path on rejection; the name label is left as it
                        // was.
                        this.filePath = oldFilePath;
                    }
                }
            }
        }

        public FormatValidator Validator
        {
            get { return validator; }
            set { validator = value; }
        }

        public ErrorPrinter ErrorPrinter
        {
            get { return errPrinter; }
            set { errPrinter = value; }
        }

        public FileRectangle()
        {
            this.InitializeComponent();
            this.validator = null;
            this.errPrinter = null;
        }

        private bool ValidateFile()
        {
            // With no validator, any path that passed the setter's existence check is accepted
            // without opening the file.
            if (validator == null)
                return true;
            if (string.IsNullOrEmpty(this.filePath) || !File.Exists(this.filePath))
                return false;
            FileStream fs;
            try
            {
                fs = File.OpenRead(filePath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                if (errPrinter != null)
                    errPrinter("Could not open file '" + filePath + "'; " + e.Message);
                return false;
            }
            // The stream is disposed whether the validator returns or throws; exceptions other
            // than open failures reach the FilePath setter's caller.
            using (fs)
            {
                string res = validator(fs);
                if (!string.IsNullOrEmpty(res))
                {
                    if (errPrinter != null)
                        errPrinter("Invalid " + FileType + " file " + Path.GetFileName(this.filePath) + "; " + res);
                    return false;
                }
                else return true;
            }
        }

        void FileRectangle_MouseEnter(object sender, RoutedEventArgs e)
        {
            this.rectangle1.StrokeThickness = 2;
        }

        void FileRectangle_MouseEnter(object sender, MouseEventArgs e)
        {
            this.rectangle1.StrokeThickness = 2;
        }

        void FileRectangle_MouseLeave(object sender, RoutedEventArgs e)
        {
            this.rectangle1.StrokeThickness = 1;
            this.rectangle1.Margin = new Thickness(2, 2, 2, 2);
        }

        void FileRectangle_MouseLeave(object sender, MouseEventArgs e)
        {
            this.rectangle1.StrokeThickness = 1;
            this.rectangle1.Margin = new Thickness(2, 2, 2, 2);
        }

        /// <summary>
        /// Pressing moves the border inward by one pixel for a pressed look; release or leaving
        /// restores the 2-pixel margin.
        /// </summary>
        void FileRectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.rectangle1.Margin = new Thickness(3, 3, 3, 3);
        }

        void FileRectangle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.rectangle1.Margin = new Thickness(2, 2, 2, 2);
        }
    }
}
