/*
 * A process-wide key-value store for application settings, held in memory as a dictionary and
 * mirrored to a JSON file at Storage/Config/app.json under the application's base directory. The
 * singleton reads that file once, on first access to Shared; after that each change updates the
 * dictionary and rewrites the whole file, all under one lock. Typed getters all go through
 * GetValue, which converts whatever Json.NET produced back to the requested type or returns a
 * caller default, and typed setters all go through SetValue. SettingsKeys constants, a
 * SettingsModel snapshot, per-setting accessors and JSON export, import, backup and restore
 * helpers all work on that same dictionary. File and conversion failures are logged and swallowed,
 * except in ExportSettingsToFile and ImportSettingsFromFile, which let them reach the caller.
 */
using Newtonsoft.Json;
using System;

using System.Collections.Generic;
using System.IO;

using System.Text;
using selnetor.Utils.Logger;

namespace selnetor.Core.ConfigManager
{
    /// <summary>
    /// 配置管理器
    /// 负责参数的加载和存储
    /// </summary>
    public class ConfigManager
    {
        #region 配置键值定义

        /// <summary>
        /// 设置键值常量定义
        /// </summary>
        public static class SettingsKeys
        {
            /// <summary>设备ID配置键</summary>
            public const string DeviceId = "/selnetor/device/id";

            /// <summary>开机自启配置键</summary>
            public const string LaunchAtLogin = "/selnetor/launch_at_login";

            /// <summary>自动启动配置键</summary>
            public const string AutoStart = "/selnetor/auto_start";

            /// <summary>用户账号ID配置键</summary>
            public const string UserId = "/user/id";

            /// <summary>用户名配置键</summary>
            public const string UserName = "/user/name";

            /// <summary>用户手机号配置键</summary>
            public const string UserPhone = "/user/phone";

            /// <summary>JWT令牌配置键</summary>
            public const string JWT = "/user/jwt";

            /// <summary>上次登录时间配置键</summary>
            public const string LastLoginTime = "/user/last_login_time";

            /// <summary>启动热键配置键</summary>
            public const string ShotkeyStart = "/selnetor/hotkey/start";

            /// <summary>当前QASR类型配置键</summary>
            public const string CurrentQASRType = "/selnetor/current_qasr_type";

            /// <summary>悬浮窗位置配置键</summary>
            public const string FloatingWindowPosition = "/selnetor/floating_window/position";

            /// <summary>悬浮窗样式配置键</summary>
            public const string FloatingWindowStyle = "/selnetor/floating_window/style";

            /// <summary>音频比特率配置键</summary>
            public const string AudioBitRate = "/audio/bit_rate";

            /// <summary>音频文件类型配置键</summary>
            public const string AudioFileType = "/audio/file_type";

            /// <summary>启用音效配置键</summary>
            public const string EnableSoundEffects = "/audio/enable_sound_effects";

            /// <summary>最大录音时长配置键</summary>
            public const string MaxRecordingDuration = "/selnetor/audio/max_recording_duration";

            /// <summary>选择的音频输入ID配置键</summary>
            public const string SelectedAudioInputId = "/selnetor/audio/selected_input_device_id";

            /// <summary>音频设备配置键</summary>
            public const string AudioDevice = "/selnetor/audio/device";

            /// <summary>选择的键盘ID配置键</summary>
            public const string SelectedKeyboardId = "/selnetor/keyboard/selected_device_id";

            /// <summary>输出语言配置键</summary>
            public const string OutputLanguage = "/selnetor/output/language";

            /// <summary>识别语言配置键</summary>
            public const string RecognitionLanguage = "/selnetor/recognition/language";

            /// <summary>识别模式配置键</summary>
            public const string RecognitionMode = "/selnetor/recognition/mode";

            /// <summary>是否使用实时识别配置键</summary>
            public const string UseRealtimeRecognition = "/selnetor/recognition/realtime";

            /// <summary>启动时最小化到托盘配置键</summary>
            public const string MinimizeToTray = "/selnetor/ui/minimize_to_tray";

            /// <summary>热键启用配置键</summary>
            public const string HotkeyEnabled = "/selnetor/hotkey/enabled";

            /// <summary>语音活动检测启用配置键</summary>
            public const string EnableVoiceActivityDetection = "/selnetor/audio/vad_enabled";

            /// <summary>调试弹出提醒配置键</summary>
            public const string DebugPopupAlertAfterTextInput = "/debug/popup-after-textinput";

            /// <summary>是否已显示首次引导配置键</summary>
            public const string HasShownOnboarding = "/selnetor/onboarding/has_shown";

            // 向后兼容的旧键（用于迁移）
            [Obsolete("Use JWT instead")]
            public const string JwtToken = "jwt_token";

            /// <summary>
            /// Obsolete makes every use of this bare, slash-less key string raise a compiler
            /// warning that names the replacement constant.
            /// </summary>
            [Obsolete("Use UserId instead")]
            public const string UserIdLegacy = "user_id";

            /// <summary>
            /// Same treatment as the two legacy keys above; the string has no leading slash, so it
            /// is a different dictionary entry from UserPhone.
            /// </summary>
            [Obsolete("Use UserPhone instead")]
            public const string PhoneNumber = "phone_number";

            #region 嵌套静态类

            /// <summary>
            /// AI助手配置键常量
            /// </summary>
            public static class AIAssistant
            {
                /// <summary>AI助手热键</summary>
                public const string ASSISTANT_HOTKEY = "/selnetor/hotkey/assistant_mode";

                /// <summary>AI助手模拟模式</summary>
                public const string MOCK_MODE = "/selnetor/ai_assistant/mock_mode";
            }

            /// <summary>
            /// 音频设置配置键常量
            /// </summary>
            public static class Audio
            {
                /// <summary>音频比特率</summary>
                public const string BITRATE = "/audio/bit_rate";

                /// <summary>音频文件类型</summary>
                public const string FILE_TYPE = "/audio/file_type";

