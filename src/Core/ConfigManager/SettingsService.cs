/*
 * Provides one process-wide settings service that owns the current SettingsModel and keeps
 * ConfigManager and StorageManager in step with it. Construction loads the model from
 * ConfigManager and immediately copies it into Storage; saves write Storage first and
 * ConfigManager second. Import, export and backup work on ConfigManager's JSON export rather than
 * on the model, and ApplySetting validates a few storage-path keys before saving. Load, save,
 * reset, import, export, backup and apply catch exceptions and log them, and those that return a
 * value report failure as false or an empty string. The lookup methods return fixed lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using selnetor.Utils.Logger;

namespace selnetor.Core.ConfigManager
{
    /// <summary>
    /// 设置服务类
    /// 负责管理应用程序的设置配置
    /// </summary>
    public class SettingsService
    {
        private readonly ILogger _logger;
        private readonly ConfigManager _configManager;
        private readonly StorageManager _storageManager;
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, even under concurrent first
        /// access. The constructor runs on the first read of Shared.
        /// </summary>
        private static readonly Lazy<SettingsService> _instance = new Lazy<SettingsService>(() => new SettingsService());
        /// <summary>
        /// SaveSettings(settings), ResetToDefaults and a failed LoadSettings replace this reference
        /// rather than changing the existing object. Callers that hold an earlier reference, or its
        /// PropertyChanged subscriptions, keep the old instance.
        /// </summary>
        private SettingsModel _currentSettings;

        /// <summary>
        /// 单例实例
        /// </summary>
        public static SettingsService Shared
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// 私有构造函数
        /// </summary>
        private SettingsService()
        {
            _logger = LoggerFactory.GetLogger("SettingsService");
            _configManager = ConfigManager.Shared;
            _storageManager = StorageManager.Shared;
            _currentSettings = new SettingsModel();
            // Because loading happens inside the constructor, the first access to Shared already
            // reads ConfigManager and writes Storage.
            LoadSettings();
        }

        /// <summary>
        /// 当前设置
        /// </summary>
        public SettingsModel CurrentSettings
        {
            get { return _currentSettings; }
        }

        /// <summary>
        /// 获取当前设置
        /// </summary>
        /// <returns>应用设置对象</returns>
        public SettingsModel GetCurrentSettings()
        {
            // Returns the same reference as CurrentSettings, not a copy. Edits made through it
            // change the live model but are not persisted until SaveSettings runs.
            return _currentSettings;
        }

        /// <summary>
        /// 加载设置
        /// </summary>
        public void LoadSettings()
        {
            // The order matters: the model is filled from ConfigManager first and then pushed to
            // Storage, so ConfigManager's values win whenever the two stores disagree.
            try
            {
                // 从ConfigManager加载设置
                _currentSettings.LoadFromConfig();
                _logger.LogInfo("从ConfigManager加载设置成功");
                
                // 同步到Storage
                SyncConfigToStorage();
                
                // 确保默认输出语言是 "default"
                if (string.IsNullOrEmpty(_currentSettings.OutputLanguage))
                {
                    // Runs only when OutputLanguage is null or empty, and saves immediately,
                    // writing both stores.
                    _currentSettings.OutputLanguage = "default";
                    SaveSettings();
                    _logger.LogInfo("已设置默认输出语言: default");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("加载设置失败: " + ex.Message);
                // On failure the model is replaced by a fresh one holding the field defaults, and
                // nothing is saved.
                _currentSettings = new SettingsModel();
                _currentSettings.OutputLanguage = "default";
            }
        }

        /// <summary>
        /// 保存设置
        /// </summary>
        /// <returns>是否保存成功</returns>
        public bool SaveSettings()
        {
            // Storage is written before ConfigManager. If the Storage write throws, ConfigManager
            // is left as it was and the method returns false.
            try
            {
                // 保存设置到Storage和ConfigManager
                _currentSettings.SaveToStorage();
                _currentSettings.SaveToConfig();
                _logger.LogInfo("设置保存成功");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("保存设置失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 保存指定设置
        /// </summary>
        /// <param name="settings">要保存的设置</param>
        /// <returns>是否保存成功</returns>
        public bool SaveSettings(SettingsModel settings)
        {
            try
            {
                // The given instance becomes the live model before saving, so it stays current
                // even when the save fails.
                _currentSettings = settings;
                return SaveSettings();
            }
            catch (Exception ex)
            {
                _logger.LogError("保存指定设置失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 同步ConfigManager的设置到Storage
        /// </summary>
        private void SyncConfigToStorage()
        {
            // Errors are logged and swallowed here, so a Storage failure does not stop
            // LoadSettings from going on to the OutputLanguage check.
            try
            {
                // 将ConfigManager的设置保存到Storage
                _currentSettings.SaveToStorage();
                _logger.LogInfo("ConfigManager设置已同步到Storage");
            }
            catch (Exception ex)
            {
                _logger.LogError("同步设置到Storage失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 重置设置到默认值
        /// </summary>
        /// <returns>是否重置成功</returns>
        public bool ResetToDefaults()
        {
            try
            {
                // A new model carries only the field-initializer defaults, including empty user
                // and device ids. Saving it overwrites both stores with those values.
                _currentSettings = new SettingsModel();
                return SaveSettings();
            }
            catch (Exception ex)
            {
                _logger.LogError("重置设置失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 导出设置到文件
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns>是否导出成功</returns>
        public bool ExportSettings(string filePath)
        {
            try
            {
                // Exports what ConfigManager currently holds, so model changes not yet saved are
                // missing from the file. Any existing file at filePath is overwritten.
                string json = _configManager.ExportConfig();
                File.WriteAllText(filePath, json, System.Text.Encoding.UTF8);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("导出设置失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 从文件导入设置
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns>是否导入成功</returns>
        public bool ImportSettings(string filePath)
        {
            try
            {
                // A missing file and a rejected ImportConfig both return false without logging. On
                // success, LoadSettings reloads the model and copies it into Storage again.
                if (File.Exists(filePath))
                {
                    string json = System.IO.File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                    if (_configManager.ImportConfig(json))
                    {
                        LoadSettings();
                        _logger.LogInfo("导入设置成功");
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError("导入设置失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 备份设置
        /// </summary>
        /// <returns>备份文件路径</returns>
        public string BackupSettings()
        {
            try
            {
                // The name uses local time to the second. Two backups made within the same second
                // share a name, and the later one overwrites the earlier.
                string fileName = $"selnetor_settings_backup_{DateTime.Now:yyyyMMdd_HHmmss}.json";
                string filePath = Path.Combine(_storageManager.GetUserDataPath(), fileName);
                
                if (ExportSettings(filePath))
                {
                    _logger.LogInfo($"设置备份成功: {filePath}");
                    return filePath;
                }
                
                // ExportSettings logs its own failures, so this path only returns the empty
                // string.
                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError("备份设置失败: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取音频输入设备列表
        /// </summary>
        /// <returns>音频设备列表</returns>
        public List<AudioDevice> GetAudioInputDevices()
        {
            // A fixed list rather than a query of the system's devices. A new list is built on
            // each call, with the first entry flagged as the default.
            return new List<AudioDevice>
            {
                new AudioDevice { Id = "default", Name = "默认设备", IsDefault = true },
                new AudioDevice { Id = "microphone1", Name = "内置麦克风", IsDefault = false },
                new AudioDevice { Id = "microphone2", Name = "外接麦克风", IsDefault = false }
            };
        }

        /// <summary>
        /// 获取键盘监听设备列表
        /// </summary>
        /// <returns>键盘设备列表</returns>
        public List<KeyboardDevice> GetKeyboardDevices()
        {
            // A fixed list rather than a query of the system's devices. A new list is built on
            // each call, with the first entry flagged as the default.
            return new List<KeyboardDevice>
            {
                new KeyboardDevice { Id = "default", Name = "默认键盘", IsDefault = true },
                new KeyboardDevice { Id = "keyboard1", Name = "主键盘", IsDefault = false },
                new KeyboardDevice { Id = "keyboard2", Name = "外接键盘", IsDefault = false }
            };
        }

        /// <summary>
        /// 获取支持的语言列表
        /// </summary>
        /// <returns>语言列表</returns>
        public List<LanguageOption> GetSupportedLanguages()
        {
            // Codes are returned exactly as written: the default entry uses "chinese", while the
            // others use region tags such as "en-US".
            return new List<LanguageOption>
            {
                new LanguageOption { Code = "chinese", Name = "中文（简体）", IsDefault = true },
                new LanguageOption { Code = "zh-TW", Name = "中文（繁体）", IsDefault = false },
                new LanguageOption { Code = "en-US", Name = "English (US)", IsDefault = false },
                new LanguageOption { Code = "en-GB", Name = "English (UK)", IsDefault = false },
                new LanguageOption { Code = "ja-JP", Name = "日本語", IsDefault = false },
                new LanguageOption { Code = "ko-KR", Name = "한국어", IsDefault = false }
            };
        }

        /// <summary>
        /// 获取识别引擎列表
        /// </summary>
        /// <returns>识别引擎列表</returns>
        public List<RecognitionEngine> GetRecognitionEngines()
        {
            // A fixed list built anew on each call, with the first entry flagged as the default.
            return new List<RecognitionEngine>
            {
                new RecognitionEngine { Id = "whisper", Name = "Whisper", IsDefault = true },
                new RecognitionEngine { Id = "azure", Name = "Azure Speech", IsDefault = false },
                new RecognitionEngine { Id = "google", Name = "Google Speech", IsDefault = false },
                new RecognitionEngine { Id = "baidu", Name = "百度语音", IsDefault = false }
            };
        }

        /// <summary>
        /// 验证热键配置
        /// </summary>
        /// <param name="hotkey">热键字符串</param>
        /// <returns>是否有效</returns>
        public bool ValidateHotkey(string hotkey)
        {
            // The accepted format is one or more modifiers joined by '+', followed by exactly one
            // main key, all matched case-sensitively. "Ctrl+Shift+R" passes, while "ctrl+R",
            // "Ctrl+Alt" and "RightCtrl" fail.
            if (string.IsNullOrWhiteSpace(hotkey))
                return false;

            // 至少包含一个修饰键和一个普通键
            var parts = hotkey.Split('+');
            if (parts.Length < 2)
                return false;

            // 检查修饰键
            string[] modifiers = { "Ctrl", "Alt", "Shift", "Win" }; // Windows修饰键
            string[] mainKeys = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z", "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12", "Space", "Enter", "Esc", "Tab" };

            // 检查是否包含修饰键
            for (int i = 0; i < parts.Length - 1; i++)
            {
                // Every part before the last must be a modifier. Repeats are not rejected, so
                // "Ctrl+Ctrl+A" passes, while the empty part produced by "Ctrl++A" fails here.
                if (!modifiers.Contains(parts[i]))
                    return false;
            }

            // 检查主键
            string mainKey = parts.Last();
            return mainKeys.Contains(mainKey);
        }

        /// <summary>
        /// 应用设置变更
        /// </summary>
        /// <param name="settingKey">设置键</param>
        /// <param name="value">设置值</param>
        /// <returns>是否应用成功</returns>
        public bool ApplySetting(string settingKey, object value)
        {
            try
            {
                // Only four storage-path keys are recognised. Any other key is logged and rejected
                // without saving.
                switch (settingKey)
                {
                    case "/selnetor/launch_at_login":
                        _currentSettings.LaunchAtLogin = Convert.ToBoolean(value);
                        break;

                    case "/selnetor/hotkey/start":
                        var hotkey = value?.ToString() ?? "";
                        // Any hotkey accepted here contains '+', so the GlobalHotkey setter maps
                        // it to the RightCtrl HotkeyType.
                        if (ValidateHotkey(hotkey))
                        {
                            _currentSettings.GlobalHotkey = hotkey;
                        }
                        else
                        {
                            _logger.LogWarning($"无效的热键格式: {hotkey}");
                            return false;
                        }
                        break;

                    case "/audio/enable_sound_effects":
                        _currentSettings.EnableSoundEffects = Convert.ToBoolean(value);
                        break;

                    case "/selnetor/audio/max_recording_duration":
                        var duration = Convert.ToInt32(value);
                        // Accepts 1 to 300 inclusive: 300 passes, while 0 and 301 are rejected
                        // before the model changes.
                        if (duration > 0 && duration <= 300)  // 最大5分钟
                        {
                            _currentSettings.MaxRecordingDuration = duration;
                        }
                        else
                        {
                            _logger.LogWarning($"无效的录音时长: {duration}");
                            return false;
                        }
                        break;

                    default:
                        _logger.LogWarning($"未知的设置键: {settingKey}");
                        return false;
                }

                // The model has already changed by this point, so a false result here means the
                // new value is live but not persisted.
                return SaveSettings();
            }
            catch (Exception ex)
            {
                // Conversion failures end up here and return false, for example a string other
                // than "true" or "false" passed for a bool key.
                _logger.LogError($"应用设置失败 {settingKey}: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// 音频设备类
    /// </summary>
    public class AudioDevice
    {
        /// <summary>
        /// A plain data holder that GetAudioInputDevices fills; it has no behaviour of its own.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// 键盘设备类
    /// </summary>
    public class KeyboardDevice
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// 语言选项类
    /// </summary>
    public class LanguageOption
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// 识别引擎类
    /// </summary>
    public class RecognitionEngine
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
    }
}
