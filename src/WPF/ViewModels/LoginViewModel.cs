/*
 * Drives a phone-number and SMS-code login dialog. Editing PhoneNumber or VerificationCode
 * recomputes CanSendCode and CanLogin for the view to bind. A successful code send starts a
 * 60-second DispatcherTimer countdown that keeps CanSendCode false until it ends. A successful
 * login raises LoginSucceeded, while failures go through ShowError. IsLoading, ErrorMessage and
 * the base Cleanup come from ViewModelBase.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using selnetor.Models.APIModels;
using selnetor.Services.AuthService;
using selnetor.Utils.Logger;

namespace Selnetor.WPF.ViewModels
{
    /// <summary>
    /// 登录对话框的ViewModel
    /// 管理登录相关的UI状态和用户交互
    /// </summary>
    public class LoginViewModel : ViewModelBase
    {
        #region Services

        private readonly ILogger _logger;
        private readonly AuthService _authService;
        /// <summary>
        /// Ticks once per second on the dispatcher. Its IsEnabled state is what UpdateCanSendCode
        /// reads to block resending.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _countdownTimer;
        /// <summary>
        /// Seconds left in the current countdown, set to 60 by StartCountdown and counted down by
        /// each tick.
        /// </summary>
        private int _countdownSeconds;

        #endregion

        #region UI State Properties

        private string _phoneNumber = "";
        private string _verificationCode = "";
        private string _sendCodeButtonText = "获取验证码";
        private bool _canSendCode = false;
        private bool _canLogin = false;
        private bool _hasError = false;

        /// <summary>
        /// 手机号码
        /// </summary>
        public string PhoneNumber
        {
            get => _phoneNumber;
            set
            {
                // SetProperty returns true only for a changed value, so the derived flags are
                // recomputed only then.
                if (SetProperty(ref _phoneNumber, value))
                {
                    UpdateCanSendCode();
                    UpdateCanLogin();
                }
            }
        }

        /// <summary>
        /// 验证码
        /// </summary>
        public string VerificationCode
        {
            get => _verificationCode;
            set
            {
                if (SetProperty(ref _verificationCode, value))
                {
                    UpdateCanLogin();
                }
            }
        }

        /// <summary>
        /// 发送验证码按钮文本
        /// </summary>
        public string SendCodeButtonText
        {
            get => _sendCodeButtonText;
            set => SetProperty(ref _sendCodeButtonText, value);
        }

        /// <summary>
        /// 是否可以发送验证码
        /// </summary>
        public bool CanSendCode
        {
            get => _canSendCode;
            set => SetProperty(ref _canSendCode, value);
        }

        /// <summary>
        /// 是否可以登录
        /// </summary>
        public bool CanLogin
        {
            get => _canLogin;
            set => SetProperty(ref _canLogin, value);
        }

        /// <summary>
        /// 是否有错误
        /// </summary>
        public bool HasError
        {
            get => _hasError;
            set => SetProperty(ref _hasError, value);
        }

        #endregion

        #region Commands

        /// <summary>
        /// 发送验证码命令
        /// </summary>
        public ICommand SendCodeCommand { get; }

        /// <summary>
        /// 登录命令
        /// </summary>
        public ICommand LoginCommand { get; }

        #endregion

        #region Events

        /// <summary>
        /// 登录成功事件
        /// </summary>
        public event EventHandler LoginSucceeded;

        #endregion

        #region Constructor

        public LoginViewModel()
        {
            // The logger is named after the dialog rather than the class.
            _logger = LoggerFactory.GetLogger("LoginDialog");
            _authService = AuthService.Shared;
            
            // 初始化命令
            SendCodeCommand = new AsyncRelayCommand(SendVerificationCodeAsync);
            // Neither command has a can-execute predicate, so CanSendCode and CanLogin only take
            // effect through what the view binds to them.
            LoginCommand = new AsyncRelayCommand(LoginAsync);
            
            // 初始化倒计时定时器
            InitializeCountdownTimer();
        }

        /// <summary>
        /// 初始化倒计时定时器
        /// </summary>
        private void InitializeCountdownTimer()
        {
            _countdownTimer = new System.Windows.Threading.DispatcherTimer();
            _countdownTimer.Interval = TimeSpan.FromSeconds(1);
            _countdownTimer.Tick += CountdownTimer_Tick;
        }

        /// <summary>
        /// 倒计时定时器事件
        /// </summary>
        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            // Starting from 60, the first tick shows 59 and the 60th tick reaches 0, then stops
            // the timer and restores the button text.
            _countdownSeconds--;
            
            if (_countdownSeconds <= 0)
            {
                _countdownTimer.Stop();
                SendCodeButtonText = "获取验证码";
                // Recomputes the flag rather than setting it true, so the phone number must still
                // be 11 characters.
                UpdateCanSendCode();
            }
            else
            {
                SendCodeButtonText = $"{_countdownSeconds}秒后重试";
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// 发送验证码
        /// </summary>
        private async Task SendVerificationCodeAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();

                // The number is sent exactly as typed, with no trimming.
                var success = await _authService.SendSMSCodeAsync(PhoneNumber);

                if (success)
                {
                    // The countdown starts only when the service reports success. A failure leaves
                    // sending available for another try.
                    StartCountdown();
                    _logger.LogInfo($"Verification code sent to {PhoneNumber}");
                }
                else
                {
                    ShowError("发送验证码失败");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to send verification code: {ex.Message}");
                ShowError("发送验证码失败，请稍后重试");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// 登录
        /// </summary>
        private async Task LoginAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();

                // The third argument is passed as null.
                var result = await _authService.LoginAsync(PhoneNumber, VerificationCode, null);

                if (result.Success)
                {
                    _logger.LogInfo($"Login successful for {PhoneNumber}");
                    // This class does nothing further on success; subscribers to LoginSucceeded
                    // decide what happens next.
                    LoginSucceeded?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    // Prefers the service's message and falls back to a generic text when it is
                    // null.
                    ShowError(result.Message ?? "登录失败");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Login failed: {ex.Message}");
                ShowError("登录失败，请稍后重试");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// 开始倒计时
        /// </summary>
        private void StartCountdown()
        {
            // Sets the counter and the button text together so the first tick continues the
            // countdown from 59.
            _countdownSeconds = 60;
            CanSendCode = false;
            SendCodeButtonText = "60秒后重试";
            _countdownTimer.Start();
        }

        /// <summary>
        /// 更新是否可以发送验证码
        /// </summary>
        private void UpdateCanSendCode()
        {
            // For example, an 11-character number with the timer stopped and nothing loading gives
            // true, while 10 characters gives false. Only the length is checked, not whether the
            // characters are digits.
            CanSendCode = !string.IsNullOrWhiteSpace(PhoneNumber) &&
                         PhoneNumber.Length == 11 &&
                         !_countdownTimer.IsEnabled &&
                         !IsLoading;
        }

        /// <summary>
        /// 更新是否可以登录
        /// </summary>
        private void UpdateCanLogin()
        {
            // Requires an 11-character phone number and a code of at least 4 characters. For
            // example, a 3-character code keeps login disabled.
            CanLogin = !string.IsNullOrWhiteSpace(PhoneNumber) &&
                      PhoneNumber.Length == 11 &&
                      !string.IsNullOrWhiteSpace(VerificationCode) &&
                      VerificationCode.Length >= 4 &&
                      !IsLoading;
        }

        /// <summary>
        /// Keeps HasError set together with ErrorMessage so the view can bind to either.
        /// </summary>
        protected override void ShowError(string message)
        {
            ErrorMessage = message;
            HasError = true;
        }

        /// <summary>
        /// Called at the start of each send or login attempt so an old error does not stay on
        /// screen.
        /// </summary>
        protected override void ClearError()
        {
            ErrorMessage = "";
            HasError = false;
        }

        /// <summary>
        /// Stops the timer first so no further ticks change the view model, then runs the base
        /// cleanup.
        /// </summary>
        public override void Cleanup()
        {
            _countdownTimer?.Stop();
            _countdownTimer = null;
            base.Cleanup();
        }

        #endregion
    }
}