                /// <summary>启用按键音效</summary>
                public const string ENABLE_SOUND_EFFECTS = "/audio/enable_sound_effects";

                /// <summary>最大录音时长（秒）</summary>
                public const string MAX_RECORDING_DURATION = "/selnetor/audio/max_recording_duration";

                /// <summary>选择的音频输入设备ID</summary>
                public const string SELECTED_AUDIO_INPUT_ID = "/selnetor/audio/selected_input_device_id";

                /// <summary>当前QASR类型</summary>
                public const string CURRENT_QASR_TYPE = "/selnetor/current_qasr_type";
            }

            /// <summary>
            /// 调试配置键常量
            /// </summary>
            public static class Debug
            {
                /// <summary>启用调试弹出提醒</summary>
                public const string ENABLE_DEBUG_POPUP = "/debug/popup-after-textinput";
            }

            /// <summary>
            /// 设备配置键常量
            /// </summary>
            public static class Device
            {
                /// <summary>设备ID</summary>
                public const string DEVICEID = "/selnetor/device/id";

                /// <summary>选择的键盘设备ID</summary>
                public const string SELECTED_KEYBOARD_ID = "/selnetor/keyboard/selected_device_id";
            }

            /// <summary>
            /// 悬浮窗配置键常量
            /// </summary>
            public static class FloatingWindow
            {
                /// <summary>悬浮窗位置</summary>
                public const string POSITION = "/selnetor/floating_window/position";

                /// <summary>悬浮窗样式</summary>
                public const string STYLE = "/selnetor/floating_window/style";
            }

            /// <summary>
            /// 热键配置键常量
            /// </summary>
            public static class Hotkey
            {
                /// <summary>启动热键</summary>
                public const string SHOTKEY_START = "/selnetor/hotkey/start";

                /// <summary>启用长摁滚轮键录音</summary>
                public const string ENABLE_MIDDLE_MOUSE = "/selnetor/hotkey/middle_mouse_recording";
            }

            /// <summary>
            /// 语言配置键常量
            /// </summary>
            public static class Language
            {
                /// <summary>输出语言</summary>
                public const string OUTPUT_LANGUAGE = "/selnetor/output/language";

                /// <summary>识别语言代码</summary>
                public const string RECOGNITION_LANGUAGE_CODE = "/selnetor/recognition/language_code";
            }

            /// <summary>
            /// 本地ASR配置键常量
            /// </summary>
            public static class LocalASR
            {
                /// <summary>是否启用本地ASR</summary>
                public const string USE_LOCAL_ASR = "/selnetor/local_asr/enabled";

                /// <summary>当前使用的模型ID</summary>
                public const string LOCAL_MODEL_ID = "/selnetor/local_asr/model_id";

                /// <summary>模型存储路径</summary>
                public const string LOCAL_MODEL_PATH = "/selnetor/local_asr/model_path";
            }

            /// <summary>
            /// OverOver配置键常量
            /// </summary>
            public static class OverOver
            {
                /// <summary>是否启用OverOver</summary>
                public const string ENABLE_OVER_OVER = "/selnetor/over_over/enable";

                /// <summary>OverOver按键类型</summary>
                public const string OVER_OVER_KEY_TYPE = "/selnetor/over_over/key_type";
            }

            /// <summary>
            /// 系统配置键常量
            /// </summary>
            public static class System
            {
                /// <summary>开机自启</summary>
                public const string LAUNCH_AT_LOGIN = "/selnetor/launch_at_login";
            }

            /// <summary>
            /// 腾讯云配置键常量
            /// </summary>
            public static class TencentCloud
            {
                /// <summary>腾讯云应用ID</summary>
                public const string APP_ID = "/tencent_cloud/app_id";

                /// <summary>腾讯云密钥ID</summary>
                public const string SECRET_ID = "/tencent_cloud/secret_id";

                /// <summary>腾讯云密钥密码</summary>
                public const string SECRET_KEY = "/tencent_cloud/secret_key";
            }

            /// <summary>
            /// 文本修正配置键常量
            /// </summary>
            public static class TextCorrection
            {
                /// <summary>文本修正启用状态</summary>
                public const string ENABLED = "/selnetor/text_correction/enabled";
            }

            /// <summary>
            /// 用户认证配置键常量
            /// </summary>
            public static class UserAuth
            {
                /// <summary>账号ID</summary>
                public const string USERID = "/user/id";

                /// <summary>用户名</summary>
                public const string USERNAME = "/user/name";

                /// <summary>用户电话号码</summary>
                public const string USERPHONE = "/user/phone";

                /// <summary>账号Token</summary>
                public const string JWT = "/user/jwt";
            }

            #endregion 嵌套静态类
        }

        #endregion 配置键值定义

        #region 单例模式

        /// <summary>
        /// Lazy in its default thread-safe mode builds the instance once, even under concurrent
        /// first access. An exception thrown by the constructor would be cached and rethrown on
        /// every later access to Shared.
        /// </summary>
        private static readonly Lazy<ConfigManager> _instance =
            new Lazy<ConfigManager>(() => new ConfigManager());

        /// <summary>
        /// 获取ConfigManager的单例实例
        /// </summary>
        public static ConfigManager Shared => _instance.Value;

        #endregion 单例模式

        #region 私有字段

        // 线程安全锁对象
        private readonly object _lock = new object();

        /// <summary>
        /// Fixed for the life of the process; every load and save uses this one file.
        /// </summary>
        private readonly string _configPath;
        private readonly ILogger _logger;
        /// <summary>
        /// Replaced wholesale by LoadSettings during construction; afterwards it is read and
        /// changed only while _lock is held, because Dictionary is not safe for concurrent reads
        /// and writes.
        /// </summary>
        private Dictionary<string, object> _settings;

        // 默认配置值
        private const string DEFAULT_APP_ID = "YOUR_TENCENT_CLOUD_APP_ID";

