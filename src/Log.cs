/*
 * Appends timestamped, level-tagged lines to client.log in the data directory, with one lock
 * serialising all writes.
 */
using System;
using System.IO;

namespace ScreenNotice
{
    internal static class Log
    {
        static readonly object Sync = new object();
        static readonly string LogPath = Path.Combine(AppConfig.DataDir, "client.log");
        public static void Info(string message) => Write("INFO", message);
        /// <summary>
        /// A null exception logs an empty message instead of failing.
        /// </summary>
        public static void Error(Exception ex) => Write("ERROR", ex != null ? ex.ToString() : null);

        static void Write(string level, string message)
        {
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(AppConfig.DataDir);
                    // Once the file exceeds 1 MiB it is deleted and started afresh, keeping the
                    // log near that size.
                    if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 1024 * 1024) File.Delete(LogPath);
                    File.AppendAllText(LogPath, string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}",
                        DateTime.Now, level, message, Environment.NewLine));
                }
            }
            catch { }
        }
    }
}
