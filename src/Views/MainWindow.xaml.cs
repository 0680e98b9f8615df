using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using selnetor.Core;
using selnetor.Core.ConfigManager;
using selnetor.Models.ConfigModels;
using selnetor.Services.AuthService;
using selnetor.Services.HotwordService;
using selnetor.Utils.Logger;
using Selnetor.WPF.Services;
using Selnetor.WPF.Views.Dialogs;

namespace Selnetor.WPF.Views
{
    /// <summary>
    /// 主窗口：账户、功能入口与设置面板；启动时开启热键服务、托盘图标与新手引导
    /// </summary>
    /// <remarks>
    /// 文件位于 src/Views/：App.xaml 只有代码，StartupUri "Views/MainWindow.xaml" 相对程序集根解析。
    /// </remarks>
    public partial class MainWindow : Window
    {
        private readonly ILogger _logger = LoggerFactory.GetLogger("MainWindow");
        private bool _isExiting;

        /// <summary>
        /// 创建主窗口并启动听写所需的服务
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // 先给出语言列表，再绑定设置，已保存的输出语言才能在列表中选中
            OutputLanguageComboBox.ItemsSource = LanguageConfigManager.GetAllLanguages();
            DataContext = SettingsService.Shared.CurrentSettings;
            LoadTencentCloudSettings();

            // 窗口隐藏时也要有句柄，热键服务才能立即注册消息处理
            new WindowInteropHelper(this).EnsureHandle();
            WpfHotkeyService.Instance.Initialize(this);
            new WpfSystemTrayService(this);
            OnboardingService.Instance.ShowIfNeeded();

            UpdateAccountState();
            _ = RestoreLoginAsync();
        }

        /// <summary>
        /// 显示设置面板
        /// </summary>
        public void ShowSettingsPanel()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
            MainTabControl.SelectedItem = SettingsTab;
        }

        /// <summary>
        /// 退出程序（托盘菜单“退出”）
        /// </summary>
        public void ExitApplication()
        {
            _isExiting = true;
            Close();
        }

        private async Task RestoreLoginAsync()
        {
            if (string.IsNullOrEmpty(ConfigManager.Shared.GetJWTToken()))
                return;

            try
            {
                await AuthService.Shared.GetUserInfoV2Async();
                await HotwordService.Shared.PreloadHotwordsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError($"恢复登录状态失败: {ex.Message}");
            }
            UpdateAccountState();
        }

        private void UpdateAccountState()
        {
            bool loggedIn = !string.IsNullOrEmpty(ConfigManager.Shared.GetJWTToken());
            PhoneText.Text = loggedIn ? $"已登录：{AuthService.Shared.CurrentUser?.Phone ?? ConfigManager.Shared.GetUserPhone()}" : "未登录";
            LoginButton.IsEnabled = !loggedIn;
            LogoutButton.IsEnabled = loggedIn;
        }

        private void LoadTencentCloudSettings()
        {
            var config = ConfigManager.Shared;
            AppIdTextBox.Text = config.GetTencentCloudAppId();
            SecretIdTextBox.Text = config.GetTencentCloudSecretId();
            SecretKeyPasswordBox.Password = config.GetTencentCloudSecretKey();
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            if (new SmsLoginDialog { Owner = this }.ShowDialog() == true)
            {
                await HotwordService.Shared.PreloadHotwordsAsync();
            }
            UpdateAccountState();
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            ServiceManager.Shared.LogoutUser();
            UpdateAccountState();
        }

        private void Hotwords_Click(object sender, RoutedEventArgs e) => new HotwordsWindow { Owner = this }.Show();

        private void TextCorrection_Click(object sender, RoutedEventArgs e) => new TextCorrectionManagementWindow { Owner = this }.Show();

        private void Models_Click(object sender, RoutedEventArgs e) => new ModelManagementWindow { Owner = this }.Show();

        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            var config = ConfigManager.Shared;
            config.SetTencentCloudAppId(AppIdTextBox.Text.Trim());
            config.SetTencentCloudSecretId(SecretIdTextBox.Text.Trim());
            config.SetTencentCloudSecretKey(SecretKeyPasswordBox.Password.Trim());

            if (!SettingsService.Shared.SaveSettings())
            {
                SaveStatusText.Text = "保存失败";
                return;
            }

            ApplySettings();
            SaveStatusText.Text = "已保存";
        }

        /// <summary>
        /// 让已保存的设置生效：录音热键类型、鼠标钩子与悬浮窗位置
        /// </summary>
        private void ApplySettings()
        {
            var config = ConfigManager.Shared;
            var hotkeyService = WpfHotkeyService.Instance;
            hotkeyService.UpdateHotkeyType(config.GetRecordingHotkeyType());
            hotkeyService.UpdateMouseHookStatus();
            FloatingWindow.Instance.SetPosition(Enum.TryParse(config.GetFloatingWindowPosition(), out AnchorPoint anchor) ? anchor : AnchorPoint.BottomCenter);
        }

        /// <summary>
        /// 导入或恢复默认之后：面板显示新值并让它们生效
        /// </summary>
        private void ReloadSettings(string status)
        {
            // 恢复默认会换成新的设置对象，面板要重新绑定，之后的修改才会保存到它
            DataContext = SettingsService.Shared.CurrentSettings;
            LoadTencentCloudSettings();
            ApplySettings();
            SaveStatusText.Text = status;
        }

        private void ExportSettings_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { Filter = "JSON 文件 (*.json)|*.json", FileName = "selnetor_settings.json" };
            if (dialog.ShowDialog(this) != true)
                return;

            SaveStatusText.Text = SettingsService.Shared.ExportSettings(dialog.FileName)
                ? $"已导出到 {dialog.FileName}"
                : "导出失败，请查看日志";
        }

        private void ImportSettings_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "JSON 文件 (*.json)|*.json" };
            if (dialog.ShowDialog(this) != true)
                return;

            if (!SettingsService.Shared.ImportSettings(dialog.FileName))
            {
                SaveStatusText.Text = "导入失败：文件不存在或不是有效的 JSON，设置未改变";
                return;
            }
            ReloadSettings("已导入");
        }

        private void BackupSettings_Click(object sender, RoutedEventArgs e)
        {
            string path = SettingsService.Shared.BackupSettings();
            SaveStatusText.Text = string.IsNullOrEmpty(path) ? "备份失败，请查看日志" : $"已备份到 {path}";
        }

        private void ResetSettings_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, "确定把所有设置恢复为默认值吗？", "恢复默认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            if (!SettingsService.Shared.ResetToDefaults())
            {
                SaveStatusText.Text = "恢复默认失败，请查看日志";
                return;
            }
            ReloadSettings("已恢复默认");
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (!_isExiting && SettingsService.Shared.CurrentSettings.MinimizeToTray)
            {
                e.Cancel = true;
                Hide();
            }
        }

        /// <summary>
        /// 悬浮窗仍然打开，主窗口关闭时需要显式结束程序
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Application.Current.Shutdown();
        }
    }
}
