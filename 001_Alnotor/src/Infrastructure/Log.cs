/*
 * Appends timestamped lines to Alnotor.log in the platform logs folder and swallows every failure,
 * so callers can log from catch blocks without raising a second exception. The three short Write
 * overloads fill in the message, exception and level, then pass them to the four-argument Write.
 * That Write formats one line and appends it under a shared lock.
 */
namespace Alnotor
{
    using System;
    using System.IO;
    using Alnotor.Infrastructure;

    /// <summary>
    /// Журнал платформы: дописывает строки в файл в папке логов, никогда не выбрасывает исключений.
    /// </summary>
    public static class Log
    {
        public enum LogType
        {
            Info,
            Warn,
            Error
        }

        private static readonly object lockObj = new object();

        /// <summary>
        /// Папка логов создана и в неё можно писать
        /// </summary>
        public static bool IsInitialized
        {
            // True only when resolving the logs folder does not throw; the resolved path itself is
            // discarded.
            get
            {
                try
                {
                    FolderInfo.GetPlatformLogsDir();
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        public static void Write(string message)
        {
            Write(message, null, LogType.Info);
        }

        public static void Write(Exception ex)
        {
            Write(null, ex, LogType.Error);
        }

        public static void Write(string message, Exception ex)
        {
            Write(message, ex, LogType.Error);
        }

        public static void Write(string message, Exception ex, LogType type)
        {
            try
            {
                // The ": " separator appears only when both message and exception are given. For
                // example, "Load failed" with an IOException gives "<time> [Error] Load failed:
                // System.IO.IOException: ...". A null message renders as empty text, so Write(ex)
                // gives "<time> [Error] System.IO.IOException: ...".
                var line = string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}{4}", DateTime.Now, type, message,
                    ex != null && message != null ? ": " : "", ex);
                // Writers in this process append one line at a time, so lines do not interleave.
                lock (lockObj)
                {
                    File.AppendAllText(Path.Combine(FolderInfo.GetPlatformLogsDir(), "Alnotor.log"), line + System.Environment.NewLine);
                }
            }
            catch
            { }
        }
    }
}
