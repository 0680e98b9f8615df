using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using selnetor.Core.TextInputManager;
using selnetor.Utils.Logger;

namespace selnetor.Utils
{
    /// <summary>
    /// 前台应用信息
    /// </summary>
    public static class FrontAppHelper
    {
        private static readonly ILogger _logger = LoggerFactory.GetLogger("FrontAppHelper");

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        /// <summary>
        /// 获取前台窗口所属进程名与窗口标题；没有前台窗口或读取失败时返回 null
        /// </summary>
        public static AppInfo? GetFrontmostApplication()
        {
            try
            {
                var hwnd = GetForegroundWindow();
                if (hwnd == IntPtr.Zero) return null;

                GetWindowThreadProcessId(hwnd, out uint processId);
                var title = new StringBuilder(GetWindowTextLength(hwnd) + 1);
                GetWindowText(hwnd, title, title.Capacity);

                using var process = Process.GetProcessById((int)processId);
                return new AppInfo
                {
                    ProcessName = process.ProcessName,
                    WindowTitle = title.ToString(),
                    ProcessId = (int)processId
                };
            }
            catch (Exception ex)
            {
                _logger.LogError($"获取前台应用信息失败: {ex.Message}");
                return null;
            }
        }
    }
}
