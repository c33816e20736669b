using System;
using System.IO;

namespace Glycerin {
    /// <summary>
    /// Whenever Utils.Log* appears, we perhaps want to log those into a file.
    /// Especially whenever a user runs into trouble and we're running msbuilds on command line
    /// and have no chance to see the console output.
    /// Hence, a mere wrapper class for local logging.
    /// </summary>
    public static class Logger {
        public static bool printConsole = false;
        public static bool printFile = false;
        public static string logfile = "log.txt";
        private static StreamWriter fileout = null;
        /// <summary>
        /// The log file is created lazily on first write and truncated if it exists.
        /// </summary>
        private static void EnsureLogFile() {
            if (fileout == null)
                fileout = new StreamWriter(File.Create(logfile));
        }
        public static void Log(string message, params object[] args) {
            if (printConsole)
                Console.Write(message, args);
            if (printFile) {
                EnsureLogFile();
                // Console.Write receives args directly, so both targets format the same way; a
                // message with braces but no args still goes through string.Format.
                fileout.Write(string.Format(message, args));
            }
        }
        public static void LogLine(string message, params object[] args) {
            if (printConsole)
                Console.WriteLine(message, args);
            if (printFile) {
                EnsureLogFile();
                fileout.WriteLine(string.Format(message, args));
            }
        }
        public static void LogLine() {
            LogLine("");
        }
        public static void FlushFile() {
            // Writes are buffered; without FlushFile or CloseFile the tail of the log can be lost.
            if (printFile && fileout != null)
                fileout.Flush();
        }
        /// <summary>
        /// Closing resets the writer, so a later write recreates and truncates the log file.
        /// </summary>
        public static void CloseFile() {
            if (printFile && fileout != null) {
                fileout.Close();
                fileout = null;
            }
        }
    }
}
