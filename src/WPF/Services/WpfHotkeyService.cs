/*
 * Turns a held key, a held middle mouse button or a held modifier chord into push-to-talk
 * dictation and a voice-driven AI assistant. Initialize stores the main window, shows the floating
 * window and, once the window handle exists, starts monitoring. A 50 ms DispatcherTimer polls the
 * configured key, or in Fn mode a low-level keyboard hook watches FnSignalKey; a second timer
 * polls the assistant chord, and an optional mouse hook watches the middle button. A press starts
 * either realtime recognition or a file recording; the release stops it and, for file recordings,
 * transcribes, optionally rewrites and types the text. The assistant records to its own file,
 * sends the audio plus any selected text to the assistant service and types the reply.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using selnetor.Core;
using selnetor.Core.HotkeyManager;
using selnetor.Core.AudioManager;
using selnetor.Core.ConfigManager;
using selnetor.Core.TextInputManager;
using selnetor.Core.LocalASR;
using selnetor.Core.LocalASR.Models;
using selnetor.Services.QASRService;
using selnetor.Services.AIAssistantService;
using selnetor.Utils;
using selnetor.Utils.Logger;
using selnetor.Models;
using selnetor.Models.APIModels;

namespace Selnetor.WPF.Services
{
    /// <summary>
    /// WPF版热键服务
    /// </summary>
    public class WpfHotkeyService : IDisposable
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds exactly one instance on the first read of
        /// Instance, even when several threads ask at once; the constructor is private, so Instance
        /// is the only way to reach the service.
        /// </summary>
        private static readonly Lazy<WpfHotkeyService> _instance = new Lazy<WpfHotkeyService>(() => new WpfHotkeyService());
        public static WpfHotkeyService Instance => _instance.Value;

        /// <summary>
        /// Fn模式下键盘钩子监听的键码
        /// </summary>
        private const System.Windows.Forms.Keys FnSignalKey = (System.Windows.Forms.Keys)0xFF;

        /// <summary>
        /// The recording and AI assistant flows share one AudioRecorder, so only one of them can
        /// hold the microphone at a time; the assistant does not start while dictation records.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Several settings are read from here at the moment of use rather than cached, such as the
        /// middle-button switch, realtime mode and the cloud credentials, so a changed setting
        /// applies from the next event on.
        /// </summary>
        private readonly ConfigManager _configManager;
        private readonly WpfHotkeyManager _hotkeyManager;
        /// <summary>
        /// StartRecording reports failure through its return value; callers set their recording
        /// flag only when it returns true.
        /// </summary>
        private readonly AudioRecorder _audioRecorder;
        private readonly QASRService _qasrService;
        private readonly AIAssistantService _aiAssistantService;
        private readonly WpfTextInputManager _textInputManager;
        private readonly SoundEffectPlayer _soundEffectPlayer;
        /// <summary>
        /// Guards only the check-and-set of _isRealtimeRecording, because presses and releases can
        /// arrive from the keyboard hook, the mouse hook and the polling timer; the awaited start
        /// and stop calls run outside the lock.
        /// </summary>
        private readonly object _realtimeLock = new object();
        /// <summary>
        /// Both hooks are created once in the constructor and are installed or removed as
        /// monitoring starts and stops, while their event handlers stay attached until Dispose.
        /// </summary>
        private readonly LowLevelKeyboardHook _keyboardHook;
        private readonly LowLevelMouseHook _mouseHook;
        /// <summary>
        /// Null if InitializeFloatingWindow failed or never ran, which is why every state change
        /// below checks it first.
        /// </summary>
        private Selnetor.WPF.Views.FloatingWindow _floatingWindow;
        private Window _mainWindow;
        /// <summary>
        /// Wraps the main window handle so WindowMessageHandler receives its messages; kept so
        /// Dispose can remove the hook and release it.
        /// </summary>
        private HwndSource _hwndSource;
        private int _recordingHotkeyId = -1;
        /// <summary>
        /// True only between a successful file-recording start and StopRecording; realtime mode
        /// never sets it and relies on _isRealtimeRecording instead.
        /// </summary>
        private bool _isRecording;
        /// <summary>
        /// StartRecognition transcribes the file at this path, not the path returned by
        /// StopRecording, so it must still name the just-finished recording when recognition
        /// begins.
        /// </summary>
        private string? _currentRecordingPath;
        /// <summary>
        /// Written under _realtimeLock in the hotkey handlers; the assistant only reads it to
        /// refuse to start during realtime dictation.
        /// </summary>
        private bool _isRealtimeRecording;
        private bool _disposed;
        /// <summary>
        /// Edge flag for the dictation key: set on the first press seen and cleared on release, so
        /// key auto-repeat or repeated polls that still see the key down call OnRecordingHotkeyDown
        /// only once. The middle-button handler also reads it so that it does not start a second
        /// recording while the key is held.
        /// </summary>
        private bool _isKeyPressed = false;
        /// <summary>
        /// Exists only in normal-key mode; it stays null in Fn mode and after
        /// StopKeyboardMonitoring.
        /// </summary>
        private DispatcherTimer _keyMonitorTimer;
        /// <summary>
        /// Polled by the timer in normal mode. In Fn mode it holds Key.F24 but only appears in log
        /// text, because the hook watches FnSignalKey instead.
        /// </summary>
        private Key _currentMonitoredKey = Key.RightCtrl;
        /// <summary>
        /// Chooses between the low-level hook path and the polling timer; set together with
        /// _currentMonitoredKey by UpdateCurrentMonitoredKey.
        /// </summary>
        private bool _isFnKeyMode = false;
        
        // AI助手相关字段
        private bool _isAIAssistantRecording;
        /// <summary>
        /// Kept apart from _currentRecordingPath so an assistant recording never replaces the
        /// dictation file path.
        /// </summary>
        private string? _currentAIAssistantRecordingPath;
        /// <summary>
        /// Captured at assistant key-down, before the recorder starts; null or empty means there
        /// was no selection, and it is passed to the assistant call unchanged.
        /// </summary>
        private string? _selectedTextForAI;
        /// <summary>
        /// Separate from _keyMonitorTimer so the assistant chord is polled in both modes, including
        /// Fn mode, which has no dictation timer.
        /// </summary>
        private DispatcherTimer _aiAssistantKeyMonitorTimer;
        /// <summary>
        /// Edge flag for the assistant chord; it is reset whenever assistant monitoring stops.
        /// </summary>
        private bool _isAIAssistantKeyPressed = false;

        /// <summary>
        /// 录音开始事件
        /// </summary>
        public event EventHandler RecordingStarted;

        /// <summary>
        /// 录音结束事件
        /// </summary>
        public event EventHandler RecordingCompleted;

        /// <summary>
        /// 识别完成事件
        /// </summary>
        public event EventHandler<string> RecognitionCompleted;

        /// <summary>
        /// 识别错误事件
        /// </summary>
        public event EventHandler<string> RecognitionError;

        /// <summary>
        /// Only gathers shared services and attaches hook events. No hook is installed and no timer
        /// runs until Initialize, through RegisterHotkeys, reaches StartKeyboardMonitoring.
        /// </summary>
        private WpfHotkeyService()
        {
            _logger = LoggerFactory.GetLogger("WpfHotkeyService");
            _configManager = ConfigManager.Shared;
            _hotkeyManager = WpfHotkeyManager.Shared;
            _audioRecorder = AudioRecorder.Shared;
            _qasrService = QASRService.Shared;
            _aiAssistantService = AIAssistantService.Shared;
            _textInputManager = WpfTextInputManager.Shared;
            _soundEffectPlayer = SoundEffectPlayer.Shared;
            // Handlers are attached once to hook objects that live as long as the service, so
            // installing and uninstalling the hooks repeatedly never adds duplicate handlers.
            _keyboardHook = new LowLevelKeyboardHook();
            _mouseHook = new LowLevelMouseHook();
            
            // 订阅键盘钩子事件
            _keyboardHook.KeyDown += OnKeyboardHookKeyDown;
            _keyboardHook.KeyUp += OnKeyboardHookKeyUp;
            
            // 订阅鼠标钩子事件
            _mouseHook.MiddleButtonDown += OnMouseHookMiddleButtonDown;
            _mouseHook.MiddleButtonUp += OnMouseHookMiddleButtonUp;
        }

        /// <summary>
        /// Tracks a middle-button press separately from _isKeyPressed, so a middle-button release
        /// only ends a recording that the middle button started.
        /// </summary>
        private bool _isMouseRecording = false;
        
        /// <summary>
        /// 更新鼠标中键监听状态
        /// 根据当前配置启动或停止鼠标中键监听
        /// </summary>
        public void UpdateMouseHookStatus()
        {
            // StartKeyboardMonitoring installs the mouse hook only at start, so switching the
            // setting at runtime depends on a call to this method; errors are logged and not
            // rethrown.
            try
            {
                if (_configManager.GetEnableMiddleMouseRecording())
                {
                    _mouseHook.InstallHook();
                    _logger.LogInfo("配置已更新：已启动鼠标中键监听");
                }
                else
                {
                    _mouseHook.UninstallHook();
                    _logger.LogInfo("配置已更新：已停止鼠标中键监听");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"更新鼠标中键监听状态失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 根据热键类型获取对应的WPF Key值
        /// </summary>
        private Key GetKeyFromHotkeyType(ConfigManager.HotkeyType hotkeyType)
        {
            // Any unlisted type falls back to RightCtrl, the same default as the field initializer
            // and the WinForms mapping below.
            return hotkeyType switch
            {
                ConfigManager.HotkeyType.Fn => Key.F24, // 使用F24作为Fn的替代
                ConfigManager.HotkeyType.RightCtrl => Key.RightCtrl,
                ConfigManager.HotkeyType.LeftCtrl => Key.LeftCtrl,
                ConfigManager.HotkeyType.CapsLock => Key.CapsLock,
                ConfigManager.HotkeyType.LeftAlt => Key.LeftAlt,
                ConfigManager.HotkeyType.RightAlt => Key.RightAlt,
                _ => Key.RightCtrl
            };
        }
        
        /// <summary>
        /// 根据热键类型获取对应的WinForms Keys值
        /// </summary>
        private System.Windows.Forms.Keys GetWinFormsKeyFromHotkeyType(ConfigManager.HotkeyType hotkeyType)
        {
            // Must stay in step with GetKeyFromHotkeyType, because the keyboard hook compares
            // incoming keys with this value. Example: RightAlt maps to RMenu, since WinForms names
            // the Alt keys Menu; an unlisted type maps to the right Control key.
            return hotkeyType switch
            {
                ConfigManager.HotkeyType.Fn => FnSignalKey, // Fn模式使用键码0xFF
                ConfigManager.HotkeyType.RightCtrl => System.Windows.Forms.Keys.RControlKey,
                ConfigManager.HotkeyType.LeftCtrl => System.Windows.Forms.Keys.LControlKey,
                ConfigManager.HotkeyType.CapsLock => System.Windows.Forms.Keys.CapsLock,
                ConfigManager.HotkeyType.LeftAlt => System.Windows.Forms.Keys.LMenu,
                ConfigManager.HotkeyType.RightAlt => System.Windows.Forms.Keys.RMenu,
                _ => System.Windows.Forms.Keys.RControlKey
            };
        }

        /// <summary>
        /// 更新当前监听的键
        /// </summary>
        private void UpdateCurrentMonitoredKey()
        {
            // Takes no parameter and reads the type from config, so a new hotkey type must be
            // stored in config before this is called.
            var hotkeyType = _configManager.GetRecordingHotkeyType();
            _currentMonitoredKey = GetKeyFromHotkeyType(hotkeyType);
            _isFnKeyMode = hotkeyType == ConfigManager.HotkeyType.Fn;
            _logger.LogInfo($"更新监听键: {hotkeyType} -> {_currentMonitoredKey}, Fn模式: {_isFnKeyMode}");
        }

        /// <summary>
        /// 低级键盘钩子按键按下事件处理
        /// </summary>
        private void OnKeyboardHookKeyDown(object? sender, KeyboardHookEventArgs e)
        {
            try
            {
                // 仅在Fn模式下处理键盘钩子事件
                if (_isFnKeyMode)
                {
                    // The target key is recomputed from config on every hook event; while the
                    // config still says Fn, this resolves to FnSignalKey.
                    var hotkeyType = _configManager.GetRecordingHotkeyType();
                    var targetWinFormsKey = GetWinFormsKeyFromHotkeyType(hotkeyType);
                    
                    // 检查是否是目标热键
                    if (e.Key == targetWinFormsKey)
                    {
                        _logger.LogInfo($"🔥 键盘钩子检测到{e.Key}按下 (Fn模式)");
                        
                        // Holding a key makes the system repeat key-down events, and this check
                        // lets only the first of them start recording.
                        if (!_isKeyPressed)
                        {
                            _isKeyPressed = true;
                            OnRecordingHotkeyDown();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"处理键盘钩子按下事件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 低级键盘钩子按键释放事件处理
        /// </summary>
        private void OnKeyboardHookKeyUp(object? sender, KeyboardHookEventArgs e)
        {
            try
            {
                // 仅在Fn模式下处理键盘钩子事件
                if (_isFnKeyMode)
                {
                    var hotkeyType = _configManager.GetRecordingHotkeyType();
                    var targetWinFormsKey = GetWinFormsKeyFromHotkeyType(hotkeyType);
                    
                    // 检查是否是目标热键
                    if (e.Key == targetWinFormsKey)
                    {
                        _logger.LogInfo($"🔥 键盘钩子检测到{e.Key}释放 (Fn模式)");
                        
                        // A release is acted on only after a matching press was seen, so a stray
                        // key-up, for example after monitoring restarted, does nothing.
                        if (_isKeyPressed)
                        {
                            _isKeyPressed = false;
                            OnRecordingHotkeyUp();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"处理键盘钩子释放事件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 鼠标钩子中键按下事件处理
        /// </summary>
        private void OnMouseHookMiddleButtonDown(object? sender, MouseHookEventArgs e)
        {
            try
            {
                // The setting is checked on every event, so turning it off stops middle-button
                // recording even if the hook is still installed.
                if (_configManager.GetEnableMiddleMouseRecording())
                {
                    _logger.LogInfo("🖱️ 鼠标中键按下");
                    
                    // Ignored while the dictation key is held or a middle-button recording is
                    // already running, so the two inputs cannot start two recordings at once.
                    if (!_isMouseRecording && !_isKeyPressed)
                    {
                        _isMouseRecording = true;
                        OnRecordingHotkeyDown();
                    }
                    
                    // Marked handled whenever the feature is enabled, including presses that the
                    // check above ignored.
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"处理鼠标中键按下事件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 鼠标钩子中键释放事件处理
        /// </summary>
        private void OnMouseHookMiddleButtonUp(object? sender, MouseHookEventArgs e)
        {
            try
            {
                if (_configManager.GetEnableMiddleMouseRecording())
                {
                    _logger.LogInfo("🖱️ 鼠标中键释放");
                    
                    // Only a recording begun by the middle button ends here; a recording started
                    // by the key waits for that key's own release.
                    if (_isMouseRecording)
                    {
                        _isMouseRecording = false;
                        OnRecordingHotkeyUp();
                    }
                    
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"处理鼠标中键释放事件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 初始化热键服务
        /// </summary>
        public void Initialize(Window mainWindow)
        {
            try
            {
                // The window must be stored before RegisterWindowMessageHandler uses it. Failures
                // are logged and swallowed, so a caller cannot tell whether monitoring started.
                _mainWindow = mainWindow;
                _logger.LogInfo("开始初始化WPF热键服务");
                
                // 初始化浮动窗口
                InitializeFloatingWindow();
                
                // 注册窗口消息处理
                RegisterWindowMessageHandler();
                
                _logger.LogInfo("WPF热键服务初始化成功");
            }
            catch (Exception ex)
            {
                _logger.LogError($"初始化热键服务失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 初始化浮动窗口
        /// </summary>
        private void InitializeFloatingWindow()
        {
            try
            {
                _logger.LogInfo("===== WpfHotkeyService开始初始化悬浮窗 =====");
                
                _floatingWindow = Selnetor.WPF.Views.FloatingWindow.Instance;
                _logger.LogInfo($"获取FloatingWindow实例完成");
                _logger.LogInfo($"FloatingWindow实例化后位置: Left={_floatingWindow.Left}, Top={_floatingWindow.Top}");

                // 设置启动位置为手动，不自动计算
                _floatingWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                _logger.LogInfo($"设置WindowStartupLocation为Manual");

                _logger.LogInfo($"调用SetState前位置: Left={_floatingWindow.Left}, Top={_floatingWindow.Top}");
                // Small is the idle state; both recognition paths return the window to it after
                // every run, whether it succeeds or fails.
                _floatingWindow.SetState(Selnetor.WPF.Views.FloatingWindowState.Small);
                _logger.LogInfo($"调用SetState后位置: Left={_floatingWindow.Left}, Top={_floatingWindow.Top}");
                
                // 不在此处设置位置，让FloatingWindow自己从配置文件加载
                _logger.LogInfo("悬浮窗位置已通过配置文件设置，不在此处重新设置");

                _logger.LogInfo($"设置Visibility前位置: Left={_floatingWindow.Left}, Top={_floatingWindow.Top}");
                // Visibility, Topmost and Show together keep the small indicator on screen above
                // other windows from startup.
                _floatingWindow.Visibility = Visibility.Visible;
                _logger.LogInfo($"设置Visibility后位置: Left={_floatingWindow.Left}, Top={_floatingWindow.Top}");
                _floatingWindow.Topmost = true;
                _logger.LogInfo($"设置Topmost为true");

                // 确保窗口显示
                _logger.LogInfo($"调用Show前位置: Left={_floatingWindow.Left}, Top={_floatingWindow.Top}");
                _floatingWindow.Show();
                _logger.LogInfo($"调用Show后位置: Left={_floatingWindow.Left}, Top={_floatingWindow.Top}");

                _logger.LogInfo("===== WpfHotkeyService悬浮窗初始化完成 =====");
            }
            catch (Exception ex)
            {
                _logger.LogError($"初始化悬浮窗失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 注册窗口消息处理
        /// </summary>
        private void RegisterWindowMessageHandler()
        {
            try
            {
                // The handle is zero until the native window exists. In that case setup waits for
                // Loaded, otherwise it runs at once; either way key monitoring begins only once a
                // real handle exists.
                var windowInteropHelper = new WindowInteropHelper(_mainWindow);
                var hwnd = windowInteropHelper.Handle;
                
                if (hwnd == IntPtr.Zero)
                {
                    // 如果窗口还未创建，等待窗口加载
                    _mainWindow.Loaded += (s, e) =>
                    {
                        var windowInteropHelper = new WindowInteropHelper(_mainWindow);
                        hwnd = windowInteropHelper.Handle;
                        SetupHwndSource(hwnd);
                    };
                }
                else
                {
                    SetupHwndSource(hwnd);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"注册窗口消息处理失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 设置HWND源和热键注册
        /// </summary>
        private void SetupHwndSource(IntPtr hwnd)
        {
            // FromHwnd can return null for a handle with no HwndSource; the null-conditional then
            // skips the message hook, but the handle is still passed on and monitoring still
            // starts.
            _hwndSource = HwndSource.FromHwnd(hwnd);
            _hwndSource?.AddHook(WindowMessageHandler);
            
            // 设置热键管理器的窗口句柄
            _hotkeyManager.SetWindowHandle(hwnd);
            
            _logger.LogInfo($"窗口消息处理器已注册，句柄: {hwnd}");
            
            // 注册热键
            RegisterHotkeys();
        }
        
        /// <summary>
        /// 检查AI助手热键是否按下
        /// </summary>
        private bool IsAIAssistantHotkeyPressed()
        {
            try
            {
                // The mode is read again on every 50 ms tick, and either the left or the right
                // modifier counts. Example: in CtrlAlt mode, RightCtrl with LeftAlt down returns
                // true, and extra keys such as Ctrl+Shift+A in CtrlShift mode still return true.
                // An unknown mode string always returns false, so the assistant then never starts.
                var mode = _configManager.GetValue("/selnetor/hotkey/assistant_mode", "CtrlShift");
                
                return mode switch
                {
                    "CtrlShift" => (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) &&
                                 (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)),
                    "CtrlAlt" => (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) &&
                               (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)),
                    "AltShift" => (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)) &&
                                (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)),
                    "WinShift" => (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin)) &&
                                (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)),
                    _ => false
                };
            }
            catch (Exception ex)
            {
                _logger.LogError($"检查AI助手热键失败: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// 启动AI助手键盘监听
        /// </summary>
        private void StartAIAssistantKeyboardMonitoring()
        {
            try
            {
                // Stopping first discards any earlier timer, so repeated starts never leave two
                // timers polling and firing the same press twice.
                StopAIAssistantKeyboardMonitoring(); // 先停止之前的监听
                
                _aiAssistantKeyMonitorTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(50) // 每50ms检查一次
                };
                
                _aiAssistantKeyMonitorTimer.Tick += (s, e) =>
                {
                    // The same edge detection as the dictation timer, so a hold spanning many
                    // ticks fires one down and one up. A chord pressed and released within one 50
                    // ms interval can go unseen.
                    bool currentlyPressed = IsAIAssistantHotkeyPressed();
                    
                    if (currentlyPressed && !_isAIAssistantKeyPressed)
                    {
                        // 按下
                        var mode = _configManager.GetValue("/selnetor/hotkey/assistant_mode", "CtrlShift");
                        _logger.LogInfo($"检测到AI助手热键按下: {mode}");
                        _isAIAssistantKeyPressed = true;
                        OnAIAssistantHotkeyDown();
                    }
                    else if (!currentlyPressed && _isAIAssistantKeyPressed)
                    {
                        // 释放
                        var mode = _configManager.GetValue("/selnetor/hotkey/assistant_mode", "CtrlShift");
                        _logger.LogInfo($"检测到AI助手热键释放: {mode}");
                        _isAIAssistantKeyPressed = false;
                        OnAIAssistantHotkeyUp();
                    }
                };
                
                _aiAssistantKeyMonitorTimer.Start();
                var currentMode = _configManager.GetValue("/selnetor/hotkey/assistant_mode", "CtrlShift");
                _logger.LogInfo($"AI助手热键监听已启动: {currentMode}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"启动AI助手键盘监听失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 停止AI助手键盘监听
        /// </summary>
        private void StopAIAssistantKeyboardMonitoring()
        {
            try
            {
                if (_aiAssistantKeyMonitorTimer != null)
                {
                    _aiAssistantKeyMonitorTimer.Stop();
                    _aiAssistantKeyMonitorTimer = null;
                }
                
                // Clearing the flag means a chord still held when monitoring restarts counts as a
                // fresh press on the next tick.
                _isAIAssistantKeyPressed = false;
                _logger.LogInfo("AI助手键盘监听器已停止");
            }
            catch (Exception ex)
            {
                _logger.LogError($"停止AI助手键盘监听失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 启动键盘监听
        /// </summary>
        private void StartKeyboardMonitoring()
        {
            try
            {
                // Resets every listener, including the assistant timer and the mouse hook, before
                // the current hotkey type is read again.
                StopKeyboardMonitoring(); // 先停止之前的监听
                
                // 获取当前监听的键
                UpdateCurrentMonitoredKey();
                
                // 根据是否为Fn模式选择不同的监听方式
                if (_isFnKeyMode)
                {
                    // 使用低级键盘钩子监听目标键
                    var hotkeyType = _configManager.GetRecordingHotkeyType();
                    var targetWinFormsKey = GetWinFormsKeyFromHotkeyType(hotkeyType);
                    _keyboardHook.AddMonitoredKey(targetWinFormsKey); // 监听目标键
                    _keyboardHook.InstallHook();
                    _logger.LogInfo($"🔥 Fn键模式：已启动低级键盘钩子监听 {targetWinFormsKey}");
                }
                else
                {
                    // 使用定时器监听普通键
                    _keyMonitorTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(50) // 每50ms检查一次
                    };
                    
                    _keyMonitorTimer.Tick += (s, e) =>
                    {
                        // Keyboard.IsKeyDown is sampled on each tick. DispatcherTimer ticks run on
                        // the dispatcher that created the timer, so in this mode the press and
                        // release handlers run on that thread.
                        bool currentlyPressed = Keyboard.IsKeyDown(_currentMonitoredKey);
                        
                        if (currentlyPressed && !_isKeyPressed)
                        {
                            // 按下
                            _logger.LogInfo($"检测到{_currentMonitoredKey}按下");
                            _isKeyPressed = true;
                            OnRecordingHotkeyDown();
                        }
                        else if (!currentlyPressed && _isKeyPressed)
                        {
                            // 释放
                            _logger.LogInfo($"检测到{_currentMonitoredKey}释放");
                            _isKeyPressed = false;
                            OnRecordingHotkeyUp();
                        }
                    };
                    
                    _keyMonitorTimer.Start();
                    _logger.LogInfo($"普通键模式：已启动定时器监听 {_currentMonitoredKey}");
                }
                
                // 启动AI助手键盘监听
                StartAIAssistantKeyboardMonitoring();
                
                // 启动鼠标中键监听（如果配置启用）
                if (_configManager.GetEnableMiddleMouseRecording())
                {
                    // Installed here only when enabled; later changes to the setting go through
                    // UpdateMouseHookStatus.
                    _mouseHook.InstallHook();
                    _logger.LogInfo("已启动鼠标中键监听");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"启动键盘监听失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 停止键盘监听
        /// </summary>
        private void StopKeyboardMonitoring()
        {
            try
            {
                // Each teardown step checks for null, so this also works when nothing was started,
                // as on the first StartKeyboardMonitoring call.
                if (_keyMonitorTimer != null)
                {
                    _keyMonitorTimer.Stop();
                    _keyMonitorTimer = null;
                }
                
                // 停止低级键盘钩子
                if (_keyboardHook != null)
                {
                    _keyboardHook.UninstallHook();
                    _keyboardHook.ClearMonitoredKeys();
                }
                
                // 停止AI助手键盘监听
                StopAIAssistantKeyboardMonitoring();
                
                // 停止鼠标中键监听
                if (_mouseHook != null)
                {
                    _mouseHook.UninstallHook();
                }
                
                // Clearing the flag means a dictation key still held through a restart is treated
                // as a new press on the next tick or hook event.
                _isKeyPressed = false;
                _logger.LogInfo("键盘监听器已停止");
            }
            catch (Exception ex)
            {
                _logger.LogError($"停止键盘监听失败: {ex.Message}");
            }
        }


        /// <summary>
        /// 窗口消息处理器
        /// </summary>
        private IntPtr WindowMessageHandler(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // WM_HOTKEY is the Win32 message for registered system hotkeys.
            const int WM_HOTKEY = 0x0312;
            
            // Only WM_HOTKEY goes to the hotkey manager, whose return value sets handled; other
            // messages are left unhandled, and the method always returns zero.
            if (msg == WM_HOTKEY)
            {
                handled = _hotkeyManager.ProcessHotkeyMessage(hwnd, msg, wParam, lParam);
            }
            
            return IntPtr.Zero;
        }

        /// <summary>
        /// 注册热键
        /// </summary>
        private void RegisterHotkeys()
        {
            try
            {
                _logger.LogInfo("========== 开始注册热键 ==========");
                
                // WPF版使用键盘状态监听，不需要使用WPF热键系统
                // 这样可以确保按下和释放事件正确触发
                UpdateCurrentMonitoredKey();
                StartKeyboardMonitoring();
                _logger.LogInfo($"✅ {(_isFnKeyMode ? "Fn键" : _currentMonitoredKey.ToString())}监听已启动");
                
                _logger.LogInfo("========== 热键注册完成 ==========");
            }
            catch (Exception ex)
            {
                _logger.LogError($"注册热键异常: {ex.Message}");
            }
        }

        /// <summary>
        /// AI助手热键按下处理
        /// </summary>
        private void OnAIAssistantHotkeyDown()
        {
            try
            {
                _logger.LogInfo("AI助手热键按下");
                
                // A repeated key-down while the assistant is already recording is dropped, and the
                // dictation check covers both file and realtime modes.
                if (_isAIAssistantRecording)
                {
                    _logger.LogWarning("当前AI助手正在录音，忽略重复的热键按下");
                    return;
                }

                if (_isRecording || _isRealtimeRecording)
                {
                    _logger.LogWarning("当前正在听写录音，忽略AI助手热键按下");
                    return;
                }

                // 获取选中的文本（在开始录音前）
                _selectedTextForAI = _textInputManager.GetSelectedText();
                if (!string.IsNullOrEmpty(_selectedTextForAI))
                {
                    // Only the first 50 characters are logged. A 120-character selection logs
                    // characters 0 to 49, a 20-character one logs all 20, and Math.Min keeps
                    // Substring from running past the end.
                    _logger.LogInfo($"获取到选中文本: {_selectedTextForAI.Substring(0, Math.Min(50, _selectedTextForAI.Length))}...");
                }
                else
                {
                    _logger.LogInfo("未获取到选中文本，将进行内容生成模式");
                }

                // 开始AI助手录音
                StartAIAssistantRecording();
            }
            catch (Exception ex)
            {
                _logger.LogError($"处理AI助手热键按下事件失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// AI助手热键释放处理
        /// </summary>
        private void OnAIAssistantHotkeyUp()
        {
            try
            {
                _logger.LogInfo("AI助手热键释放");
                
                // Stopping must come first, because StartAIAssistantRecognition reads the file the
                // recorder just wrote. That call is async void, so this method returns while
                // processing continues.
                if (_isAIAssistantRecording)
                {
                    _logger.LogInfo("停止AI助手录音并开始AI处理");
                    
                    // 停止录音
                    StopAIAssistantRecording();
                    
                    // 开始AI处理
                    StartAIAssistantRecognition();
                }
                else
                {
                    _logger.LogWarning("当前AI助手没有在录音，忽略热键释放");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"处理AI助手热键释放事件失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 录音热键按下处理
        /// </summary>
        private async void OnRecordingHotkeyDown()
        {
            // This method is async void so that hooks and timers can trigger it without awaiting,
            // and the catch below is the only place where failures, including those after the
            // await, are observed.
            try
            {
                _logger.LogInfo("录音热键按下");
                _logger.LogInfo($"[Debug][HotkeyFlow] KeyDown useRealtime={_configManager.UseRealtimeRecognition}, isRecording={_isRecording}, floatingWindowNull={_floatingWindow == null}");

                // _isRecording reflects only file recording, so this guard has no effect in
                // realtime mode; the lock below covers that case.
                if (_isRecording)
                {
                    _logger.LogWarning("当前正在录音，忽略重复的热键按下");
                    return;
                }

                // 检查是否使用实时转写模式
                if (_configManager.UseRealtimeRecognition)
                {
                    _logger.LogInfo("使用实时转写模式");
                    
                    // The check and the set happen under one lock, so two near-simultaneous
                    // presses, for example from the key and the middle button, cannot both start
                    // realtime recognition.
                    lock (_realtimeLock)
                    {
                        if (_isRealtimeRecording)
                        {
                            _logger.LogWarning("实时识别正在进行中，忽略重复的热键按下");
                            return;
                        }
                        _isRealtimeRecording = true;
                    }

                    // 准备实时识别
                    var model = _configManager.GetString("/selnetor/current_qasr_type", "16k_zh_en_2.0");
                    
                    // 确保实时识别不使用 whisper 模型，强制降级到 16k_zh_en_2.0
                    if (model.Equals("whisper", StringComparison.OrdinalIgnoreCase)) {
                        _logger.LogInfo("[Hotkey] 实时识别不支持 whisper 模型，强制降级到 16k_zh_en_2.0");
                        model = "16k_zh_en_2.0";
                    }
                    
                    // Credentials and the model name are read fresh on each press, and the manager
                    // is initialized with them every time before StartRealtimeRecognitionAsync, so
                    // edits to these settings apply to the next dictation.
                    var asrConfig = new TencentASRConfig
                    {
                        AppId = _configManager.GetTencentCloudAppId(),
                        SecretId = _configManager.GetTencentCloudSecretId(),
                        SecretKey = _configManager.GetTencentCloudSecretKey(),
                        EngineModelType = model
                    };

                    // 初始化实时识别管理器
                    RealtimeRecognitionManager.Shared.Initialize(asrConfig);
                    
                    // 开始实时识别
                    await RealtimeRecognitionManager.Shared.StartRealtimeRecognitionAsync();
                }
                else
                {
                    _logger.LogInfo("使用传统录音模式");
                    // 传统录音模式
                    StartRecording();
                }
            }
            catch (Exception ex)
            {
                // Clearing the flag after any failure lets the next press try again instead of
                // being rejected as a duplicate.
                lock (_realtimeLock)
                {
                    _isRealtimeRecording = false;
                }
                _logger.LogError($"处理热键按下事件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 录音热键释放处理
        /// </summary>
        private async void OnRecordingHotkeyUp()
        {
            try
            {
                _logger.LogInfo("录音热键释放");
                _logger.LogInfo($"[Debug][HotkeyFlow] KeyUp useRealtime={_configManager.UseRealtimeRecognition}, isRecording={_isRecording}, floatingWindowNull={_floatingWindow == null}");

                // 检查是否使用实时转写模式
                if (_configManager.UseRealtimeRecognition)
                {
                    _logger.LogInfo("停止实时转写");
                    
                    bool wasRealtimeRecording = false;
                    // The flag is read and cleared under one lock, so only the first release from
                    // any input stops the session, and later ones only log.
                    lock (_realtimeLock)
                    {
                        if (_isRealtimeRecording)
                        {
                            _isRealtimeRecording = false;
                            wasRealtimeRecording = true;
                        }
                    }

                    if (wasRealtimeRecording)
                    {
                        // 停止实时识别
                        await RealtimeRecognitionManager.Shared.StopRealtimeRecognitionAsync();
                    }
                    else
                    {
                        _logger.LogWarning("当前没有在进行实时转写，忽略热键释放");
                    }
                }
                else
                {
                    // StopRecording runs synchronously and finishes before StartRecognition reads
                    // the file. A release with no recording started, for example after the
                    // recorder refused to start, only logs.
                    if (_isRecording)
                    {
                        _logger.LogInfo("停止传统录音并开始识别");
                        
                        // 停止录音
                        StopRecording();
                        
                        // 开始识别
                        StartRecognition();
                    }
                    else
                    {
                        _logger.LogWarning("当前没有在录音，忽略热键释放");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"处理热键释放事件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 开始录音
        /// </summary>
        private void StartRecording()
        {
            try
            {
                _logger.LogInfo("===== 开始录音 =====");
                
                // 清理旧录音文件
                AudioRecorder.CleanupOldAudioFiles(10);
                
                // 播放开始录音音效
                _soundEffectPlayer?.PlayStartSound();
                
                // A new path is generated for each recording and stored, so StartRecognition can
                // find the file after the release.
                _currentRecordingPath = AudioRecorder.GenerateAudioFilePath();
                _logger.LogInfo($"录音文件路径: {_currentRecordingPath}");

                // Recording state and the floating window change only when the recorder reports
                // success; after a failure nothing is shown, and the release handler finds
                // _isRecording false.
                if (_audioRecorder.StartRecording(_currentRecordingPath))
                {
                    _isRecording = true;
                    
                    // 在UI线程上调用悬浮窗显示，避免异常中断
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Dispatcher.Invoke runs this synchronously on the UI thread, so the
                        // window is already in Recording state before RecordingStarted is raised.
                        if (_floatingWindow != null)
                        {
                            _floatingWindow.SetState(Selnetor.WPF.Views.FloatingWindowState.Recording);
                            _floatingWindow.Show();
                        }
                    });
                    
                    RecordingStarted?.Invoke(this, EventArgs.Empty);
                    _logger.LogInfo("录音开始成功");
                }
                else
                {
                    _logger.LogError("录音开始失败，请检查麦克风权限");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"开始录音失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 停止录音
        /// </summary>
        private void StopRecording()
        {
            try
            {
                // Makes a second stop harmless, for example when Dispose runs after a release has
                // already stopped the recording.
                if (!_isRecording)
                {
                    _logger.LogWarning("当前没有在录音，无法停止");
                    return;
                }

                // The returned path is only logged; the window keeps its Recording state until
                // StartRecognition switches it.
                string? filePath = _audioRecorder.StopRecording();
                _isRecording = false;
                
                // 不在这里隐藏悬浮窗，让识别完成后再隐藏
                
                if (!string.IsNullOrEmpty(filePath))
                {
                    _logger.LogInfo($"录音停止成功: {filePath}");
                }
                else
                {
                    _logger.LogWarning("录音停止但未获取到文件路径");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"停止录音失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 开始识别
        /// </summary>
        private async void StartRecognition()
        {
            try
            {
                // Sequence after StopRecording: Recognizing state, stop sound, transcription,
                // optional rewrite, typing, then back to Small. This method is async void, so the
                // caller continues at once and every failure has to be caught here.
                _logger.LogInfo("开始语音识别");
                
                // 在UI线程上更新悬浮窗状态，避免从后台线程调用导致异常
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (_floatingWindow != null)
                    {
                        _floatingWindow.SetState(Selnetor.WPF.Views.FloatingWindowState.Recognizing);
                    }
                }));

                // 播放停止（识别中）音效
                _soundEffectPlayer?.PlayStopSound();

                // QASR识别
                if (!string.IsNullOrEmpty(_currentRecordingPath))
                {
                    // 检查是否启用本地ASR
                    bool useLocalASR = _configManager.GetValue("/selnetor/local_asr/enabled", false);
                    string resultText = string.Empty;
                    // Stays null on the local path, so the OverOver key press below can follow
                    // only a cloud response whose flag is exactly true.
                    bool? serverOverOver = null;

                    // The choice between local and cloud recognition is read for each recognition;
                    // a missing setting means false, which selects cloud recognition.
                    if (useLocalASR)
                    {
                        _logger.LogInfo("[识别] 使用本地ASR识别");
                        // RecognizeWithLocalASR shows its own dialog and returns an empty string
                        // on failure, so local errors end in the empty-result branch rather than
                        // in the outer catch.
                        resultText = await RecognizeWithLocalASR(_currentRecordingPath);
                    }
                    else
                    {
                        _logger.LogInfo("[识别] 使用云端ASR识别");
                        var response = await _qasrService.TranscribeAudioWithResponseAsync(_currentRecordingPath);
                        // A null response gives empty text and a null OverOver flag.
                        resultText = response?.Text ?? string.Empty;
                        serverOverOver = response?.OverOver;
                    }
                    
                    // Empty text skips correction, typing and RecognitionCompleted, but the window
                    // is still reset and RecordingCompleted still fires.
                    if (!string.IsNullOrEmpty(resultText))
                    {
                        _logger.LogInfo($"识别成功: {resultText}");

                        // 文本矫正流程 (Text Correction)
                        string finalText = resultText;
                        // Rewrite failures stay inside this inner try, so a correction error never
                        // stops the raw text from being typed.
                        try 
                        {
                            bool correctionEnabled = _configManager.GetBool("/selnetor/text_correction/enabled", false);
                            _logger.LogInfo($"[Debug][HotkeyRelease] TextCorrectionEnabled={correctionEnabled}, resultTextLength={resultText?.Length ?? 0}, recordingPath='{_currentRecordingPath}'");
                            
                            if (correctionEnabled)
                            {
                                _logger.LogInfo("[TextCorrection] 智能优化已启用，开始优化文本");
                                
                                // 获取当前活动应用
                                var frontApp = selnetor.Utils.FrontAppHelper.GetFrontmostApplication();
                                // 标准化应用ID：向程序名追加.exe后缀（不转小写）用于云端匹配
                                var appId = frontApp?.ProcessName;
                                // Example: the process name notepad becomes notepad.exe;
                                // Notepad.EXE stays as it is because the suffix test ignores case;
                                // a null or empty name is passed on unchanged.
                                if (!string.IsNullOrEmpty(appId) && !appId.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
                                    appId = appId + ".exe";
                                }
                                var appName = frontApp?.WindowTitle;
                                _logger.LogInfo($"[Debug][HotkeyRelease] FrontApp process='{frontApp?.ProcessName}', appId='{appId}', appNameLength={appName?.Length ?? 0}, outLanguage='{_configManager.GetOutputLanguage()}'");
                                
                                // 调用优化服务 (传入appId, appName作为应用上下文，platform标识为windows，outLanguage控制输出语言)
                                finalText = await selnetor.Services.TextCorrectionService.TextCorrectionService.Shared.RewriteTextAsync(resultText, appId, appName, "windows", _configManager.GetOutputLanguage());
                                _logger.LogInfo($"[TextCorrection] 优化成功: '{resultText}' -> '{finalText}'");
                            }
                            else
                            {
                                _logger.LogInfo("[TextCorrection] 智能优化未启用，使用原始文本");
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning($"[TextCorrection] 智能优化失败: {ex.Message}，使用原始文本");
                            finalText = resultText; // 回退到原始文本
                        }

                        // 输入识别结果（使用优化后的文本）
                        _textInputManager.InputText(finalText);

                        // 发布识别完成事件
                        RecognitionCompleted?.Invoke(this, finalText);

                        // OverOver 支持：本地开关 + 服务器返回 YES 时触发按键
                        bool localOverOver = _configManager.GetEnableOverOver();
                        _logger.LogInfo($"[Hotkey] 本地启用 OverOver: {localOverOver}, 服务器返回 OverOver: {serverOverOver}");
                        // Checked only after the text has been typed and RecognitionCompleted has
                        // fired, so the simulated key press always comes after the inserted text.
                        if (localOverOver && serverOverOver == true)
                        {
                            try
                            {
                                await Task.Delay(800); // 等待 OverOverTipsText 动画展示
                                var keyType = _configManager.GetOverOverKeyType();
                                _logger.LogInfo($"[Hotkey] 触发 OverOver 按键: {keyType}");
                                KeyboardSimulator.SimulateKeyPress(keyType, 3); // maxLength=3 匹配服务器验证逻辑
                            }
                            catch (Exception ex)
                            {
                                // Errors here are only logged and do not reach the outer catch, so
                                // RecordingCompleted still fires.
                                _logger.LogError($"[Hotkey] 触发 OverOver 按键失败: {ex.Message}");
                            }
                        }
                    }
                    else
                    {
                        _logger.LogWarning("识别结果为空，未能识别到有效内容");
                    }
                }
                
                // 识别完成后隐藏浮窗
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // Reached on both the success and the empty-result paths. Only thrown
                    // exceptions go to the catch, which also resets the window but raises
                    // RecognitionError instead of RecordingCompleted.
                    if (_floatingWindow != null)
                    {
                        _floatingWindow.SetState(Selnetor.WPF.Views.FloatingWindowState.Small);
                    }
                }));
                
                RecordingCompleted?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogError($"语音识别失败: {ex.Message}");
                // Subscribers receive only the exception message, not the exception itself.
                RecognitionError?.Invoke(this, ex.Message);
                
                // 识别失败也需要隐藏浮动窗口
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (_floatingWindow != null)
                    {
                        _floatingWindow.SetState(Selnetor.WPF.Views.FloatingWindowState.Small);
                    }
                }));
            }
        }
        
        /// <summary>
        /// 开始AI助手录音
        /// </summary>
        private void StartAIAssistantRecording()
        {
            try
            {
                _logger.LogInfo("===== 开始AI助手录音 =====");
                
                // 清理旧录音文件
                AudioRecorder.CleanupOldAudioFiles(10);
                
                // 播放开始录音音效
                _soundEffectPlayer?.PlayStartSound();
                
                // Its own path field keeps an assistant recording from replacing the dictation
                // file path.
                _currentAIAssistantRecordingPath = AudioRecorder.GenerateAudioFilePath();
                _logger.LogInfo($"AI助手录音文件路径: {_currentAIAssistantRecordingPath}");

                // Unlike StartRecording, a successful start raises no event; only the floating
                // window shows that recording has begun.
                if (_audioRecorder.StartRecording(_currentAIAssistantRecordingPath))
                {
                    _isAIAssistantRecording = true;
                    
                    // 在UI线程上调用悬浮窗显示
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (_floatingWindow != null)
                        {
                            _floatingWindow.SetState(Selnetor.WPF.Views.FloatingWindowState.Recording);
                            _floatingWindow.Show();
                        }
                    });
                    
                    _logger.LogInfo("AI助手录音开始成功");
                }
                else
                {
                    _logger.LogError("AI助手录音开始失败，请检查麦克风权限");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"开始AI助手录音失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 停止AI助手录音
        /// </summary>
        private void StopAIAssistantRecording()
        {
            try
            {
                if (!_isAIAssistantRecording)
                {
                    _logger.LogWarning("当前AI助手没有在录音，无法停止");
                    return;
                }

                // The flag is cleared only after the recorder returns; the file at
                // _currentAIAssistantRecordingPath is what the assistant call reads next.
                string? filePath = _audioRecorder.StopRecording();
                _isAIAssistantRecording = false;
                
                if (!string.IsNullOrEmpty(filePath))
                {
                    _logger.LogInfo($"AI助手录音停止成功: {filePath}");
                }
                else
                {
                    _logger.LogWarning("AI助手录音停止但未获取到文件路径");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"停止AI助手录音失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 开始AI助手处理
        /// </summary>
        private async void StartAIAssistantRecognition()
        {
            try
            {
                _logger.LogInfo("开始AI助手处理");
                
                // 在UI线程上更新悬浮窗状态
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (_floatingWindow != null)
                    {
                        _floatingWindow.SetState(Selnetor.WPF.Views.FloatingWindowState.Recognizing);
                    }
                }));

                // 播放停止（识别中）音效
                _soundEffectPlayer?.PlayStopSound();

                // AI助手音频处理
                if (!string.IsNullOrEmpty(_currentAIAssistantRecordingPath))
                {
                    // The whole file is read synchronously into memory and sent with the format
                    // wav, the captured selection, which may be null, and the configured
                    // recognition language code.
                    var audioData = System.IO.File.ReadAllBytes(_currentAIAssistantRecordingPath);
                    var aiResponse = await _aiAssistantService.ProcessWithAudioInstructionAsync(
                        "wav",
                        audioData,
                        _selectedTextForAI,
                        null,
                        null,
                        null,
                        _configManager.GetRecognitionLanguageCode()
                    );
                    // A null response or empty reply types nothing, and the window is reset either
                    // way.
                    var resultText = aiResponse?.Text ?? string.Empty;
                    
                    if (!string.IsNullOrEmpty(resultText))
                    {
                        _logger.LogInfo($"AI助手处理成功: {resultText}");

                        // 输入AI处理结果
                        _textInputManager.InputText(resultText);
                    }
                    else
                    {
                        _logger.LogWarning("AI助手处理结果为空");
                    }
                }
                
                // 处理完成后隐藏浮窗
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (_floatingWindow != null)
                    {
                        _floatingWindow.SetState(Selnetor.WPF.Views.FloatingWindowState.Small);
                    }
                }));
                
                // 清理选中文本
                _selectedTextForAI = null;
            }
            catch (Exception ex)
            {
                // On failure _selectedTextForAI is left as it is; the next assistant key-down
                // overwrites it before it is used.
                _logger.LogError($"AI助手处理失败: {ex.Message}");
                
                // 处理失败也需要隐藏浮动窗口
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (_floatingWindow != null)
                    {
                        _floatingWindow.SetState(Selnetor.WPF.Views.FloatingWindowState.Small);
                    }
                }));
            }
        }

        /// <summary>
        /// 更新热键类型
        /// </summary>
        public void UpdateHotkeyType(ConfigManager.HotkeyType newType)
        {
            // newType is only logged. UpdateCurrentMonitoredKey reads the key actually used back
            // from config, so the caller must save the new type to config first.
            try
            {
                _logger.LogInfo($"========== 开始更新热键类型: {newType} ==========");
                
                // 停止当前监听
                StopKeyboardMonitoring();
                _logger.LogInfo("已停止当前键盘监听");
                
                // 清除WPF热键注册（如果之前有注册的话）
                _hotkeyManager.UnregisterAllHotkeys();
                // Clears any system hotkeys the manager holds, since this service tracks keys by
                // polling and hooks rather than registered hotkeys.
                _logger.LogInfo("已注销所有热键");
                
                // 更新当前监听的键
                UpdateCurrentMonitoredKey();
                _logger.LogInfo($"已更新监听键为: {(_isFnKeyMode ? "Fn键" : _currentMonitoredKey.ToString())}");
                
                // 重新启动监听
                StartKeyboardMonitoring();
                _logger.LogInfo("已重新启动键盘监听");
                
                _logger.LogInfo($"========== 热键类型更新成功，当前监听: {(_isFnKeyMode ? "Fn键" : _currentMonitoredKey.ToString())} ==========");
            }
            catch (Exception ex)
            {
                _logger.LogError($"更新热键类型失败: {ex.Message}");
                
                // 更新失败时尝试恢复默认状态
                try
                {
                    _logger.LogInfo("尝试恢复默认热键状态");
                    _currentMonitoredKey = Key.RightCtrl;
                    _isFnKeyMode = false;
                    StartKeyboardMonitoring();
                    _logger.LogInfo("已恢复到默认热键状态");
                }
                catch (Exception restoreEx)
                {
                    _logger.LogError($"恢复默认热键状态失败: {restoreEx.Message}");
                }
            }
        }

        public void Dispose()
        {
            // All the work happens in Dispose(true); later calls do nothing because _disposed is
            // already set.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Active recordings are stopped before any listener is removed; audio stopped
                    // here is not transcribed and raises no events.
                    if (_isRecording)
                    {
                        StopRecording();
                    }
                    
                    if (_isAIAssistantRecording)
                    {
                        StopAIAssistantRecording();
                    }

                    // Teardown then removes timers and hooks, system hotkeys, the window message
                    // hook and the HwndSource, and finally closes the floating window.
                    StopKeyboardMonitoring();
                    _hotkeyManager?.UnregisterAllHotkeys();
                    _hwndSource?.RemoveHook(WindowMessageHandler);
                    _hwndSource?.Dispose();
                    _floatingWindow?.Close();
                    
                    // 清理低级键盘钩子
                    if (_keyboardHook != null)
                    {
                        // Detaching the handlers means the keyboard hook no longer calls into this
                        // disposed instance.
                        _keyboardHook.KeyDown -= OnKeyboardHookKeyDown;
                        _keyboardHook.KeyUp -= OnKeyboardHookKeyUp;
                    }
                    
                    // 清理低级鼠标钩子
                    if (_mouseHook != null)
                    {
                        _mouseHook.MiddleButtonDown -= OnMouseHookMiddleButtonDown;
                        _mouseHook.MiddleButtonUp -= OnMouseHookMiddleButtonUp;
                        // The mouse hook is disposed here after its handlers are removed;
                        // uninstalling already happened in StopKeyboardMonitoring.
                        _mouseHook.Dispose();
                    }
                }

                _disposed = true;
            }
        }


        /// <summary>
        /// 使用本地ASR进行语音识别
        /// </summary>
        /// <param name="audioFilePath">音频文件路径</param>
        /// <returns>识别结果文本</returns>
        private async Task<string> RecognizeWithLocalASR(string audioFilePath)
        {
            try
            {
                // Reads the whole file, passes the bytes to the local service and returns its
                // text. Both catch blocks show a modal dialog and return an empty string instead
                // of rethrowing.
                _logger.LogInfo($"[本地识别] 开始识别音频文件: {audioFilePath}");
                
                // 读取音频文件数据
                var audioData = await File.ReadAllBytesAsync(audioFilePath);
                
                // 调用本地ASR服务
                var resultText = await LocalASRService.Shared.RecognizeAudioAsync(audioData);
                
                _logger.LogInfo($"[本地识别] 识别完成: {resultText}");
                return resultText;
            }
            catch (LocalASRException ex)
            {
                // LocalASRException is caught before the general handler so that its ErrorType can
                // choose a specific message.
                _logger.LogError($"[本地识别] 识别失败 ({ex.ErrorType}): {ex.Message}");
                
                // 向用户显示友好的错误消息
                var errorMessage = GetUserFriendlyErrorMessage(ex.ErrorType);
                // Invoke waits for the delegate and MessageBox.Show waits for the user, so the
                // awaiting recognition stays suspended until the dialog is closed.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    System.Windows.MessageBox.Show(
                        errorMessage,
                        "本地识别失败",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }));
                
                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError($"[本地识别] 未知错误: {ex.Message}");
                
                // 向用户显示通用错误消息
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    System.Windows.MessageBox.Show(
                        "本地识别时发生未知错误，请查看日志获取详细信息。",
                        "本地识别失败",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                }));
                
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取用户友好的错误消息
        /// </summary>
        /// <param name="errorType"></param>
        /// <returns></returns>
        private string GetUserFriendlyErrorMessage(LocalASRErrorType errorType)
        {
            // Six error types have their own message; any other value gets the generic retry
            // message.
            switch (errorType)
            {
                case LocalASRErrorType.ModelNotFound:
                    return "本地识别模型未找到，请在设置中下载模型。";
                
                case LocalASRErrorType.ModelLoadFailed:
                    return "本地识别模型加载失败，请检查模型文件是否完整。";
                
                case LocalASRErrorType.AudioPreprocessFailed:
                    return "音频预处理失败，请检查音频文件是否有效。";
                
                case LocalASRErrorType.FeatureExtractionFailed:
                    return "特征提取失败，音频质量可能不佳。";
                
                case LocalASRErrorType.InferenceFailed:
                    return "模型推理失败，请尝试重新启动应用。";
                
                case LocalASRErrorType.DecodeFailed:
                    return "结果解码失败，词表文件可能损坏。";
                
                default:
                    return "本地识别失败，请稍后重试。";
            }
        }
    }
}
