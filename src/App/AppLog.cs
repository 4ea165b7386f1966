/*
 * Keeps a process-wide log. Each message gets a local timestamp and goes into a bounded in-memory
 * buffer. It is then appended to a file if one is set, and finally passed to event subscribers.
 * One lock guards the buffer, the path and the file writes, so messages are stored in call order.
 * Until InitializeFileLogger sets a path, messages reach only memory and the event. File and
 * handler errors are swallowed.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace ValneRo.App
{
    public static class AppLog
    {
        private static readonly object _syncLock = new();
        // Using a LinkedList allows O(1) removal from the front preventing full O(n) List allocations on trim
        private static readonly LinkedList<string> _recentLogs = new();
        private static string? _logFilePath;
        private const int MaxRecentLogs = 500;
        private const long MaxLogFileSizeBytes = 5 * 1024 * 1024; // 5 MB

        public static event Action<string>? LogMessage;
        public static string? LogFilePath => _logFilePath;

        public static void InitializeFileLogger(string logFilePath)
        {
            lock (_syncLock)
            {
                _logFilePath = logFilePath;
                try
                {
                    string dir = Path.GetDirectoryName(logFilePath)!;
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                }
                catch
                {
                }
            }
        }

        public static void Log(string message)
        {
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            string fullMsg = $"[{timestamp}] {message}";

            lock (_syncLock)
            {
                _recentLogs.AddLast(fullMsg);
                // Caps the buffer at 500 entries: the 501st add drops the oldest.
                if (_recentLogs.Count > MaxRecentLogs)
                {
                    _recentLogs.RemoveFirst();
                }

                if (!string.IsNullOrEmpty(_logFilePath))
                {
                    try
                    {
                        var logFileInfo = new FileInfo(_logFilePath);
                        // Rotation is checked before appending, so the file can pass 5 MB by one
                        // message. A rotated file replaces any earlier ".1" archive.
                        if (logFileInfo.Exists && logFileInfo.Length > MaxLogFileSizeBytes)
                        {
                            string archivePath = _logFilePath + ".1";
                            if (File.Exists(archivePath))
                            {
                                File.Delete(archivePath);
                            }
                            File.Move(_logFilePath, archivePath);
                        }

                        File.AppendAllText(_logFilePath, fullMsg + Environment.NewLine);
                    }
                    catch
                    {
                    }
                }
            }

            try
            {
                // Runs after the lock is released, so slow handlers don't hold up logging on other
                // threads. Handler exceptions are ignored.
                LogMessage?.Invoke(fullMsg);
            }
            catch { }
        }

        public static void Log(string format, params object[] args)
        {
            // With no args the text is used as-is, so literal braces in a plain message don't
            // cause a format error.
            Log(args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
        }

        public static List<string> GetRecentLogs(int limit = 200)
        {
            lock (_syncLock)
            {
                // Clamps the limit to the stored count, e.g. 200 with 50 stored returns 50, oldest
                // first, as a new list.
                int takeCount = Math.Min(limit, _recentLogs.Count);
                return _recentLogs.TakeLast(takeCount).ToList();
            }
        }
    }
}
