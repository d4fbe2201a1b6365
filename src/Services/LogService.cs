using System;
using System.IO;

namespace HuggingFaceDownloader.Services
{
    /// <summary>
    /// Appends timestamped lines to downloader.log beside settings.json while LoggingEnabled is
    /// on. Thread-safe, and never throws: a failed write is dropped.
    /// </summary>
    public static class LogService
    {
        private static readonly object Sync = new();
        /// <summary>
        /// The path is fixed from SettingsService.SettingsDir the first time LogService is used.
        /// </summary>
        private static readonly string LogPath = Path.Combine(SettingsService.SettingsDir, "downloader.log");

        public static bool LoggingEnabled { get; set; }

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void Error(string message, Exception? exception) =>
            Write("ERROR", exception == null ? message : $"{message}{Environment.NewLine}{exception}");

        private static void Write(string level, string message)
        {
            // Logging is off by default, so anything logged before it is enabled is dropped, not
            // buffered.
            if (!LoggingEnabled)
                return;
            try
            {
                // The lock orders appends within this process only.
                lock (Sync)
                {
                    Directory.CreateDirectory(SettingsService.SettingsDir);
                    File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // logging is best-effort
            }
        }
    }
}
