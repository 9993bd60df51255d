using System;
using System.IO;
using System.Windows;

namespace Poe2PriceHelperKR
{
    public partial class App : Application
    {
        private static readonly object LogLock = new();

        /// <summary>
        /// settings.json과 같은 사용자별 폴더의 진단 로그
        /// </summary>
        private static string LogPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "velvotro", "debug.log");

        /// <summary>
        /// Appends a timestamped line to the diagnostic log. Never throws: it is called from the
        /// keyboard hook, timers and async continuations.
        /// </summary>
        public static void LogDebug(string message) => AppendLog(message);

        public static void LogCrash(string where, Exception ex) => AppendLog($"[CRASH] {where}: {ex}");

        private static void AppendLog(string line)
        {
            try
            {
                lock (LogLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                    File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {line}{Environment.NewLine}");
                }
            }
            catch
            {
                // 로그 기록 실패는 무시한다 (디스크 가득 참, 권한 등)
            }
        }
    }
}
