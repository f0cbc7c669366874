using System;
using System.IO;
namespace Lib.Log
{
    public static class Logger
    {
        private static readonly object _lock = new object();

        public static void Info(string logType, string message)
        {
            Write(logType, "INFO", message, null);
        }

        public static void Error(string logType, string message, Exception? ex = null)
        {
            Write(logType, "ERROR", message, ex);
        }

        private static void Write(string logType, string level, string message, Exception? ex)
        {
            // A non-null exception's text is appended after the message.
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{(ex == null ? "" : " " + ex)}{Environment.NewLine}";
            string folder = Path.Combine(AppContext.BaseDirectory, "Log");
            // The lock stops writers in this process from interleaving lines. It does not cover
            // other processes that append to the same file.
            lock (_lock)
            {
                Directory.CreateDirectory(folder);
                // logType is used as the file name inside the Log folder beside the executable.
                File.AppendAllText(Path.Combine(folder, logType), line);
            }
        }
    }
}
