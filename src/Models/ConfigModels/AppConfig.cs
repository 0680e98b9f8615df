/*
 * Defines the settings tree and the fixed language menu the app reads. AppConfig creates every
 * section in its initializers, so Hotkey, Audio, Recognition and UI are non-null right after
 * construction, and Language starts as "default", which is also the code of the first menu entry.
 * LanguageConfigManager has no stored state: GetAllLanguages builds a new list on every call, and
 * both GetLanguageByCode and GetLanguageCodes call it again. Because of this, a caller that edits
 * a returned list or item does not affect later results.
 */
using System;
using System.Collections.Generic;

namespace selnetor.Models.ConfigModels
{
    /// <summary>
    /// 应用程序配置
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// 快捷键配置
        /// </summary>
        public HotkeyConfig Hotkey { get; set; } = new HotkeyConfig();
        
        /// <summary>
        /// 音频配置
        /// </summary>
        public AudioConfig Audio { get; set; } = new AudioConfig();
        
        /// <summary>
        /// 识别配置
        /// </summary>
        public RecognitionConfig Recognition { get; set; } = new RecognitionConfig();
        
        /// <summary>
        /// 界面配置
        /// </summary>
        public UIConfig UI { get; set; } = new UIConfig();
        
        /// <summary>
        /// 默认语言，默认为default
        /// </summary>
        public string Language { get; set; } = "default";
        
