namespace selnetor.Utils.Logger
{
    /// <summary>
    /// 日志接口：每条日志只有一段文本
    /// </summary>
    public interface ILogger
    {
        /// <summary>调试日志</summary>
        void LogDebug(string message);
        /// <summary>信息日志</summary>
        void LogInfo(string message);
        /// <summary>警告日志</summary>
        void LogWarning(string message);
        /// <summary>错误日志</summary>
        void LogError(string message);
    }
}
