/*
 * Lets the user pick Windows applications and returns them as TextCorrectionGroupApp entries. The
 * constructor builds a case-insensitive map from exe name to display name by scanning the
 * uninstall registry keys, Start menu shortcuts and running processes in that order. A fixed list
 * is used when all three scans find nothing. Each scan adds a key only when it is absent, so
 * earlier sources win, except that shortcut names may replace a display name. The sorted entries
 * become SelectableApp items: the displayed list is a filtered copy, while the selection count and
 * the result come from the full list, plus any preselected apps the scan did not find.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using selnetor.Core.ConfigManager;
using selnetor.Models.APIModels;
using selnetor.Utils.Logger;

namespace Selnetor.WPF.Views
{
    public partial class AppSelectorDialog : Window
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Never null. It is used both to pre-check matching items and to carry unmatched saved
        /// entries into the result on confirm.
        /// </summary>
        private readonly List<TextCorrectionGroupApp> _preSelected;

        /// <summary>
        /// Every scanned item in sorted order; assigned once in InitializeAppList and the source
        /// for the count and the result.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<SelectableApp> _allApps = null!;
        /// <summary>
        /// Bound to the list control and holding the same SelectableApp objects, so checking an
        /// item in a filtered view changes it in _allApps too.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<SelectableApp> _filteredApps = null!;

        /// <summary>
        /// Assigned only by Confirm_Click; stays null when the dialog is cancelled.
        /// </summary>
        public List<TextCorrectionGroupApp> SelectedApps { get; private set; } = null!;

        public AppSelectorDialog() : this(null) { }

        public AppSelectorDialog(List<TextCorrectionGroupApp>? preSelected)
        {
            // Must run before InitializeAppList, which writes to AppListItemsControl,
            // SelectionCountText and ConfirmButton.
            InitializeComponent();
            _logger = LoggerFactory.GetLogger("AppSelectorDialog");
            _preSelected = preSelected ?? new List<TextCorrectionGroupApp>();

            InitializeAppList();
        }

        private void InitializeAppList()
        {
            // Keys are exe names and values are display names; OrdinalIgnoreCase makes
            // "WINWORD.EXE" and "winword.exe" one entry.
            var appSet = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // 1. 扫描注册表已安装应用
            try { ScanRegistryForInstalledApps(appSet); }
            catch (Exception ex) { _logger.LogWarning($"[AppSelector] 注册表扫描失败: {ex.Message}"); }

            // 2. 扫描开始菜单快捷方式
            try { ScanStartMenuShortcuts(appSet); }
            catch (Exception ex) { _logger.LogWarning($"[AppSelector] 开始菜单扫描失败: {ex.Message}"); }

            // 3. 扫描正在运行的进程
            try { ScanRunningProcesses(appSet); }
            catch (Exception ex) { _logger.LogWarning($"[AppSelector] 进程扫描失败: {ex.Message}"); }

            // 4. 兜底：如果什么都没扫描到，加载最常用的应用
            if (appSet.Count == 0)
            {
                // Reached only when all three scans together added nothing, including when each of
                // them threw.
                AddHardcodedFallbackApps(appSet);
            }

            // 5. 排序并标记已选状态
            var all = appSet
                .OrderBy(kv => kv.Value, StringComparer.Ordinal) // 按显示名称排序
                .Select(kv =>
                {
                    var appId = kv.Key;
                    var appName = kv.Value;
                    // An item starts checked when a saved entry matches either its id or its name,
                    // ignoring case; for example, saved AppId "code.exe" checks the scanned key
                    // "Code.exe".
                    var selected = _preSelected.Any(a =>
                        string.Equals(a.AppId, appId, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(a.AppName, appName, StringComparison.OrdinalIgnoreCase));
                    return new SelectableApp
                    {
                        AppId = appId,
                        AppName = appName,
                        IsSelected = selected
                    };
                })
                .ToList();

            // The ordinal sort above places uppercase-initial names before lowercase ones, so
            // "Zoom" comes before "chrome".
            _allApps = new System.Collections.ObjectModel.ObservableCollection<SelectableApp>(all);
            _filteredApps = new System.Collections.ObjectModel.ObservableCollection<SelectableApp>(_allApps);

            AppListItemsControl.ItemsSource = _filteredApps;

            foreach (var a in _allApps)
            {
                // Subscribing every item keeps the count text current no matter which filtered
                // view the checkbox was toggled in.
                a.PropertyChanged += App_PropertyChanged;
            }

            // The first count reflects the preselected matches and sets whether Confirm starts
            // enabled.
            UpdateSelectionCount();
            _logger.LogInfo($"[AppSelector] 共扫描到 {_allApps.Count} 个应用");
        }

        /// <summary>
        /// 扫描注册表中已安装的应用（HKLM 和 HKCU）
        /// </summary>
        private static void ScanRegistryForInstalledApps(Dictionary<string, string> target)
        {
            // Two paths under two hives give four keys, all read through the 64-bit view; the
            // WOW6432Node path lists 32-bit installs.
            var registryPaths = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (var regPath in registryPaths)
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                    using var subKey = baseKey?.OpenSubKey(regPath);
                    if (subKey == null) continue;

                    foreach (var subKeyName in subKey.GetSubKeyNames())
                    {
                        // A per-entry try lets one unreadable entry be skipped without ending the
                        // scan of its key.
                        try
                        {
                            using var appKey = subKey.OpenSubKey(subKeyName);
                            if (appKey == null) continue;

                            var displayName = appKey.GetValue("DisplayName") as string;
                            if (string.IsNullOrWhiteSpace(displayName)) continue;

                            // 过滤掉系统组件和无关条目
                            if (displayName.Length > 80) displayName = displayName[..80];
                            // Truncation happens before the keyword test, so a keyword beyond the
                            // first 80 characters is not seen.
                            if (ContainsIgnoredKeyword(displayName)) continue;

                            // 提取进程名（卸载/安装程序等不是应用自己的进程名，跳过）
                            var rawApp = ExtractExeName(appKey.GetValue("UninstallString") as string);
                            if (string.IsNullOrWhiteSpace(rawApp) || IsNotAppExeName(rawApp))
                                rawApp = ExtractExeName(appKey.GetValue("DisplayIcon") as string);
                            if (string.IsNullOrWhiteSpace(rawApp) || IsNotAppExeName(rawApp))
                                rawApp = displayName.Replace(" ", "") + ".exe";

                            // The first writer wins, and HKLM is read before HKCU.
                            if (!target.ContainsKey(rawApp))
                                target[rawApp] = displayName.Trim();
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// 扫描开始菜单快捷方式（.lnk），获取应用名称
        /// </summary>
        private static void ScanStartMenuShortcuts(Dictionary<string, string> target)
        {
            // 用户自己的开始菜单 + 全局开始菜单
            var dirs = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)
            };

            // Covers the per-user and the all-users Start Menu, including all subfolders.
            foreach (var dir in dirs)
            {
                if (!Directory.Exists(dir)) continue;
                // If a folder cannot be enumerated, it is skipped, and the other folder is still
                // scanned.
                try
                {
                    foreach (var lnk in Directory.GetFiles(dir, "*.lnk", SearchOption.AllDirectories))
                    {
                        try
                        {
                            var fileName = Path.GetFileNameWithoutExtension(lnk);
                            if (string.IsNullOrWhiteSpace(fileName)) continue;
                            if (ContainsIgnoredKeyword(fileName)) continue;

                            // 用快捷方式名推断 exe 名（很多快捷方式名就是程序名）
                            var rawApp = fileName.Replace(" ", "") + ".exe";
                            // 显示名用快捷方式的真实名称（如 "Microsoft Word" 比 "WINWORD.exe" 好看）
                            var displayName = fileName.Trim();

                            // The key is the shortcut name without spaces, so "Microsoft Word"
                            // gives "MicrosoftWord.exe", which is separate from a registry key
                            // "WINWORD.EXE". An existing value is replaced when it ends in ".exe"
                            // or is shorter. For example, a registry value "FooBar" under
                            // "FooBar.exe" is replaced by the 7-character shortcut name "Foo Bar".
                            if (!target.ContainsKey(rawApp))
                            {
                                target[rawApp] = displayName;
                            }
                            else if (target[rawApp].EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                                     target[rawApp].Length < displayName.Length)
                            {
                                // 优先用快捷方式的显示名，而不是 exe 名
                                target[rawApp] = displayName;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// 扫描正在运行的进程（补充前面扫描未覆盖的应用）
        /// </summary>
        private static void ScanRunningProcesses(Dictionary<string, string> target)
        {
            // 系统进程和无关进程黑名单（精确匹配）
            var systemBlacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "system", "idle", "registry", "memory compression", "secure system",
                "svchost", "conhost", "csrss", "lsass", "wininit", "services",
                "fontdrvhost", "dwm", "sihost", "dllhost", "taskhostw", "runtimebroker",
                "securityhealthservice", "searchhost", "searchui", "textinputhost",
                "ctfmon", "explorer", "smss", "winlogon", "userinit", "mpdefendercoreservice"
            };

            // Each Process object is disposed in finally; a process that exits or denies access
            // while being read is skipped by the catch.
            foreach (var proc in Process.GetProcesses())
            {
                try
                {
                    var name = proc.ProcessName;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (systemBlacklist.Contains(name)) continue;
                    // Blacklist entries match whole names only; any process whose name starts with
                    // "Selnetor" is also left out.
                    if (name.StartsWith("Selnetor", StringComparison.OrdinalIgnoreCase)) continue;

                    // ProcessName normally has no extension, so "chrome" becomes the key
                    // "chrome.exe" with display name "chrome". It is added only if absent, so
                    // registry and shortcut names take precedence.
                    var rawApp = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
                    var displayName = name; // 进程名本身就是最好的显示名

                    if (!target.ContainsKey(rawApp))
                    {
                        target[rawApp] = displayName;
                    }
                }
                catch { }
                finally { proc.Dispose(); }
            }
        }

        /// <summary>
        /// 兜底：加载一些最常用的 Windows 应用
        /// </summary>
        private static void AddHardcodedFallbackApps(Dictionary<string, string> target)
        {
            // Column 0 is the exe key and column 1 is the display name; two keys may share a name,
            // as both DingTalk rows do.
            var commonApps = new[,]
            {
                { "notepad.exe", "记事本" },
                { "WeChat.exe", "微信" },
                { "QQ.exe", "QQ" },
                { "DingTalk.exe", "钉钉" },
                { "DingtalkLauncher.exe", "钉钉" },
                { "Lark.exe", "飞书" },
                { "Feishu.exe", "飞书" },
                { "chrome.exe", "Google Chrome" },
                { "msedge.exe", "Microsoft Edge" },
                { "firefox.exe", "Firefox" },
                { "Code.exe", "Visual Studio Code" },
                { "devenv.exe", "Visual Studio" },
                { "idea64.exe", "IntelliJ IDEA" },
                { "WINWORD.EXE", "Microsoft Word" },
                { "EXCEL.EXE", "Microsoft Excel" },
                { "POWERPNT.EXE", "Microsoft PowerPoint" },
                { "OUTLOOK.EXE", "Microsoft Outlook" },
                { "et.exe", "WPS 表格" },
                { "wpp.exe", "WPS 演示" },
                { "wps.exe", "WPS 文字" },
                { "Notion.exe", "Notion" },
                { "Slack.exe", "Slack" },
                { "Teams.exe", "Microsoft Teams" },
                { "Zoom.exe", "Zoom" },
                { "Typora.exe", "Typora" },
                { "obsidian.exe", "Obsidian" },
                { "Telegram.exe", "Telegram" },
                { "Postman.exe", "Postman" },
                { "notepad++.exe", "Notepad++" },
                { "Photoshop.exe", "Adobe Photoshop" },
                { "Illustrator.exe", "Adobe Illustrator" },
                { "Figma.exe", "Figma" }
            };

            // GetLength(0) is the number of rows.
            for (int i = 0; i < commonApps.GetLength(0); i++)
            {
                var appId = commonApps[i, 0];
                var name = commonApps[i, 1];
                if (!target.ContainsKey(appId))
                    target[appId] = name;
            }
        }

        /// <summary>
        /// 从启动命令中提取纯 exe 文件名
        /// </summary>
        private static string? ExtractExeName(string? raw)
        {
            // Null or blank input returns null, so the caller falls through to the next source.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Only quotes at the ends are trimmed. For example, "C:\Tools\tool.exe,0" is cut at
            // the comma and yields "tool.exe".
            raw = raw.Trim().Trim('"', '\'');
            // 带引号的路径只取引号内的部分："C:\app.exe",0 → C:\app.exe
            var quoteIdx = raw.IndexOf('"');
            if (quoteIdx > 0) raw = raw.Substring(0, quoteIdx);
            // 处理带图标索引的情况：app.exe,0 → app.exe
            var commaIdx = raw.IndexOf(',');
            if (commaIdx > 0) raw = raw.Substring(0, commaIdx);
            // Any exception from GetFileName returns null, so the caller moves on to the next
            // source.
            try
            {
                // An unquoted command with arguments keeps them in the returned name.
                return Path.GetFileName(raw).Trim();
            }
            catch { return null; }
        }

        /// <summary>
        /// 不是应用自己的进程名：非 .exe（如 app.ico、MsiExec.exe /X{...}），
        /// 或通用卸载/安装程序（如 unins000.exe、setup.exe、Update.exe）
        /// </summary>
        private static bool IsNotAppExeName(string exeName)
        {
            // Matching is by substring, ignoring case: "unins000.exe" is rejected by keyword, and
            // "app.ico" is rejected for lacking ".exe".
            var names = new[] { "unins", "msiexec", "setup", "install", "update" };
            return !exeName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                   names.Any(k => exeName.Contains(k, StringComparison.OrdinalIgnoreCase));
        }

        private static bool ContainsIgnoredKeyword(string displayName)
        {
            // Used by the registry and shortcut scans but not by the process scan. Matching is by
            // substring, so short entries such as "KB" or "Bug" drop any name containing them, for
            // example "Tools Runtime" through "Runtime".
            var ignored = new[]
            {
                "Update", "更新", "Redistributable", "Runtime", "SDK", "JDK",
                "Driver", "驱动", "Microsoft Visual C++", ".NET Core", ".NET Framework",
                "NVIDIA", "Intel(R)", "AMD", "KB", "Build Tools", "Bug",
                "Uninstall", "卸载", "Help", "帮助", "Language Pack", "语言包",
                "Setup", "安装程序"
            };
            return ignored.Any(k => displayName.Contains(k, StringComparison.OrdinalIgnoreCase));
        }

        private void App_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsSelected changes trigger a recount; other property names are ignored.
            if (e.PropertyName == nameof(SelectableApp.IsSelected))
            {
                UpdateSelectionCount();
            }
        }

        private void UpdateSelectionCount()
        {
            // The count runs over _allApps, so selections hidden by the current search still
            // count; Confirm is enabled only when at least one app is selected.
            var count = _allApps.Count(a => a.IsSelected);
            SelectionCountText.Text = $"已选择 {count} 个应用";
            ConfirmButton.IsEnabled = count > 0;
        }

        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // The search text is lowercased once here; the item fields are lowercased per
                // comparison below, so the match ignores case.
                var searchText = SearchTextBox.Text?.ToLower() ?? "";

                // The bound collection is cleared and refilled in place, so the control's
                // ItemsSource stays the same instance.
                _filteredApps.Clear();

                if (string.IsNullOrWhiteSpace(searchText))
                {
                    foreach (var app in _allApps)
                    {
                        _filteredApps.Add(app);
                    }
                }
                else
                {
                    // An item matches when its name or its id contains the text; for example,
                    // "word" matches the id "WINWORD.EXE".
                    var filtered = _allApps
                        .Where(a => a.AppName?.ToLower().Contains(searchText) == true ||
                                   a.AppId?.ToLower().Contains(searchText) == true)
                        .ToList();

                    foreach (var app in filtered)
                    {
                        _filteredApps.Add(app);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"[AppSelector] 搜索失败: {ex.Message}");
            }
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checked items keep the ordinal display order, each with OsType fixed to
                // "windows".
                SelectedApps = _allApps
                    .Where(a => a.IsSelected)
                    .Select(a => new TextCorrectionGroupApp
                    {
                        AppId = a.AppId,
                        AppName = a.AppName,
                        OsType = "windows"
                    })
                    .ToList();
                // 本次扫描未列出的预选应用原样保留，确认时不丢失已保存的配置
                SelectedApps.AddRange(_preSelected.Where(p => !_allApps.Any(a =>
                    string.Equals(p.AppId, a.AppId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(p.AppName, a.AppName, StringComparison.OrdinalIgnoreCase))));

                _logger.LogInfo($"[AppSelector] 选择了 {SelectedApps.Count} 个应用");
                // Setting DialogResult requires the window to have been opened with ShowDialog;
                // otherwise WPF throws and the catch below reports it.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                _logger.LogError($"[AppSelector] 确认失败: {ex.Message}");
                MessageBox.Show($"操作失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // SelectedApps stays null on cancel.
            DialogResult = false;
            Close();
        }
    }

    public class SelectableApp : INotifyPropertyChanged
    {
        private bool _isSelected;

        public string AppId { get; set; } = null!;
        public string AppName { get; set; } = null!;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The event is raised only on a real change, so assigning the same value causes no
                // recount.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
