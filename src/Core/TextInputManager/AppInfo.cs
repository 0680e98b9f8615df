namespace selnetor.Core.TextInputManager
{
    /// <summary>
    /// 应用程序信息
    /// </summary>
    public class AppInfo
    {
        /// <summary>
        /// 应用程序名称
        /// </summary>
        public string? ProcessName { get; set; }

        /// <summary>
        /// 窗口标题
        /// </summary>
        public string? WindowTitle { get; set; }

        /// <summary>
        /// 应用程序包标识符 (Bundle ID)
        /// </summary>
        public string? BundleId { get; set; }

        /// <summary>
        /// 进程ID
        /// </summary>
        public int ProcessId { get; set; }
    }
}
