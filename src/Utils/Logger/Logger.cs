using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace selnetor.Utils.Logger
{
    /// <summary>
    /// 日志记录器：每行带时间、级别和类别，写入 Storage 旁的 Logs 目录并输出到调试窗口
    /// </summary>
    public class Logger : ILogger
    {
        /// <summary>
        /// 日志级别
        /// </summary>
        public enum LogLevel
        {
            Debug,
            Info,
            Warning,
            Error
        }

        /// <summary>
        /// 最低输出级别，低于它的日志被丢弃
        /// </summary>
        public static LogLevel MinimumLevel { get; set; } = LogLevel.Info;

        /// <summary>
        /// 日志目录（与 Storage 目录同级）
        /// </summary>
        public static string LogDirectory { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

        private static readonly object _fileLock = new();
        private readonly string _category;

        /// <summary>
        /// 创建指定类别的日志记录器
        /// </summary>
        public Logger(string category)
        {
            _category = category;
        }

        /// <summary>
        /// 当天的日志文件路径
        /// </summary>
        public static string CurrentLogFile => Path.Combine(LogDirectory, $"selnetor_{DateTime.Now:yyyyMMdd}.log");

        /// <inheritdoc />
        public void LogDebug(string message) => Write(LogLevel.Debug, message);
        /// <inheritdoc />
        public void LogInfo(string message) => Write(LogLevel.Info, message);
        /// <inheritdoc />
        public void LogWarning(string message) => Write(LogLevel.Warning, message);
        /// <inheritdoc />
        public void LogError(string message) => Write(LogLevel.Error, message);

        private void Write(LogLevel level, string message)
        {
            if (level < MinimumLevel)
                return;

            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] [{_category}] {message}";
            Debug.WriteLine(line);
            try
            {
                lock (_fileLock)
                {
                    Directory.CreateDirectory(LogDirectory);
                    File.AppendAllText(CurrentLogFile, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // 日志写入失败不能影响调用方
            }
        }
    }

    /// <summary>
    /// 日志工厂
    /// </summary>
    public static class LoggerFactory
    {
        /// <summary>
        /// 获取指定类别的日志记录器，从不返回 null、从不抛出
        /// </summary>
        public static ILogger GetLogger(string category) => new Logger(category ?? string.Empty);
    }
}