        /// <summary>
        /// These placeholder strings are returned by the TencentCloud getters only while no value
        /// is stored under their keys; they are never written to the file.
        /// </summary>
        private const string DEFAULT_SECRET_ID = "YOUR_TENCENT_CLOUD_SECRET_ID";
        private const string DEFAULT_SECRET_KEY = "YOUR_TENCENT_CLOUD_SECRET_KEY";

        #endregion 私有字段

        #region 构造函数

        /// <summary>
        /// 私有构造函数，防止外部创建实例
        /// </summary>
        private ConfigManager()
        {
            // BaseDirectory is the application's folder rather than the working directory, so the
            // file location does not depend on where the process was started.
            _configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                      "Storage", "Config", "app.json");
            _logger = LoggerFactory.GetLogger("ConfigManager");
            // Starts empty so the field is never null; LoadSettings assigns a new dictionary on
            // every one of its paths anyway.
            _settings = new Dictionary<string, object>();

            // 确保配置目录存在
            try
            {
                // CreateDirectory also creates missing parent folders and does nothing when the
                // folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(_configPath));
            }
            catch (Exception ex)
            {
                // A write-protected base directory still reads an existing file; saves then fail
                // and are only logged.
                _logger.LogError($"创建配置目录失败: {ex.Message}");
            }

            // 加载配置
            LoadSettings();
        }

        #endregion 构造函数

        #region 公共方法

        /// <summary>
        /// 获取配置值
        /// </summary>
        /// <typeparam name="T">值类型</typeparam>
        /// <param name="key">配置键</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns>配置值</returns>
        public T GetValue<T>(string key, T defaultValue = default(T))
        {
            // The lock keeps a concurrent SetValue or RemoveValue from changing the dictionary
            // while it is being read.
            lock (_lock)
            {
                // A null key makes TryGetValue throw ArgumentNullException here, outside the try,
                // so it reaches the caller instead of returning the default.
                if (_settings.TryGetValue(key, out var value))
                {
                    try
                    {
                        // Fast path for values stored in this session with the same type, such as
                        // a bool written by SetBool and read by GetBool.
                        if (value is T typedValue)
                        {
                            return typedValue;
                        }
                        // After a reload Json.NET hands back integers as long and decimals as
                        // double, so GetInt on a stored 16000 sees a long and converts it here.
                        // Traces: double 3.7 read as int gives 4 (rounding to nearest, halves to
                        // even); long 3000000000 read as int throws OverflowException; string
                        // "true" read as bool gives true, "yes" throws FormatException. A stored
                        // null yields null for reference types, so GetString returns null rather
                        // than its default, and throws for value types. Nested JSON objects or
                        // arrays come back as Json.NET tokens and fail unless T matches them.
                        return (T)Convert.ChangeType(value, typeof(T));
                    }
                    catch (Exception ex)
                    {
                        // Only the read falls back; the unconvertible entry stays in the
                        // dictionary and in the file.
                        _logger.LogError($"配置值类型转换失败: {key} - {ex.Message}");
                        return defaultValue;
                    }
                }
                // An absent key returns the default without storing it, so the file keeps no
                // record of defaults.
                return defaultValue;
            }
        }

        /// <summary>
        /// 设置配置值
        /// </summary>
        /// <param name="key">配置键</param>
        /// <param name="value">配置值</param>
        public void SetValue(string key, object value)
        {
            // Updating memory and writing the file inside one lock keeps the file order the same
            // as the order of changes in memory.
            lock (_lock)
            {
                // The object is kept as passed in, boxed for value types, and null values are
                // accepted; only a null key throws.
                _settings[key] = value;
                // SaveSettings swallows its own errors, so the new value stays in memory even when
                // the disk write fails, and this method does not report it.
                SaveSettings();
            }
        }

        /// <summary>
        /// 获取所有设置（简化版）
        /// </summary>
        public SettingsModel GetSettings()
        {
            // Each getter takes the lock separately, so another thread can change values between
            // these reads and the snapshot is not atomic. The flat and nested constants that hold
            // the same string address one entry; for example, Audio.ENABLE_SOUND_EFFECTS and
            // EnableSoundEffects are the same key. Defaults here apply only to absent keys.
            return new SettingsModel
            {
                EnableSoundEffects = GetBool(SettingsKeys.Audio.ENABLE_SOUND_EFFECTS, true),
                RecognitionLanguage = GetString(SettingsKeys.RecognitionLanguage, "zh"),
                MaxRecordingDuration = GetInt(SettingsKeys.Audio.MAX_RECORDING_DURATION, 30),
                EnableVoiceActivityDetection = GetBool(SettingsKeys.EnableVoiceActivityDetection, true),
                LaunchAtLogin = GetBool(SettingsKeys.LaunchAtLogin, false),
                RecognitionMode = GetString(SettingsKeys.RecognitionMode, "standard"),
                HotkeyConfig = GetString(SettingsKeys.ShotkeyStart, ""),
                HotkeyEnabled = GetBool(SettingsKeys.HotkeyEnabled, true),
                AudioDevice = GetString(SettingsKeys.AudioDevice, "Default"),
                MinimizeToTray = GetBool(SettingsKeys.MinimizeToTray, true),
                RememberCredentials = GetBool("RememberCredentials", false),
                SavedUsername = GetString("SavedUsername", "")
            };
        }