        /// <summary>
        /// 开机启动，默认为false
        /// </summary>
        public bool AutoStart { get; set; } = false;
    }
    
    /// <summary>
    /// 语言配置管理器
    /// </summary>
    public static class LanguageConfigManager
    {
        /// <summary>
        /// 获取所有支持的语言列表
        /// </summary>
        /// <returns>语言列表</returns>
        public static List<LanguageItem> GetAllLanguages()
        {
            // The list order is the menu order and the order of GetLanguageCodes. Index 0 must
            // stay the "default" entry, because GetLanguageByCode falls back to languages[0]. That
            // entry is also the only one with SeparatorAfter set, so the separator follows it.
            // There are 21 entries, each with Action "selectLanguage", and each Code is a
            // lowercase English word.
            return new List<LanguageItem>
            {
                new LanguageItem { Code = "default", Title = "默认", Icon = "🌐", Description = "默认语言", Action = "selectLanguage", SeparatorAfter = true },
                new LanguageItem { Code = "chinese", Title = "中文", Icon = "🇨🇳", Description = "中文", Action = "selectLanguage" },
                new LanguageItem { Code = "english", Title = "English", Icon = "🇺🇸", Description = "英语", Action = "selectLanguage" },
                new LanguageItem { Code = "spanish", Title = "Español", Icon = "🇪🇸", Description = "西班牙语", Action = "selectLanguage" },
                new LanguageItem { Code = "hindi", Title = "हिन्दी", Icon = "🇮🇳", Description = "印地语", Action = "selectLanguage" },
                new LanguageItem { Code = "arabic", Title = "العربية", Icon = "🇸🇦", Description = "阿拉伯语", Action = "selectLanguage" },
                new LanguageItem { Code = "portuguese", Title = "Português", Icon = "🇵🇹", Description = "葡萄牙语", Action = "selectLanguage" },
                new LanguageItem { Code = "bengali", Title = "বাংলা", Icon = "🇧🇩", Description = "孟加拉语", Action = "selectLanguage" },
                new LanguageItem { Code = "russian", Title = "Русский", Icon = "🇷🇺", Description = "俄语", Action = "selectLanguage" },
                new LanguageItem { Code = "japanese", Title = "日本語", Icon = "🇯🇵", Description = "日语", Action = "selectLanguage" },
                new LanguageItem { Code = "punjabi", Title = "ਪੰਜਾਬੀ", Icon = "🇮🇳", Description = "旁遮普语", Action = "selectLanguage" },
                new LanguageItem { Code = "german", Title = "Deutsch", Icon = "🇩🇪", Description = "德语", Action = "selectLanguage" },
                new LanguageItem { Code = "javanese", Title = "Basa Jawa", Icon = "🇮🇩", Description = "爪哇语", Action = "selectLanguage" },
                new LanguageItem { Code = "malay", Title = "Bahasa Melayu", Icon = "🇲🇾", Description = "马来语", Action = "selectLanguage" },
                new LanguageItem { Code = "telugu", Title = "తెలుగు", Icon = "🇮🇳", Description = "泰卢固语", Action = "selectLanguage" },
                new LanguageItem { Code = "vietnamese", Title = "Tiếng Việt", Icon = "🇻🇳", Description = "越南语", Action = "selectLanguage" },
                new LanguageItem { Code = "korean", Title = "한국어", Icon = "🇰🇷", Description = "韩语", Action = "selectLanguage" },
                new LanguageItem { Code = "french", Title = "Français", Icon = "🇫🇷", Description = "法语", Action = "selectLanguage" },
                new LanguageItem { Code = "marathi", Title = "मराठी", Icon = "🇮🇳", Description = "马拉地语", Action = "selectLanguage" },
                new LanguageItem { Code = "turkish", Title = "Türkçe", Icon = "🇹🇷", Description = "土耳其语", Action = "selectLanguage" },
                new LanguageItem { Code = "italian", Title = "Italiano", Icon = "🇮🇹", Description = "意大利语", Action = "selectLanguage" }
            };
        }
        
        /// <summary>
        /// 根据代码获取语言项
        /// </summary>
        /// <param name="code">语言代码</param>
        /// <returns>语言项，如果找不到则返回默认项</returns>
        public static LanguageItem GetLanguageByCode(string code)
        {
            // Each lookup gets a fresh list, so returning its items cannot leak edits into later
            // calls.
            var languages = GetAllLanguages();
            // Find matches with exact, case-sensitive string equality and returns the first hit.
            // For example, "french" returns the Français item, but "French", "fr", an empty string
            // or null matches nothing, so the "default" item comes back instead of null. Callers
            // therefore cannot tell from the result whether a code was unknown.
            return languages.Find(l => l.Code == code) ?? languages[0];
        }
        
        /// <summary>
        /// 获取所有语言代码列表
        /// </summary>
        /// <returns>语言代码列表</returns>
        public static List<string> GetLanguageCodes()
        {
            var languages = GetAllLanguages();
            // Copies only the Code of each item, keeping the menu order, so the first code
            // returned is "default".
            var codes = new List<string>();
            foreach (var language in languages)
            {
                codes.Add(language.Code);
            }
            // The list has one code per menu entry, and the current entries contain no duplicates.
            return codes;
        }
    }
    
    /// <summary>
    /// 快捷键配置
    /// </summary>
    public class HotkeyConfig
    {
        /// <summary>
        /// 主触发键 (默认F1)
        /// </summary>
        public string TriggerKey { get; set; } = "F1";
        
        /// <summary>
        /// 是否启用Ctrl修饰键
        /// </summary>
        public bool CtrlModifier { get; set; } = false;
        
        /// <summary>
        /// 是否启用Alt修饰键
        /// </summary>
        public bool AltModifier { get; set; } = false;
        
        /// <summary>
        /// 是否启用Shift修饰键
        /// </summary>
        public bool ShiftModifier { get; set; } = false;
    }
    
    /// <summary>
    /// 界面配置
    /// </summary>
    public class UIConfig
    {
        /// <summary>
        /// 是否显示悬浮窗
        /// </summary>
        public bool ShowFloatingWindow { get; set; } = true;
        
        /// <summary>
        /// 悬浮窗透明度 (0-100)
        /// </summary>
        public int FloatingWindowOpacity { get; set; } = 80;
        
        /// <summary>
        /// 主题
        /// </summary>
        public string Theme { get; set; } = "Light";
    }
    
    /// <summary>
    /// 音频配置
    /// </summary>
    public class AudioConfig
    {
    }
    
    /// <summary>
    /// 识别配置
    /// </summary>
    public class RecognitionConfig
    {
    }
    
    /// <summary>
    /// 语言项
    /// </summary>
    public class LanguageItem
    {
        /// <summary>
        /// 语言代码
        /// </summary>
        public string Code { get; set; } = string.Empty;
        
        /// <summary>
        /// 显示名称
        /// </summary>
        public string Title { get; set; } = string.Empty;
        
        /// <summary>
        /// 图标
        /// </summary>
        public string Icon { get; set; } = string.Empty;
        
        /// <summary>
        /// 描述
        /// </summary>
        public string Description { get; set; } = string.Empty;
        
        /// <summary>
        /// 菜单动作
        /// </summary>
        public string Action { get; set; } = string.Empty;
        
        /// <summary>
        /// 之后是否显示分隔线
        /// </summary>
        public bool SeparatorAfter { get; set; }
    }
}
