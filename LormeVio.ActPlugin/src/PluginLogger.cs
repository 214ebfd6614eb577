/*
 * Appends timestamped INFO and ERROR lines to a log file in a Logs folder under local application
 * data, opening and closing the file on each call. A static lock serializes writers within the
 * process, and any failure while writing is swallowed, so logging never throws into the caller.
 */
using System;
using System.Globalization;
using System.IO;

namespace LormeVio.ActPlugin
{
    internal static class PluginLogger
    {
        private static readonly object Gate = new object();
        private static readonly string LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LormeVio", "Logs");
        private static readonly string LogPath = Path.Combine(LogDirectory, "act-plugin.log");

        public static void Info(string message)
        {
            Write("INFO", message, null);
        }

        public static void Error(string message, Exception exception)
        {
            Write("ERROR", message, exception);
        }

        private static void Write(string level, string message, Exception exception)
        {
            try
            {
                // The directory is created on every write, so a deleted folder is recreated. An
                // exception is appended after " :: " as its ToString text, which includes the
                // stack trace.
                lock (Gate)
                {
                    Directory.CreateDirectory(LogDirectory);
                    using (var writer = new StreamWriter(LogPath, true))
                    {
                        writer.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                        writer.Write(" [");
                        writer.Write(level);
                        writer.Write("] ");
                        writer.Write(message);
                        if (exception != null)
                        {
                            writer.Write(" :: ");
                            writer.Write(exception);
                        }
                        writer.WriteLine();
                    }
                }
            }
            catch
            {
            }
        }
    }
}
