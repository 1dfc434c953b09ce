/*
 * Appends timestamped, level-tagged lines to launcher.log in the application base directory, with
 * one lock serializing every write. Before each write, the file size is checked at most once every
 * five minutes. Once the file exceeds the limit, the next write first discards roughly the older
 * half of the file. Every error inside a write is swallowed, so callers never see logging
 * exceptions.
 */
using System.IO;

namespace CymeLia
{
    public static class Logger
    {
        private static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log");
        private static readonly object _lock = new();
        /// <summary>
        /// 5 MiB, that is 5,242,880 bytes.
        /// </summary>
        private const long MaxLogSize = 5 * 1024 * 1024;
        /// <summary>
        /// MinValue makes the very first write run a size check.
        /// </summary>
        private static DateTime _lastSizeCheck = DateTime.MinValue;
        private static bool _trimNeeded = false;

        public static void Info(string message) => Write("INFO", message);
        public static void Warning(string message) => Write("WARN", message);
        public static void Error(string message) => Write("ERROR", message);

        private static void Write(string level, string message)
        {
            lock (_lock)
            {
                try
                {
                    CheckSizeIfNeeded();
                    if (_trimNeeded)
                    {
                        TrimLog();
                        _trimNeeded = false;
                    }

                    string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}{Environment.NewLine}";
                    File.AppendAllText(LogPath, line);
                }
                catch { }
            }
        }

        private static void CheckSizeIfNeeded()
        {
            // The timestamp is updated before the existence check, so a missing file also waits a
            // full interval before the next check.
            if ((DateTime.Now - _lastSizeCheck).TotalMinutes < 5)
                return;
            _lastSizeCheck = DateTime.Now;

            if (!File.Exists(LogPath))
                return;
            var fi = new FileInfo(LogPath);
            if (fi.Length > MaxLogSize)
                _trimNeeded = true;
        }

        private static void TrimLog()
        {
            try
            {
                if (!File.Exists(LogPath)) return;
                string content = File.ReadAllText(LogPath);
                // Keeps the text after the first newline at or past the middle character, so the
                // kept part starts on a whole line. If there is no newline past the middle, the
                // file is left as is.
                int midPoint = content.Length / 2;
                int nextLine = content.IndexOf('\n', midPoint);
                if (nextLine >= 0)
                    File.WriteAllText(LogPath, content.Substring(nextLine + 1));
            }
            catch { }
        }
    }
}
