/*
 * Runs a modal sign-in form: it pre-fills the remembered username, checks that both fields are
 * filled and sends the credentials to the shared authentication service off the UI thread. On
 * success it stores or clears the remembered username and closes with a true DialogResult. The
 * _isLoading flag and SetLoadingState together lock the form while a request is out, and the flag
 * also keeps Enter from starting a second attempt. Failures from the service or from exceptions
 * appear in the inline error text, and Escape closes with a false DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Threading.Tasks;
using selnetor.Utils.Logger;
using selnetor.Services.AuthService;
using selnetor.Core.ConfigManager;

namespace Selnetor.WPF.Views.Dialogs;

/// <summary>
/// LoginDialog.xaml 的交互逻辑
/// </summary>
public partial class LoginDialog : Window
{
    private readonly ILogger _logger;
    private readonly ConfigManager _configManager;
    private readonly AuthService _authService;
    private bool _isLoading;

    public LoginDialog()
    {
        _logger = LoggerFactory.GetLogger("LoginDialog");
        _configManager = ConfigManager.Shared;
        _authService = AuthService.Shared;

        // Named controls exist only after InitializeComponent, so the saved username must be
        // loaded after this call.
        InitializeComponent();

        LoadSavedCredentials();

        // Focus on username
        Loaded += (s, e) =>
        {
            if (string.IsNullOrEmpty(UsernameTextBox.Text))
            {
                UsernameTextBox.Focus();
            }
            else
            {
                PasswordBox.Focus();
            }
        };
    }

    /// <summary>
    /// Load saved credentials if "Remember Me" was previously checked
    /// </summary>
    private void LoadSavedCredentials()
    {
        var settings = _configManager.GetSettings();
        // Both the flag and a non-empty name are needed; a set flag with an empty name leaves the
        // field blank and the checkbox unchecked.
        if (settings.RememberCredentials && !string.IsNullOrEmpty(settings.SavedUsername))
        {
            UsernameTextBox.Text = settings.SavedUsername;
            RememberMeCheckBox.IsChecked = true;
            // Note: Password is not saved for security reasons
        }
    }

    /// <summary>
    /// Login button click event
    /// </summary>
    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        // Blocks a second click while PerformLogin is still awaiting the service.
        if (_isLoading) return;

        // Validate input
        if (string.IsNullOrWhiteSpace(UsernameTextBox.Text))
        {
            ShowError("请输入用户名");
            UsernameTextBox.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(PasswordBox.Password))
        {
            ShowError("请输入密码");
            PasswordBox.Focus();
            return;
        }

        await PerformLogin();
    }

    /// <summary>
    /// Perform login operation
    /// </summary>
    private async Task PerformLogin()
    {
        _isLoading = true;
        SetLoadingState(true);

        try
        {
            // Only the username is trimmed and the password is sent exactly as typed, so " bob "
            // signs in as "bob" while spaces in the password are kept.
            var username = UsernameTextBox.Text.Trim();
            var password = PasswordBox.Password;

            _logger.LogInfo($"Attempting login for user: {username}");

            // Login is synchronous, so Task.Run keeps the window responsive. The await resumes on
            // the UI thread, which is why the controls below can be read and set directly.
            var response = await Task.Run(() => _authService.Login(username, password));

            if (response.Success)
            {
                _logger.LogInfo("Login successful");

                // Save remember credentials preference
                if (RememberMeCheckBox.IsChecked == true)
                {
                    _configManager.UpdateSettings(s =>
                    {
                        s.RememberCredentials = true;
                        s.SavedUsername = username;
                    });
                }
                else
                {
                    _configManager.UpdateSettings(s =>
                    {
                        s.RememberCredentials = false;
                        s.SavedUsername = null;
                    });
                }

                // Close dialog with success
                DialogResult = true;
                Close();
            }
            else
            {
                _logger.LogWarning($"Login failed: {response.ErrorMessage}");
                ShowError(response.ErrorMessage ?? "登录失败，请检查用户名和密码");
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown inside Task.Run are rethrown by the await and land here, and their
            // message is shown to the user.
            _logger.LogError($"Login error: {ex.Message}");
            ShowError($"登录失败: {ex.Message}");
        }
        finally
        {
            // Runs on every path, so a failed attempt unlocks the form for another try.
            _isLoading = false;
            SetLoadingState(false);
        }
    }

    /// <summary>
    /// Set UI loading state
    /// </summary>
    private void SetLoadingState(bool isLoading)
    {
        // Invoke runs the change synchronously on the UI thread, and the callers in this class are
        // already on that thread.
        Dispatcher.Invoke(() =>
        {
            LoginButton.IsEnabled = !isLoading;
            UsernameTextBox.IsEnabled = !isLoading;
            PasswordBox.IsEnabled = !isLoading;
            RememberMeCheckBox.IsEnabled = !isLoading;
            RegisterButton.IsEnabled = !isLoading;

            LoadingIndicator.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
            // Starting a load hides the previous error; ending one keeps an error shown during
            // the attempt visible.
            if (isLoading) ErrorMessage.Visibility = Visibility.Collapsed;

            if (isLoading)
            {
                LoginButton.Content = "登录中...";
            }
            else
            {
                LoginButton.Content = "登录";
            }
        });
    }

    /// <summary>
    /// Show error message
    /// </summary>
    private void ShowError(string message)
    {
        Dispatcher.Invoke(() =>
        {
            ErrorMessage.Text = message;
            ErrorMessage.Visibility = Visibility.Visible;
        });
    }

    /// <summary>
    /// Register button click event
    /// </summary>
    private void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        // Open registration page in browser
        try
        {
            var registerUrl = "https://register-portal.example/register";
            // UseShellExecute hands the address to the shell, which opens it in the default
            // browser; without it Process.Start would try to run the address as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = registerUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError($"Failed to open registration URL: {ex.Message}");
            ShowError("无法打开注册页面");
        }
    }

    /// <summary>
    /// Handle keyboard shortcuts
    /// </summary>
    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // Enter reuses the click handler, which ignores its event args, so null is passed. Marking
        // the key handled keeps it from also reaching the focused control.
        if (e.Key == Key.Enter && !_isLoading)
        {
            LoginButton_Click(this, null!);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
            e.Handled = true;
        }

        base.OnPreviewKeyDown(e);
    }
}
