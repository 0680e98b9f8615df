using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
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

            var hotkeyService = WpfHotkeyService.Instance;
            hotkeyService.UpdateHotkeyType(config.GetRecordingHotkeyType());
            hotkeyService.UpdateMouseHookStatus();
            FloatingWindow.Instance.SetPosition(Enum.TryParse(config.GetFloatingWindowPosition(), out AnchorPoint anchor) ? anchor : AnchorPoint.BottomCenter);
            SaveStatusText.Text = "已保存";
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
