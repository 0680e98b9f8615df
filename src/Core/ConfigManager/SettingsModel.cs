/*
 * Holds the application's user-editable settings as bindable properties and copies them to and
 * from two stores. Each setter stores a new value only when it differs from the current one, then
 * raises PropertyChanged, so bound views refresh only on real changes. A few properties are
 * aliases that share one backing field and announce both names. LoadFromConfig and SaveToConfig
 * move values through the ConfigManager singleton, partly via dedicated getters and setters and
 * partly via path keys. LoadFromStorage and SaveToStorage move a smaller set of values through the
 * key/value map that StorageManager reads and writes. Properties that a load does not assign keep
 * their current values.
 */
using System;
using System.Runtime.CompilerServices;

namespace selnetor.Core.ConfigManager
{
    /// <summary>
    /// 设置数据模型类
    /// </summary>
    public class SettingsModel : System.ComponentModel.INotifyPropertyChanged
    {
        // 声音设置
        private bool _enableSoundEffects = true;
        
        // 识别设置
        private string _recognitionLanguage = "default";
        /// <summary>
        /// The default is 30. This model accepts any int, including zero or negatives; the range
        /// check of 1 to 300 exists only in SettingsService.ApplySetting.
        /// </summary>
        private int _maxRecordingDuration = 30;
        private bool _enableVoiceActivityDetection = true;
        
        // 热键设置
        private HotkeyType _recordingHotkeyType = HotkeyType.RightCtrl;

        // 全局热键配置
        private string _globalHotkey = "RightCtrl";

        // 启动与托盘设置
        private bool _enableMiddleMouseRecording = false;
        /// <summary>
        /// LaunchAtLogin and its alias AutoStart share this field, so either property reads and
        /// writes the same value.
        /// </summary>
        private bool _launchAtLogin = false;
        private bool _minimizeToTray = true;
        
        // 识别设置
        private string _recognitionMode = "standard";
        
        // 热键设置
        private string _hotkeyConfig = "";
        private bool _hotkeyEnabled = true;
        
        // 音频设置
        private bool _soundEffectsEnabled = true;
        private string _audioDevice = "Default";
        
        // 显示设置
        private string _floatingWindowPosition = "TopRight";
        private bool _showFloatingWindow = true;
        /// <summary>
        /// Changes of 0.01 or less are dropped by the setter's tolerance check, so this value moves
        /// only in larger steps.
        /// </summary>
        private double _floatingWindowOpacity = 0.9;
        
        // 用户设置
        private bool _autoStart = false; // 保持向后兼容
        private bool _rememberCredentials = false;
        
        // 用户账户设置
        private string _userId = "";
        private string _userName = "";
        private string _savedUsername = "";
        
        // 调试设置
        private bool _enableDebugPopup = false;
        
        // 设备与输出设置
        private string _deviceId = "";
        /// <summary>
        /// Both language fields default to the literal "default". SettingsService.LoadSettings also
        /// sets OutputLanguage back to it whenever it is empty.
        /// </summary>
        private string _outputLanguage = "default";
        private string _recognitionLanguageCode = "default";

        // 增强设置
        private bool _enableOverOver = true;
        private string _overOverKeyType = "enter";

        // 助手设置
        private string _assistantHotkey = "CtrlShift";
        /// <summary>
        /// ConfigManager stores this as the text "true" or "false" rather than as a bool; see
        /// LoadFromConfig and SaveToConfig.
        /// </summary>
        private bool _aiAssistantMockMode = false;

        // 当前引擎
        private string _currentQasrType = "";

        // 本地ASR设置
        private bool _useLocalASR = false;
        /// <summary>
        /// LoadFromConfig passes the same literal as its fallback for the stored model id.
        /// </summary>
        private string _localModelId = "sensevoice";

