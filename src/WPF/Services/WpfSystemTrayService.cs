using System;
using System.Windows.Forms;
using selnetor.Utils.Logger;
using Selnetor.WPF.Views;

namespace Selnetor.WPF.Services
{
    /// <summary>
    /// 系统托盘图标：菜单可打开设置或退出程序
    /// </summary>
    public class WpfSystemTrayService : IDisposable
    {
        private readonly ILogger _logger = LoggerFactory.GetLogger("WpfSystemTrayService");
        private readonly NotifyIcon _notifyIcon;

        /// <summary>
        /// 当前托盘服务，创建前为 null
        /// </summary>
        public static WpfSystemTrayService? Instance { get; private set; }

        /// <summary>
        /// 创建托盘图标并使其成为 <see cref="Instance"/>
        /// </summary>
        public WpfSystemTrayService(MainWindow mainWindow)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("设置", null, (s, e) => mainWindow.ShowSettingsPanel());
            menu.Items.Add("退出", null, (s, e) => mainWindow.ExitApplication());

            _notifyIcon = new NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = "Selnetor",
                ContextMenuStrip = menu,
                Visible = true
            };
            _notifyIcon.DoubleClick += (s, e) => mainWindow.ShowSettingsPanel();

            Instance = this;
            _logger.LogInfo("托盘图标已创建");
        }

        /// <summary>
        /// 移除托盘图标
        /// </summary>
        public void Dispose()
        {
            _notifyIcon.Visible = false;
            _notifyIcon.ContextMenuStrip?.Dispose();
            _notifyIcon.Dispose();
            if (Instance == this)
                Instance = null;
        }
    }
}