        /// <summary>
        /// 更新所有设置（简化版）
        /// </summary>
        public void UpdateSettings(Action<SettingsModel> updateAction)
        {
            // Read-modify-write with no lock held across it: a change made by another thread
            // between this read and the setters below is overwritten with this snapshot's value.
            var settings = GetSettings();
            // An exception thrown by the callback propagates before anything is written, leaving
            // stored settings untouched.
            updateAction(settings);

            // 保存回配置
            SetBool(SettingsKeys.Audio.ENABLE_SOUND_EFFECTS, settings.EnableSoundEffects);
            // Every field is written back even when the callback left it alone, so a key that was
            // absent gets its getter default stored from now on.
            SetString(SettingsKeys.RecognitionLanguage, settings.RecognitionLanguage);
            SetInt(SettingsKeys.Audio.MAX_RECORDING_DURATION, settings.MaxRecordingDuration);
            SetBool(SettingsKeys.EnableVoiceActivityDetection, settings.EnableVoiceActivityDetection);
            SetBool(SettingsKeys.LaunchAtLogin, settings.LaunchAtLogin);
            SetString(SettingsKeys.RecognitionMode, settings.RecognitionMode);
            SetString(SettingsKeys.ShotkeyStart, settings.HotkeyConfig);
            SetBool(SettingsKeys.HotkeyEnabled, settings.HotkeyEnabled);
            SetString(SettingsKeys.AudioDevice, settings.AudioDevice);
            SetBool(SettingsKeys.MinimizeToTray, settings.MinimizeToTray);
            // These two entries use bare keys without a leading slash, distinct from every
            // SettingsKeys constant.
            SetBool("RememberCredentials", settings.RememberCredentials);
            SetString("SavedUsername", settings.SavedUsername);

            // Each of the twelve setters above has already rewritten the file; this call writes
            // the same content once more.
            SaveSettings();
        }

        /// <summary>
        /// 保存设置
        /// </summary>
        public void SaveSettings(SettingsModel settings)
        {
            // A null model is ignored without logging.
            if (settings == null) return;

            // Writes ten fields; the RememberCredentials and SavedUsername entries keep whatever
            // they held. Each setter saves on its own, so a concurrent reader can see some fields
            // new and others old.
            SetBool(SettingsKeys.Audio.ENABLE_SOUND_EFFECTS, settings.EnableSoundEffects);
            SetString(SettingsKeys.RecognitionLanguage, settings.RecognitionLanguage);
            SetInt(SettingsKeys.Audio.MAX_RECORDING_DURATION, settings.MaxRecordingDuration);
            SetBool(SettingsKeys.EnableVoiceActivityDetection, settings.EnableVoiceActivityDetection);
            SetBool(SettingsKeys.LaunchAtLogin, settings.LaunchAtLogin);
            SetString(SettingsKeys.RecognitionMode, settings.RecognitionMode);
            SetString(SettingsKeys.ShotkeyStart, settings.HotkeyConfig);
            SetBool(SettingsKeys.HotkeyEnabled, settings.HotkeyEnabled);
            SetString(SettingsKeys.AudioDevice, settings.AudioDevice);
            SetBool(SettingsKeys.MinimizeToTray, settings.MinimizeToTray);

            SaveSettings();
        }

