using System;
using System.IO;

namespace WelveMex.Logging
{
    /// <summary>
    /// The program's own log: one line per entry, appended to ClickerAce.log in the user's local application data.
    /// </summary>
    public static class OsLogger
    {
        private static readonly object lockObject = new object();

        private static readonly string logFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveMex", "ClickerAce", "Logs", "ClickerAce.log");

        public static void Info(string message) => Write("INFO", message);
        public static void Warn(string message) => Write("WARN", message);
        public static void Warn(Exception exception) => Write("WARN", exception?.ToString());
        public static void Error(string message) => Write("ERROR", message);
        public static void Error(Exception exception) => Write("ERROR", exception?.ToString());
        public static void Fatal(Exception exception) => Write("FATAL", exception?.ToString());

        private static void Write(string level, string message)
        {
            try
            {
                lock (lockObject)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));
                    File.AppendAllText(logFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
