using System.IO;

namespace PstSplit.loggers
{
    /// <summary>
    /// Appends timestamped lines to a log file under the user's local application data folder.
    /// </summary>
    public class CLogger
    {
        private static readonly CLogger _instance = new CLogger();
        private readonly object _lock = new object();
        private readonly string _logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PstSplit", "PstSplit.log");

        private CLogger() { }

        public static CLogger GetObject() => _instance;

        public void WriteLog(string message) => Write(message);

        public void WriteLog(string message, int line, string method) => Write($"{method} ({line}): {message}");

        /// <summary>
        /// Logging never throws: a line that can't be written is dropped.
        /// </summary>
        private void Write(string text)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_logPath));
                    File.AppendAllText(_logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }
    }
}