        /// <summary>
        /// Raised synchronously on the thread that runs a setter, so every handler finishes before
        /// the assignment returns.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When called with no argument, CallerMemberName fills in the calling property's name.
        /// Setters that must also announce a second property pass that name explicitly with nameof.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call does nothing when no handler is attached.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 启用声音效果
        /// </summary>
        public bool EnableSoundEffects
        {
            get => _enableSoundEffects;
            set
            {
                // This equality guard means that reassigning the current value, as the load
                // methods often do, neither stores anything nor raises an event.
                if (_enableSoundEffects != value)
                {
                    _enableSoundEffects = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 识别语言
        /// </summary>
        public string RecognitionLanguage
        {
            get => _recognitionLanguage;
            set
            {
                // String inequality is ordinal and case-sensitive, so replacing "default" with
                // "Default" counts as a change and raises the event.
                if (_recognitionLanguage != value)
                {
                    _recognitionLanguage = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 最大录音时长（秒）
        /// </summary>
        public int MaxRecordingDuration
        {
            // The getter returns the stored value with no clamping. Any int written through the
            // setter, zero included, is kept as given.
            get => _maxRecordingDuration;
            set
            {
                if (_maxRecordingDuration != value)
                {
                    _maxRecordingDuration = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 启用语音活动检测
        /// </summary>
        public bool EnableVoiceActivityDetection
        {
            get => _enableVoiceActivityDetection;
            set
            {
                if (_enableVoiceActivityDetection != value)
                {
                    _enableVoiceActivityDetection = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 录音热键类型
        /// </summary>
        public HotkeyType RecordingHotkeyType
        {
            get => _recordingHotkeyType;
            set
            {
                // Setting the type directly leaves GlobalHotkey unchanged. Only GlobalHotkey's
                // setter keeps the two properties in step.
                if (_recordingHotkeyType != value)
                {
                    _recordingHotkeyType = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 全局热键（字符串形式）
        /// </summary>
        public string GlobalHotkey
        {
            get => _globalHotkey;
            set
            {
                if (_globalHotkey != value)
                {
                    _globalHotkey = value;
                    // 同时更新HotkeyType
                    _recordingHotkeyType = ParseHotkeyType(value);
                    // Two notifications follow because RecordingHotkeyType's backing field was
                    // written directly, bypassing its own setter. For example, "LeftAlt" yields
                    // LeftAlt, while "Ctrl+Shift+R" matches no case and yields RightCtrl.
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(RecordingHotkeyType));
                }
            }
        }

        /// <summary>
        /// 解析热键字符串为HotkeyType
        /// </summary>
        private HotkeyType ParseHotkeyType(string hotkeyString)
        {
            // Only the exact names that GetHotkeyString writes, including case, select a type.
            // Any other string, null included, maps to RightCtrl.
            switch (hotkeyString)
            {
                case "Fn":
                    return HotkeyType.Fn;
                case "RightCtrl":
                    return HotkeyType.RightCtrl;
                case "LeftCtrl":
                    return HotkeyType.LeftCtrl;
                case "CapsLock":
                    return HotkeyType.CapsLock;
                case "LeftAlt":
                    return HotkeyType.LeftAlt;
                case "RightAlt":
                    return HotkeyType.RightAlt;
                default:
                    return HotkeyType.RightCtrl;
            }
        }

        /// <summary>
        /// 获取热键字符串
        /// </summary>
        public string GetHotkeyString(HotkeyType hotkeyType)
        {
            // This is the inverse of ParseHotkeyType: each listed enum member maps to the exact
            // string that parses back to it. Any value not listed here falls back to "RightCtrl".
            switch (hotkeyType)
            {
                case HotkeyType.Fn:
                    return "Fn";
                case HotkeyType.RightCtrl:
                    return "RightCtrl";
                case HotkeyType.LeftCtrl:
                    return "LeftCtrl";
                case HotkeyType.CapsLock:
                    return "CapsLock";
                case HotkeyType.LeftAlt:
                    return "LeftAlt";
                case HotkeyType.RightAlt:
                    return "RightAlt";
                default:
                    return "RightCtrl";
            }
        }

        /// <summary>
        /// 启用中键录音
        /// </summary>
        public bool EnableMiddleMouseRecording
        {
            get => _enableMiddleMouseRecording;
            set
            {
                if (_enableMiddleMouseRecording != value)
                {
                    _enableMiddleMouseRecording = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 开机自启动
        /// </summary>
        public bool LaunchAtLogin
        {
            get => _launchAtLogin;
            set
            {
                if (_launchAtLogin != value)
                {
                    _launchAtLogin = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 开机自启动（别名，保持向后兼容）
        /// </summary>
        public bool AutoStart
        {
            // An alias of LaunchAtLogin over the same field. On a change it raises both names, so
            // bindings to either property refresh.
            get => _launchAtLogin;
            set
            {
                if (_launchAtLogin != value)
                {
                    _launchAtLogin = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(LaunchAtLogin));
                }
            }
        }

        /// <summary>
        /// 最小化到系统托盘
        /// </summary>
        public bool MinimizeToTray
        {
            get => _minimizeToTray;
            set
            {
                if (_minimizeToTray != value)
                {
                    _minimizeToTray = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 当前识别模式
        /// </summary>
        public string RecognitionMode
        {
            get => _recognitionMode;
            set
            {
                if (_recognitionMode != value)
                {
                    _recognitionMode = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 全局热键配置
        /// </summary>
        public string HotkeyConfig
        {
            get => _hotkeyConfig;
            set
            {
                if (_hotkeyConfig != value)
                {
                    _hotkeyConfig = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 热键是否启用
        /// </summary>
        public bool HotkeyEnabled
        {
            get => _hotkeyEnabled;
            set
            {
                if (_hotkeyEnabled != value)
                {
                    _hotkeyEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 音效是否启用（别名，保持向后兼容）
        /// </summary>
        public bool SoundEffectsEnabled
        {
            // An alias of EnableSoundEffects over the same field. On a change it raises both
            // names, so bindings to either property refresh.
            get => _enableSoundEffects;
            set
            {
                if (_enableSoundEffects != value)
                {
                    _enableSoundEffects = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(EnableSoundEffects));
                }
            }
        }

        /// <summary>
        /// 音频设备
        /// </summary>
        public string AudioDevice
        {
            get => _audioDevice;
            set
            {
                if (_audioDevice != value)
                {
                    _audioDevice = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 悬浮窗口位置
        /// </summary>
        public string FloatingWindowPosition
        {
            get => _floatingWindowPosition;
            set
            {
                if (_floatingWindowPosition != value)
                {
                    _floatingWindowPosition = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 显示悬浮窗口
        /// </summary>
        public bool ShowFloatingWindow
        {
            get => _showFloatingWindow;
            set
            {
                if (_showFloatingWindow != value)
                {
                    _showFloatingWindow = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 悬浮窗口透明度
        /// </summary>
        public double FloatingWindowOpacity
        {
            get => _floatingWindowOpacity;
            set
            {
                // A tolerance check replaces the plain != comparison, so only a change larger than
                // 0.01 is stored. Starting from 0.9, setting 0.905 is ignored and 0.92 is stored.
                // A NaN value never passes, because any comparison involving NaN is false.
                if (Math.Abs(_floatingWindowOpacity - value) > 0.01)
                {
                    _floatingWindowOpacity = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserId
        {
            get => _userId;
            set
            {
                if (_userId != value)
                {
                    _userId = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName
        {
            get => _userName;
            set
            {
                if (_userName != value)
                {
                    _userName = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 记住登录凭据
        /// </summary>
        public bool RememberCredentials
        {
            get => _rememberCredentials;
            set
            {
                if (_rememberCredentials != value)
                {
                    _rememberCredentials = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 保存的用户名
        /// </summary>
        public string SavedUsername
        {
            get => _savedUsername;
            set
            {
                if (_savedUsername != value)
                {
                    _savedUsername = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 调试弹窗
        /// </summary>
        public bool EnableDebugPopup
        {
            get => _enableDebugPopup;
            set
            {
                if (_enableDebugPopup != value)
                {
                    _enableDebugPopup = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 设备ID
        /// </summary>
        public string DeviceId
        {
            get => _deviceId;
            set
            {
                if (_deviceId != value)
                {
                    _deviceId = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 输出语言
        /// </summary>
        public string OutputLanguage
        {
            get => _outputLanguage;
            set
            {
                if (_outputLanguage != value)
                {
                    _outputLanguage = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 识别语言代码
        /// </summary>
        public string RecognitionLanguageCode
        {
            get => _recognitionLanguageCode;
            set
            {
                if (_recognitionLanguageCode != value)
                {
                    _recognitionLanguageCode = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 启用OverOver替换
        /// </summary>
        public bool EnableOverOver
        {
            get => _enableOverOver;
            set
            {
                if (_enableOverOver != value)
                {
                    _enableOverOver = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// OverOver按键类型
        /// </summary>
        public string OverOverKeyType
        {
            get => _overOverKeyType;
            set
            {
                if (_overOverKeyType != value)
                {
                    _overOverKeyType = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 助手热键
        /// </summary>
        public string AssistantHotkey
        {
            get => _assistantHotkey;
            set
            {
                if (_assistantHotkey != value)
                {
                    _assistantHotkey = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// AI助手Mock模式
        /// </summary>
        public bool AIAssistantMockMode
        {
            get => _aiAssistantMockMode;
            set
            {
                if (_aiAssistantMockMode != value)
                {
                    _aiAssistantMockMode = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 当前QASR类型
        /// </summary>
        public string CurrentQasrType
        {
            get => _currentQasrType;
            set
            {
                if (_currentQasrType != value)
                {
                    _currentQasrType = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 使用本地ASR
        /// </summary>
        public bool UseLocalASR
        {
            get => _useLocalASR;
            set
            {
                if (_useLocalASR != value)
                {
                    _useLocalASR = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 本地模型ID
        /// </summary>
        public string LocalModelId
        {
            get => _localModelId;
            set
            {
                if (_localModelId != value)
                {
                    _localModelId = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 从配置管理器加载设置
        /// </summary>
        public void LoadFromConfig()
        {
            // Every value is assigned through the public setters rather than the fields. Each
            // changed value therefore raises PropertyChanged, and the GlobalHotkey assignment also
            // refreshes RecordingHotkeyType.
            var manager = ConfigManager.Shared;
            DeviceId = manager.GetDeviceId();
            LaunchAtLogin = manager.GetLaunchAtLogin();
            UserId = manager.GetUserId();
            UserName = manager.GetUserName();
            // The stored start hotkey goes through the GlobalHotkey setter, so the parsed
            // HotkeyType follows it.
            GlobalHotkey = manager.GetShotKeyStart();
            EnableMiddleMouseRecording = manager.GetEnableMiddleMouseRecording();
            FloatingWindowPosition = manager.GetFloatingWindowPosition();
            EnableSoundEffects = manager.GetEnableSoundEffects();
            MaxRecordingDuration = manager.GetMaxRecordingDuration();
            OutputLanguage = manager.GetOutputLanguage();
            RecognitionLanguageCode = manager.GetRecognitionLanguageCode();
            EnableDebugPopup = manager.GetEnableDebugPopup();
            CurrentQasrType = manager.GetCurrentQasrType();
            EnableOverOver = manager.GetEnableOverOver();
            OverOverKeyType = manager.GetOverOverKeyType();

            // 助手设置
            AssistantHotkey = manager.GetValue<string>("/selnetor/hotkey/assistant_mode", "CtrlShift");
            // Mock mode is read as text and compared exactly. Only the lowercase "true" turns it
            // on, so "True" or "1" read as off.
            AIAssistantMockMode = manager.GetValue<string>("/selnetor/ai_assistant/mock_mode", "false") == "true";

            // 本地ASR设置
            UseLocalASR = manager.GetValue<bool>("/selnetor/local_asr/enabled", false);
            // Each GetValue call receives a fallback as its second argument, and these fallbacks
            // match the field initializers above.
            LocalModelId = manager.GetValue<string>("/selnetor/local_asr/model_id", "sensevoice");

            // 界面设置
            MinimizeToTray = manager.GetValue<bool>("/selnetor/ui/minimize_to_tray", true);
        }

        /// <summary>
        /// 保存设置到配置管理器
        /// </summary>
        public void SaveToConfig()
        {
            // Writes the same set of properties that LoadFromConfig reads, through the matching
            // ConfigManager setters and the same path keys.
            var manager = ConfigManager.Shared;
            manager.SetDeviceId(DeviceId);
            manager.SetLaunchAtLogin(LaunchAtLogin);
            manager.SetUserId(UserId);
            manager.SetUserName(UserName);
            manager.SetShotKeyStart(GlobalHotkey);
            manager.SetEnableMiddleMouseRecording(EnableMiddleMouseRecording);
            manager.SetFloatingWindowPosition(FloatingWindowPosition);
            manager.SetEnableSoundEffects(EnableSoundEffects);
            manager.SetMaxRecordingDuration(MaxRecordingDuration);
            manager.SetOutputLanguage(OutputLanguage);
            manager.SetRecognitionLanguageCode(RecognitionLanguageCode);
            manager.SetEnableDebugPopup(EnableDebugPopup);
            manager.SetCurrentQasrType(CurrentQasrType);
            manager.SetEnableOverOver(EnableOverOver);
            manager.SetOverOverKeyType(OverOverKeyType);

            // 助手设置
            manager.SetValue("/selnetor/hotkey/assistant_mode", AssistantHotkey);
            // Written as the lowercase text "true" or "false" to match the exact string test in
            // LoadFromConfig.
            manager.SetValue("/selnetor/ai_assistant/mock_mode", AIAssistantMockMode ? "true" : "false");

            // 本地ASR设置
            manager.SetValue("/selnetor/local_asr/enabled", UseLocalASR);
            manager.SetValue("/selnetor/local_asr/model_id", LocalModelId);

            // 界面设置
            manager.SetValue("/selnetor/ui/minimize_to_tray", MinimizeToTray);
        }

        /// <summary>
        /// 从Storage加载设置
        /// </summary>
        public void LoadFromStorage()
        {
            // Reads the storage map once and overrides a property only for keys that are present,
            // so absent keys leave current values in place. A null hotkey entry falls back to
            // "Ctrl+Shift+R", which ParseHotkeyType maps to RightCtrl.
            var storageManager = StorageManager.Shared;
            var config = storageManager.ReadAppConfig();

            // With an empty map nothing is assigned and no event is raised.
            if (config.Count == 0)
                return;

            // 设备设置
            if (config.ContainsKey("/selnetor/device/id"))
                DeviceId = config["/selnetor/device/id"]?.ToString() ?? "";
            
            // 启动设置
            if (config.ContainsKey("/selnetor/launch_at_login"))
                LaunchAtLogin = Convert.ToBoolean(config["/selnetor/launch_at_login"]);
            
            // 用户设置
            if (config.ContainsKey("/user/id"))
                UserId = config["/user/id"]?.ToString() ?? "";
            if (config.ContainsKey("/user/name"))
                UserName = config["/user/name"]?.ToString() ?? "";
            
            // 热键设置
            if (config.ContainsKey("/selnetor/hotkey/start"))
                GlobalHotkey = config["/selnetor/hotkey/start"]?.ToString() ?? "Ctrl+Shift+R";
            
            // Convert.ToBoolean accepts a bool, null (read as false) and the strings
            // "true"/"false" in any letter case. Any other string throws FormatException, which
            // propagates out of this method; properties assigned before that point have already
            // changed.
            if (config.ContainsKey("/selnetor/hotkey/middle_mouse_recording"))
                EnableMiddleMouseRecording = Convert.ToBoolean(config["/selnetor/hotkey/middle_mouse_recording"]);
            
            // 显示设置
            if (config.ContainsKey("/selnetor/floating_window/position"))
                FloatingWindowPosition = config["/selnetor/floating_window/position"]?.ToString() ?? "TopRight";
            
            // 音频设置
            if (config.ContainsKey("/audio/enable_sound_effects"))
                EnableSoundEffects = Convert.ToBoolean(config["/audio/enable_sound_effects"]);
            
            // The stored value is converted as it is, with no range check. A non-numeric string
            // throws.
            if (config.ContainsKey("/selnetor/audio/max_recording_duration"))
                MaxRecordingDuration = Convert.ToInt32(config["/selnetor/audio/max_recording_duration"]);
            
            // 语言设置
            if (config.ContainsKey("/selnetor/output/language"))
                OutputLanguage = config["/selnetor/output/language"]?.ToString() ?? "default";
            
            // Null entries for the string settings fall back to literals that match the field
            // defaults, not to the property's current value.
            if (config.ContainsKey("/selnetor/recognition/language_code"))
                RecognitionLanguageCode = config["/selnetor/recognition/language_code"]?.ToString() ?? "default";
            
            // 调试设置
            if (config.ContainsKey("/debug/popup-after-textinput"))
                EnableDebugPopup = Convert.ToBoolean(config["/debug/popup-after-textinput"]);

            // QASR设置
            if (config.ContainsKey("/selnetor/current_qasr_type"))
                CurrentQasrType = config["/selnetor/current_qasr_type"]?.ToString() ?? "";
        }

        /// <summary>
        /// 保存设置到Storage
        /// </summary>
        public void SaveToStorage()
        {
            // Starts from the map already in storage and overwrites only the keys this model owns,
            // so any other entries in that map are written back unchanged.
            var storageManager = StorageManager.Shared;
            var config = storageManager.ReadAppConfig();

            // 设备与用户设置
            config["/selnetor/device/id"] = DeviceId;
            // Values go into the map with their own types (bool, int, string). LoadFromStorage
            // converts them back through Convert.
            config["/selnetor/launch_at_login"] = LaunchAtLogin;
            config["/user/id"] = UserId;
            config["/user/name"] = UserName;
            
            // 热键设置
            config["/selnetor/hotkey/start"] = GlobalHotkey;
            config["/selnetor/hotkey/middle_mouse_recording"] = EnableMiddleMouseRecording;
            
            // 显示设置
            config["/selnetor/floating_window/position"] = FloatingWindowPosition;
            
            // 音频设置
            config["/audio/enable_sound_effects"] = EnableSoundEffects;
            config["/selnetor/audio/max_recording_duration"] = MaxRecordingDuration;
            
            // 语言设置
            config["/selnetor/output/language"] = OutputLanguage;
            config["/selnetor/recognition/language_code"] = RecognitionLanguageCode;
            
            // 调试设置
            config["/debug/popup-after-textinput"] = EnableDebugPopup;

            // QASR设置
            config["/selnetor/current_qasr_type"] = CurrentQasrType;

            // The map is written once, at the end. If ReadAppConfig or anything before this line
            // throws, nothing reaches storage.
            storageManager.WriteAppConfig(config);
        }
    }
}
