/*
 * Writes timestamped, levelled lines to one log file per day under the app data directory, and
 * deletes log files older than a retention window. Info, Warn and Error all go through Write,
 * which formats the line and appends it while holding the shared Gate lock. Pruning holds the same
 * lock, so deletions and appends never interleave. IO and access errors during writing are
 * swallowed, so logging does not throw to callers.
 */
using System;
using System.IO;
using System.Text;

namespace SnailPrinter.App
{
    /// <summary>按天落盘的轻量日志。</summary>
    internal static class AppLog
    {
        private static readonly object Gate = new object();

        /// <summary>日志保留天数。</summary>
        public const int LogRetentionDays = 30;

        /// <summary>
        /// The path is rebuilt from the current local date on each access, so a running process
        /// moves to a new file after midnight without keeping any state.
        /// </summary>
        public static string LogFilePath => Path.Combine(AppPaths.LogDirectory, DateTime.Now.ToString("yyyy-MM-dd") + ".log");

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void Error(string message, Exception ex = null)
            => Write("ERROR", ex == null ? message : message + " | " + ex);

        /// <summary>清理超过保留天数的日志文件。</summary>
        public static void PruneOldLogs()
            => PruneOldLogs(AppPaths.LogDirectory, LogRetentionDays);

        /// <summary>删除目录中超过保留天数的日志文件，返回删除个数。</summary>
        internal static int PruneOldLogs(string directory, int retentionDays)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return 0;

            // Age comes from the last write time, not the file name. Example: with 30 days, a file
            // last written 31 days ago is older than cutoff and is deleted.
            var cutoff = DateTime.Now.AddDays(-retentionDays);
            int removed = 0;

            lock (Gate)
            {
                string[] files;
                try
                {
                    files = Directory.GetFiles(directory, "*.log");
                }
                catch (Exception ex)
                {
                    // Warn takes Gate again from inside this lock; that works because Monitor
                    // locks are reentrant on the same thread.
                    Warn("扫描旧日志失败：" + ex.Message);
                    return 0;
                }

                foreach (var file in files)
                {
                    try
                    {
                        if (File.GetLastWriteTime(file) < cutoff)
                        {
                            File.Delete(file);
                            removed++;
                        }
                    }
                    catch (Exception ex)
                    {
                        Warn("删除旧日志失败：" + file + " | " + ex.Message);
                    }
                }
            }

            if (removed > 0) Warn($"已清理 {removed} 个超过 {retentionDays} 天的日志文件");
            return removed;
        }

        private static void Write(string level, string message)
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}";
            lock (Gate)
            {
                try
                {
                    AppPaths.EnsureCreated();
                    // UTF8Encoding(false) writes no byte-order mark, so a new file starts without
                    // a BOM. Only IO and access errors are caught here.
                    File.AppendAllText(LogFilePath, line + Environment.NewLine, new UTF8Encoding(false));
                }
                catch (IOException)
                {
                    // 日志失败不能影响主流程
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
