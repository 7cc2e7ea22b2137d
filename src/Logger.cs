/*
 * Appends timestamped lines tagged with a level to a log file in the launcher data folder. One
 * lock serializes every write, so lines from concurrent callers don't interleave.
 */
using System;
using System.IO;

namespace VelnoLin
{
    /// <summary>
    /// Log mínimo em %LocalAppData%\VelnoLin\launcher.log (apagado ao passar de 1 MB).
    /// Falhas de E/S do log nunca derrubam o launcher.
    /// </summary>
    internal static class Logger
    {
        /// <summary>
        /// 1024 * 1024 = 1,048,576 bytes.
        /// </summary>
        private const long MaxLogBytes = 1024 * 1024;
        private static readonly object Sync = new object();
        private static readonly string LogPath = Path.Combine(LauncherConfig.DataDirectory, "launcher.log");

        public static void Info(string message) { Write("INFO", message); }
        public static void Warn(string message) { Write("WARN", message); }
        public static void Error(string message, Exception ex = null)
        {
            // The exception is formatted with ToString, so its type and stack trace go into the
            // line.
            Write("ERROR", ex == null ? message : $"{message}: {ex}");
        }

        private static void Write(string level, string message)
        {
            try
            {
                lock (Sync)
                {
                    // Recreated on each call; this does nothing when the folder already exists.
                    Directory.CreateDirectory(LauncherConfig.DataDirectory);
                    var info = new FileInfo(LogPath);
                    // The size is checked before appending, so the file can go over the limit by
                    // one message, and then the whole log is deleted rather than trimmed.
                    if (info.Exists && info.Length > MaxLogBytes)
                        info.Delete();
                    File.AppendAllText(LogPath,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