        /// <summary>
        /// 删除配置项
        /// </summary>
        /// <param name="key">配置键</param>
        public void RemoveValue(string key)
        {
            lock (_lock)
            {
                // Remove returns false for an absent key, so removing a missing key never touches
                // the file.
                if (_settings.Remove(key))
                {
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// 检查配置键是否存在
        /// </summary>
        /// <param name="key">配置键</param>
        /// <returns>是否存在</returns>
        public bool ContainsKey(string key)
        {
            lock (_lock)
            {
                // True also when the key holds a null value, in which case GetString returns null
                // rather than its default.
                return _settings.ContainsKey(key);
            }
        }

        /// <summary>
        /// 清空所有配置
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                // Clearing then saving writes an empty JSON object to the file, so the defaults
                // return on the next load as well.
                _settings.Clear();
                SaveSettings();
            }
        }

        #endregion 公共方法

        #region 私有方法

        /// <summary>
        /// 加载配置
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                // A missing file is the normal first-run case; nothing is written until the first
                // change.
                if (File.Exists(_configPath))
                {
                    var jsonContent = File.ReadAllText(_configPath, Encoding.UTF8);
                    // A file whose content is the JSON literal null deserializes to null, which
                    // the fallback turns into an empty dictionary. Value types come back from
                    // Json.NET's own mapping (long, double, bool, string, tokens), not the types
                    // originally stored, which is why GetValue converts.
                    _settings = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonContent)
                                ?? new Dictionary<string, object>();
                    _logger.LogInfo($"配置加载成功，共 {_settings.Count} 项配置");
                }
                else
                {
                    _settings = new Dictionary<string, object>();
                    _logger.LogInfo("配置文件不存在，使用默认配置");
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON or a read error leaves an empty dictionary while the old file
                // stays on disk until the next save, which overwrites it with only what the
                // dictionary then holds.
                _logger.LogError($"配置加载失败: {ex.Message}");
                _settings = new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// 保存配置
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                // The lock is reentrant, so the setters that call this while holding it go on.
                lock (_lock)
                {
                    var jsonContent = JsonConvert.SerializeObject(_settings, Formatting.Indented);
                    // WriteAllText truncates and rewrites the whole file on each save.
                    File.WriteAllText(_configPath, jsonContent, Encoding.UTF8);
                }
                _logger.LogDebug("配置保存成功");
            }
            catch (Exception ex)
            {
                // Failures such as a read-only folder are logged only; callers get no signal.
                _logger.LogError($"配置保存失败: {ex.Message}");
            }
        }

        #endregion 私有方法

        #region ASR服务相关配置

        /// <summary>
        /// 获取JWT令牌
        /// </summary>
        /// <returns>JWT令牌字符串，如果不存在则返回null</returns>
        public string GetJWTToken()
        {
            // Returns null when no token is stored, since the default for string is null here.
            return GetValue<string>(SettingsKeys.JWT);
        }

        /// <summary>
        /// 设置JWT令牌
        /// </summary>
        /// <param name="token">JWT令牌字符串，传入null或空字符串将删除令牌</param>
        public void SetJWTToken(string token)
        {
            // Both null and the empty string remove the entry; a whitespace-only token is stored
            // as given.
            if (string.IsNullOrEmpty(token))
            {
                RemoveValue(SettingsKeys.JWT);
                return;
            }

            SetValue(SettingsKeys.JWT, token);
        }

        /// <summary>
        /// 清除用户相关配置
        /// </summary>
        public void ClearUserSettings()
        {
            // Each removal takes the lock separately and writes the file only if its key existed,
            // so another thread can observe the user entries partly cleared.
            RemoveValue(SettingsKeys.JWT);
            RemoveValue(SettingsKeys.UserId);
            RemoveValue(SettingsKeys.UserName);
            RemoveValue(SettingsKeys.UserPhone);
            _logger.LogInfo("用户配置已清除");
        }

        #endregion ASR服务相关配置

        #region 扩展配置方法

        /// <summary>
        /// 获取字符串配置值
        /// </summary>
        public string GetString(string key, string defaultValue = "")
        {
            // The default is returned only for an absent key or a failed conversion; a key that
            // holds null returns null.
            return GetValue<string>(key, defaultValue);
        }

        /// <summary>
        /// 获取整数配置值
        /// </summary>
        public int GetInt(string key, int defaultValue = 0)
        {
            // A value reloaded from the file is a long and is narrowed here; one outside the int
            // range falls back to the default.
            return GetValue<int>(key, defaultValue);
        }

        /// <summary>
        /// 获取布尔配置值
        /// </summary>
        public bool GetBool(string key, bool defaultValue = false)
        {
            // Reloaded JSON booleans are already bool; a string is parsed with Boolean.Parse
            // rules, so only "true" or "false" in any case succeed.
            return GetValue<bool>(key, defaultValue);
        }

        /// <summary>
        /// 获取浮点数配置值
        /// </summary>
        public float GetFloat(string key, float defaultValue = 0.0f)
        {
            // Values reloaded from the file arrive as double, or long for whole numbers, and are
            // converted to float here.
            return GetValue<float>(key, defaultValue);
        }

        /// <summary>
        /// 获取双精度浮点数配置值
        /// </summary>
        public double GetDouble(string key, double defaultValue = 0.0)
        {
            return GetValue<double>(key, defaultValue);
        }

        /// <summary>
        /// 设置字符串配置值
        /// </summary>
        public void SetString(string key, string value)
        {
            SetValue(key, value);
        }

        /// <summary>
        /// 设置整数配置值
        /// </summary>
        public void SetInt(string key, int value)
        {
            // Stored as a boxed int for this session; after the next load the same entry is a
            // long, and GetInt converts it back.
            SetValue(key, value);
        }

        /// <summary>
        /// 设置布尔配置值
        /// </summary>
        public void SetBool(string key, bool value)
        {
            SetValue(key, value);
        }

        /// <summary>
        /// 设置浮点数配置值
        /// </summary>
        public void SetFloat(string key, float value)
        {
            // A float stays a float in memory until reload; from the file it returns as a double
            // and GetFloat converts it.
            SetValue(key, value);
        }

        /// <summary>
        /// 设置双精度浮点数配置值
        /// </summary>
        public void SetDouble(string key, double value)
        {
            SetValue(key, value);
        }

        #endregion 扩展配置方法

        #region 前端兼容配置方法

        /// <summary>设备ID</summary>
        public string GetDeviceId() => GetString(SettingsKeys.DeviceId, "");

        /// <summary>
        /// Each setter in this region saves to disk at once through SetValue; each getter's default
        /// is used only while its key is absent and is never written.
        /// </summary>
        public void SetDeviceId(string deviceId) => SetString(SettingsKeys.DeviceId, deviceId);

        /// <summary>开机自启</summary>
        public bool GetLaunchAtLogin() => GetBool(SettingsKeys.LaunchAtLogin, false);

        public void SetLaunchAtLogin(bool enabled) => SetBool(SettingsKeys.LaunchAtLogin, enabled);

        /// <summary>用户名</summary>
        public string GetUserName() => GetString(SettingsKeys.UserName, "");

        public void SetUserName(string userName) => SetString(SettingsKeys.UserName, userName);

        /// <summary>用户电话</summary>
        public string GetUserPhone() => GetString(SettingsKeys.UserPhone, "");

        public void SetUserPhone(string phone) => SetString(SettingsKeys.UserPhone, phone);

        /// <summary>启动热键</summary>
        public string GetShotkeyStart() => GetString(SettingsKeys.ShotkeyStart, "RightCtrl");

        /// <summary>
        /// The string is stored as given; GetRecordingHotkeyType maps anything it does not
        /// recognise to RightCtrl.
        /// </summary>
        public void SetShotkeyStart(string hotkey) => SetString(SettingsKeys.ShotkeyStart, hotkey);

        /// <summary>当前QASR类型</summary>
        public string GetCurrentQASRType() => GetString(SettingsKeys.CurrentQASRType, "whisper");

        /// <summary>
        /// Only the exact, case-sensitive value "local" changes what UseRealtimeRecognition
        /// returns.
        /// </summary>
        public void SetCurrentQASRType(string qasrType) => SetString(SettingsKeys.CurrentQASRType, qasrType);

        /// <summary>悬浮窗位置</summary>
        public string GetFloatingWindowPosition() => GetString(SettingsKeys.FloatingWindowPosition, "BottomCenter");

        public void SetFloatingWindowPosition(string position) => SetString(SettingsKeys.FloatingWindowPosition, position);

        /// <summary>悬浮窗样式</summary>
        public string GetFloatingWindowStyle() => GetString(SettingsKeys.FloatingWindowStyle, "default");

        public void SetFloatingWindowStyle(string style) => SetString(SettingsKeys.FloatingWindowStyle, style);

        /// <summary>音频比特率</summary>
        public int GetAudioBitRate() => GetInt(SettingsKeys.Audio.BITRATE, 16000);

        /// <summary>
        /// Read back with a default of 16000 while no value is stored.
        /// </summary>
        public void SetAudioBitRate(int bitRate) => SetInt(SettingsKeys.Audio.BITRATE, bitRate);

        /// <summary>音频文件类型</summary>
        public string GetAudioFileType() => GetString(SettingsKeys.Audio.FILE_TYPE, "wav");

        public void SetAudioFileType(string fileType) => SetString(SettingsKeys.Audio.FILE_TYPE, fileType);

        /// <summary>启用音效</summary>
        public bool GetEnableSoundEffects() => GetBool(SettingsKeys.Audio.ENABLE_SOUND_EFFECTS, true);

        public void SetEnableSoundEffects(bool enabled) => SetBool(SettingsKeys.Audio.ENABLE_SOUND_EFFECTS, enabled);

        /// <summary>最大录音时长</summary>
        public int GetMaxRecordingDuration() => GetInt(SettingsKeys.Audio.MAX_RECORDING_DURATION, 50);

        /// <summary>
        /// The duration is not range-checked; zero or negative values are stored as passed.
        /// </summary>
        public void SetMaxRecordingDuration(int duration) => SetInt(SettingsKeys.Audio.MAX_RECORDING_DURATION, duration);

        /// <summary>选择的音频输入ID</summary>
        public string GetSelectedAudioInputId() => GetString(SettingsKeys.Audio.SELECTED_AUDIO_INPUT_ID, "");

        /// <summary>
        /// An empty default means no input device has been chosen.
        /// </summary>
        public void SetSelectedAudioInputId(string deviceId) => SetString(SettingsKeys.Audio.SELECTED_AUDIO_INPUT_ID, deviceId);

        /// <summary>选择的键盘ID</summary>
        public string GetSelectedKeyboardId() => GetString(SettingsKeys.Device.SELECTED_KEYBOARD_ID, "");

        public void SetSelectedKeyboardId(string deviceId) => SetString(SettingsKeys.Device.SELECTED_KEYBOARD_ID, deviceId);

        /// <summary>输出语言</summary>
        public string GetOutputLanguage() => GetString(SettingsKeys.Language.OUTPUT_LANGUAGE, "simplified");

        /// <summary>
        /// Stored under the nested Language key, which holds the same string as the flat
        /// OutputLanguage constant.
        /// </summary>
        public void SetOutputLanguage(string language) => SetString(SettingsKeys.Language.OUTPUT_LANGUAGE, language);

        /// <summary>识别语言代码</summary>
        public string GetRecognitionLanguageCode() => GetString(SettingsKeys.Language.RECOGNITION_LANGUAGE_CODE, "default");

        /// <summary>
        /// This key ends in language_code and so is a separate entry from
        /// SettingsKeys.RecognitionLanguage, which GetSettings reads.
        /// </summary>
        public void SetRecognitionLanguageCode(string languageCode) => SetString(SettingsKeys.Language.RECOGNITION_LANGUAGE_CODE, languageCode);

        /// <summary>调试弹出提醒</summary>
        public bool GetDebugPopupAlertAfterTextInput() => GetBool(SettingsKeys.Debug.ENABLE_DEBUG_POPUP, false);

        public void SetDebugPopupAlertAfterTextInput(bool enabled) => SetBool(SettingsKeys.Debug.ENABLE_DEBUG_POPUP, enabled);

        /// <summary>首次引导显示状态</summary>
        public bool GetHasShownOnboarding() => GetBool(SettingsKeys.HasShownOnboarding, false);

        public void SetHasShownOnboarding(bool hasShown) => SetBool(SettingsKeys.HasShownOnboarding, hasShown);

        /// <summary>长摁滚轮键录音开关</summary>
        public bool GetEnableMiddleMouseRecording() => GetBool(SettingsKeys.Hotkey.ENABLE_MIDDLE_MOUSE, false);

        /// <summary>
        /// Uses the nested Hotkey constant, which has no flat equivalent in SettingsKeys.
        /// </summary>
        public void SetEnableMiddleMouseRecording(bool enabled) => SetBool(SettingsKeys.Hotkey.ENABLE_MIDDLE_MOUSE, enabled);

        /// <summary>
        /// The getter derives its answer from the stored QASR type; the setter writes its own
        /// boolean key.
        /// </summary>
        public bool UseRealtimeRecognition
        {
            get
            {
                // With no type stored the default "tencent" applies, so a fresh configuration
                // reports true.
                var qasrType = GetString(SettingsKeys.CurrentQASRType, "tencent");
                // 只有选择本地 ASR 时才返回 false（非实时），其他都默认为实时
                if (qasrType == "local")
                {
                    return false;
                }
                return true;
            }
            // Saves to disk at once like the other setters.
            set { SetBool(SettingsKeys.UseRealtimeRecognition, value); }
        }

        // 录音热键类型
        public enum HotkeyType
        {
            /// <summary>
            /// Each member name matches, in the same case, the string GetHotkeyString writes, so a
            /// stored value always parses back to the member it came from.
            /// </summary>
            Fn,
            RightCtrl,
            LeftCtrl,
            CapsLock,
            LeftAlt,
            RightAlt
        }

        /// <summary>获取录音热键类型</summary>
        public HotkeyType GetRecordingHotkeyType()
        {
            // Falls back to "RightCtrl" when nothing is stored, the same result ParseHotkeyType
            // gives for unknown strings.
            var hotkeyString = GetString(SettingsKeys.ShotkeyStart, "RightCtrl");
            return ParseHotkeyType(hotkeyString);
        }

        /// <summary>设置录音热键类型</summary>
        public void SetRecordingHotkeyType(HotkeyType hotkeyType)
        {
            // Writes the canonical mixed-case form, so mapping a type to a string and back returns
            // the same type.
            var hotkeyString = GetHotkeyString(hotkeyType);
            SetString(SettingsKeys.ShotkeyStart, hotkeyString);
        }

        /// <summary>解析热键字符串</summary>
        private HotkeyType ParseHotkeyType(string hotkeyString)
        {
            // Comparison is case-insensitive through ToLower; a null string matches none of the
            // listed cases and reaches the discard arm. Traces: "LEFTALT" becomes "leftalt" and
            // maps to LeftAlt; "Shift" or null maps to RightCtrl.
            return hotkeyString?.ToLower() switch
            {
                "fn" => HotkeyType.Fn,
                "rightctrl" => HotkeyType.RightCtrl,
                "leftctrl" => HotkeyType.LeftCtrl,
                "capslock" => HotkeyType.CapsLock,
                "leftalt" => HotkeyType.LeftAlt,
                "rightalt" => HotkeyType.RightAlt,
                _ => HotkeyType.RightCtrl
            };
        }

        /// <summary>获取热键字符串</summary>
        private string GetHotkeyString(HotkeyType hotkeyType)
        {
            // The discard arm is reached only by an integer cast to HotkeyType that matches no
            // declared member.
            return hotkeyType switch
            {
                HotkeyType.Fn => "Fn",
                HotkeyType.RightCtrl => "RightCtrl",
                HotkeyType.LeftCtrl => "LeftCtrl",
                HotkeyType.CapsLock => "CapsLock",
                HotkeyType.LeftAlt => "LeftAlt",
                HotkeyType.RightAlt => "RightAlt",
                _ => "RightCtrl"
            };
        }

        /// <summary>OverOver开关</summary>
        public bool GetEnableOverOver() => GetBool("/selnetor/over_over/enable", false);

        /// <summary>
        /// This literal is the same string as SettingsKeys.OverOver.ENABLE_OVER_OVER, so both
        /// address one entry.
        /// </summary>
        public void SetEnableOverOver(bool enabled) => SetBool("/selnetor/over_over/enable", enabled);

        /// <summary>OverOver按键类型</summary>
        public string GetOverOverKeyType() => GetString("/selnetor/over_over/key_type", "enter");

        /// <summary>
        /// Same string as SettingsKeys.OverOver.OVER_OVER_KEY_TYPE; values are not checked against
        /// any list.
        /// </summary>
        public void SetOverOverKeyType(string keyType) => SetString("/selnetor/over_over/key_type", keyType);

        #endregion 前端兼容配置方法

        #region 配置导出导入方法

        /// <summary>
        /// 导出当前配置为JSON字符串
        /// </summary>
        public string ExportSettings()
        {
            // Serializing under the lock gives a consistent copy even while other threads write.
            lock (_lock)
            {
                try
                {
                    return JsonConvert.SerializeObject(_settings, Formatting.Indented);
                }
                catch (Exception ex)
                {
                    _logger.LogError($"配置导出失败: {ex.Message}");
                    // On failure callers receive an empty JSON object, so a backup made from this
                    // result still parses.
                    return "{}";
                }
            }
        }

        /// <summary>
        /// 从JSON字符串导入配置
        /// </summary>
        public bool ImportSettings(string json)
        {
            try
            {
                // A null argument throws here and is caught below, returning false; the JSON
                // literal null yields null and also returns false. Non-object JSON such as an
                // array fails deserialization and returns false.
                var importedSettings = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                if (importedSettings != null)
                {
                    lock (_lock)
                    {
                        // Merges rather than replaces: imported keys overwrite existing ones, and
                        // keys missing from the import keep their current values.
                        foreach (var kvp in importedSettings)
                        {
                            _settings[kvp.Key] = kvp.Value;
                        }
                        // One save after the whole merge, still under the lock, so the file never
                        // holds a half-applied import.
                        SaveSettings();
                    }
                    // The count is of entries in the imported JSON, including ones that only
                    // overwrote identical values.
                    _logger.LogInfo($"配置导入成功，共导入 {importedSettings.Count} 项配置");
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError($"配置导入失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 备份当前配置到指定文件
        /// </summary>
        public bool BackupSettings(string backupPath)
        {
            try
            {
                // Uses ExportSettings, so a serialization failure still produces a backup file
                // containing an empty JSON object and returns true.
                var json = ExportSettings();
                // Overwrites any existing file at that path; a missing folder or denied access is
                // caught below and returns false.
                File.WriteAllText(backupPath, json, Encoding.UTF8);
                _logger.LogInfo($"配置备份成功: {backupPath}");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"配置备份失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 从备份文件恢复配置
        /// </summary>
        public bool RestoreSettings(string backupPath)
        {
            try
            {
                if (File.Exists(backupPath))
                {
                    var json = File.ReadAllText(backupPath, Encoding.UTF8);
                    // Restoring merges into the current settings through ImportSettings; keys
                    // added since the backup are kept.
                    var result = ImportSettings(json);
                    if (result)
                    {
                        _logger.LogInfo($"配置恢复成功: {backupPath}");
                    }
                    return result;
                }
                else
                {
                    // A missing backup is logged and reported as false rather than thrown.
                    _logger.LogError($"备份文件不存在: {backupPath}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"配置恢复失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 导出配置到文件
        /// </summary>
        public void ExportSettingsToFile(string filePath)
        {
            // Unlike BackupSettings, nothing here is caught: a bad path or denied access throws to
            // the caller.
            var json = ExportSettings();
            File.WriteAllText(filePath, json, Encoding.UTF8);
            _logger.LogInfo($"配置已导出到: {filePath}");
        }

        /// <summary>
        /// 从文件导入配置
        /// </summary>
        public void ImportSettingsFromFile(string filePath)
        {
            // The file could still vanish before the read below, in which case that read throws
            // instead.
            if (!File.Exists(filePath))
                throw new FileNotFoundException($"配置文件不存在: {filePath}");

            var json = File.ReadAllText(filePath, Encoding.UTF8);
            // ImportSettings only returns false, so its failure is turned into an exception here;
            // the merge semantics are the same.
            if (!ImportSettings(json))
                throw new InvalidOperationException("配置导入失败");

            _logger.LogInfo($"配置已从文件导入: {filePath}");
        }

        /// <summary>
        /// 重置为默认配置
        /// </summary>
        public void ResetToDefaults()
        {
            // Holding the lock across the clear and every setter keeps other threads from seeing
            // the partly rebuilt dictionary; the lock is reentrant, so each setter can take it
            // again.
            lock (_lock)
            {
                // Clearing drops every key not set below, including user, JWT and TencentCloud
                // entries, whose getters then return their defaults.
                _settings.Clear();

                // 设置默认值
                SetBool(SettingsKeys.AutoStart, false);
                SetBool(SettingsKeys.Audio.ENABLE_SOUND_EFFECTS, true);
                SetString(SettingsKeys.RecognitionLanguage, "zh");
                // Stores 50, the same default GetMaxRecordingDuration uses.
                SetInt(SettingsKeys.Audio.MAX_RECORDING_DURATION, 50);
                SetBool(SettingsKeys.EnableVoiceActivityDetection, true);
                SetBool(SettingsKeys.LaunchAtLogin, false);
                SetString(SettingsKeys.RecognitionMode, "standard");
                SetBool(SettingsKeys.UseRealtimeRecognition, false);
                SetString(SettingsKeys.ShotkeyStart, "RightCtrl");
                SetBool(SettingsKeys.HotkeyEnabled, true);
                SetString(SettingsKeys.AudioDevice, "Default");
                SetBool(SettingsKeys.MinimizeToTray, true);
                SetInt(SettingsKeys.Audio.BITRATE, 16000);
                SetString(SettingsKeys.Audio.FILE_TYPE, "wav");
                SetString(SettingsKeys.Language.OUTPUT_LANGUAGE, "default");
                SetString(SettingsKeys.FloatingWindowPosition, "BottomCenter");
                SetString(SettingsKeys.FloatingWindowStyle, "default");
                SetBool(SettingsKeys.Debug.ENABLE_DEBUG_POPUP, false);

                // The setters above already saved everything; this writes the final content once
                // more.
                SaveSettings();
                _logger.LogInfo("配置已重置为默认值");
            }
        }

        #endregion 配置导出导入方法

        #region Wrapper Methods for Compatibility

        // 兼容方法：ExportConfig -> ExportSettings
        public string ExportConfig()
        {
            // Plain forwarder; behaviour, including the empty-object result on failure, is that of
            // ExportSettings.
            return ExportSettings();
        }

        // 兼容方法：ImportConfig -> ImportSettings
        public bool ImportConfig(string json)
        {
            // Plain forwarder with the merge behaviour of ImportSettings.
            return ImportSettings(json);
        }

        // 兼容方法：GetUserId
        public string GetUserId()
        {
            // Uses the slash-prefixed UserId key, not the legacy user_id string.
            return GetString(SettingsKeys.UserId, "");
        }

        // 兼容方法：SetUserId
        public void SetUserId(string userId)
        {
            // ClearUserSettings removes this entry along with the other user keys.
            SetString(SettingsKeys.UserId, userId);
        }

        // 兼容方法：GetShotKeyStart -> GetShotkeyStart
        public string GetShotKeyStart()
        {
            // Forwarder; its default is "RightCtrl" when nothing is stored.
            return GetShotkeyStart();
        }

        // 兼容方法：SetShotKeyStart -> SetShotkeyStart
        public void SetShotKeyStart(string hotkey)
        {
            SetShotkeyStart(hotkey);
        }

        // 兼容方法：GetEnableDebugPopup -> GetDebugPopupAlertAfterTextInput
        public bool GetEnableDebugPopup()
        {
            // Forwarder to the debug popup getter, whose default is false.
            return GetDebugPopupAlertAfterTextInput();
        }

        // 兼容方法：SetEnableDebugPopup -> SetDebugPopupAlertAfterTextInput
        public void SetEnableDebugPopup(bool enabled)
        {
            SetDebugPopupAlertAfterTextInput(enabled);
        }

        // 兼容方法：GetCurrentQasrType -> GetCurrentQASRType
        public string GetCurrentQasrType()
        {
            // Forwarder; its default is "whisper", while UseRealtimeRecognition assumes "tencent"
            // for the same absent key.
            return GetCurrentQASRType();
        }

        // 兼容方法：SetCurrentQasrType -> SetCurrentQASRType
        public void SetCurrentQasrType(string qasrType)
        {
            SetCurrentQASRType(qasrType);
        }

        // 兼容方法：GetTencentCloudAppId（默认值为DEFAULT_APP_ID）
        public string GetTencentCloudAppId()
        {
            // The placeholder is returned only while the key is absent; a stored empty string
            // comes back as empty.
            return GetString(SettingsKeys.TencentCloud.APP_ID, DEFAULT_APP_ID);
        }

        // 兼容方法：SetTencentCloudAppId
        public void SetTencentCloudAppId(string appId)
        {
            SetString(SettingsKeys.TencentCloud.APP_ID, appId);
        }

        // 兼容方法：GetTencentCloudSecretId（默认值为DEFAULT_SECRET_ID）
        public string GetTencentCloudSecretId()
        {
            // Same absent-key rule as the app id getter.
            return GetString(SettingsKeys.TencentCloud.SECRET_ID, DEFAULT_SECRET_ID);
        }

        // 兼容方法：SetTencentCloudSecretId
        public void SetTencentCloudSecretId(string secretId)
        {
            SetString(SettingsKeys.TencentCloud.SECRET_ID, secretId);
        }

        // 兼容方法：GetTencentCloudSecretKey（默认值为DEFAULT_SECRET_KEY）
        public string GetTencentCloudSecretKey()
        {
            // Same absent-key rule as the app id getter.
            return GetString(SettingsKeys.TencentCloud.SECRET_KEY, DEFAULT_SECRET_KEY);
        }

        // 兼容方法：SetTencentCloudSecretKey
        public void SetTencentCloudSecretKey(string secretKey)
        {
            // Saved in plain text into the JSON file with every other setting.
            SetString(SettingsKeys.TencentCloud.SECRET_KEY, secretKey);
        }

        #endregion Wrapper Methods for Compatibility
    }
}
