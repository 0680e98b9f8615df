using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using selnetor.Utils;
using selnetor.Utils.Logger;

namespace selnetor.Core.TextInputManager
{
    /// <summary>
    /// WPF 文本输入管理器：向前台应用输入文本、读取前台应用的选中文本
    /// </summary>
    public class WpfTextInputManager
    {
        private static readonly Lazy<WpfTextInputManager> _instance = new Lazy<WpfTextInputManager>(() => new WpfTextInputManager());
        /// <summary>
        /// 进程内唯一实例
        /// </summary>
        public static WpfTextInputManager Shared => _instance.Value;

        private const ushort VK_CONTROL = 0x11;
        private const ushort VK_C = 0x43;
        private const ushort VK_V = 0x56;
        /// <summary>
        /// 粘贴后等待目标应用读取剪贴板，再恢复原内容
        /// </summary>
        private const int PasteSettleDelayMs = 150;
        /// <summary>
        /// 复制后等待目标应用写入剪贴板的最长时间
        /// </summary>
        private const int CopyTimeoutMs = 500;
        /// <summary>
        /// 左右 Shift、Ctrl、Alt、Win
        /// </summary>
        private static readonly ushort[] ModifierVirtualKeys = { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C };

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll")]
        private static extern uint GetClipboardSequenceNumber();

        private readonly ILogger _logger = LoggerFactory.GetLogger("WpfTextInputManager");

        private WpfTextInputManager()
        {
        }

        /// <summary>
        /// 获取当前前台应用信息；取不到时返回各字段为空的 AppInfo
        /// </summary>
        public AppInfo GetCurrentAppInfo()
        {
            return FrontAppHelper.GetFrontmostApplication() ?? new AppInfo();
        }

        /// <summary>
        /// 向当前聚焦的应用输入文本
        /// </summary>
        public void InputText(string text)
        {
            var method = TryInputText(text);
            if (method == TextInputMethod.Unknown)
            {
                _logger.LogError("文本输入失败");
            }
            else
            {
                _logger.LogInfo($"文本输入完成，方法: {method}, 长度: {text.Length}");
            }
        }

        /// <summary>
        /// 输入文本，失败时最多重试 maxRetries 次
        /// </summary>
        /// <returns>使用的输入方法（全部失败时为 Unknown）与输入时的前台应用</returns>
        public async Task<(TextInputMethod, AppInfo?)> InputTextWithRetryAsync(string text, int maxRetries, int retryDelayMs)
        {
            for (int attempt = 0; attempt <= maxRetries; attempt++)
            {
                if (attempt > 0)
                {
                    _logger.LogWarning($"文本输入失败，{retryDelayMs}ms 后第 {attempt}/{maxRetries} 次重试");
                    await Task.Delay(retryDelayMs);
                }

                var appInfo = FrontAppHelper.GetFrontmostApplication();
                var method = TryInputText(text);
                if (method != TextInputMethod.Unknown)
                {
                    return (method, appInfo);
                }
            }

            return (TextInputMethod.Unknown, null);
        }

        /// <summary>
        /// 通过 Ctrl+C 读取前台应用的选中文本，之后恢复剪贴板；没有选中文本时返回 null
        /// </summary>
        public string? GetSelectedText()
        {
            try
            {
                return RunOnStaThread(() =>
                {
                    var saved = SnapshotClipboard();
                    Clipboard.Clear();
                    uint sequence = GetClipboardSequenceNumber();

                    // 调用时用户仍按着 AI 助手组合键：先抬起按住的修饰键再发送 Ctrl+C，
                    // 之后重新按下，使组合键仍处于按下状态
                    var held = ModifierVirtualKeys.Where(vk => (GetAsyncKeyState(vk) & 0x8000) != 0).ToList();
                    var inputs = held.Select(vk => Key(vk, true)).ToList();
                    inputs.AddRange(new[] { Key(VK_CONTROL, false), Key(VK_C, false), Key(VK_C, true), Key(VK_CONTROL, true) });
                    inputs.AddRange(held.Select(vk => Key(vk, false)));
                    KeyboardSimulator.Send(inputs);

                    for (int waited = 0; waited < CopyTimeoutMs && GetClipboardSequenceNumber() == sequence; waited += 50)
                    {
                        Thread.Sleep(50);
                    }

                    string? text = Clipboard.ContainsText() ? Clipboard.GetText() : null;
                    RestoreClipboard(saved);
                    return string.IsNullOrEmpty(text) ? null : text;
                });
            }
            catch (Exception ex)
            {
                _logger.LogError($"获取选中文本失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 含换行的文本直接粘贴（逐字发送的换行符在多数应用中不会换行），
        /// 其余用 Unicode SendInput 输入，发送失败时改用剪贴板粘贴
        /// </summary>
        private TextInputMethod TryInputText(string text)
        {
            try
            {
                if (!text.Contains('\n') && SendUnicodeText(text))
                {
                    return TextInputMethod.SendKeys;
                }

                return RunOnStaThread(() => PasteText(text)) ? TextInputMethod.Clipboard : TextInputMethod.Unknown;
            }
            catch (Exception ex)
            {
                _logger.LogError($"文本输入异常: {ex.Message}");
                return TextInputMethod.Unknown;
            }
        }

        private static bool SendUnicodeText(string text)
        {
            var inputs = new List<KeyboardSimulator.INPUT>(text.Length * 2);
            foreach (char c in text)
            {
                inputs.Add(KeyboardSimulator.KeyInput(0, c, KeyboardSimulator.KEYEVENTF_UNICODE));
                inputs.Add(KeyboardSimulator.KeyInput(0, c, KeyboardSimulator.KEYEVENTF_UNICODE | KeyboardSimulator.KEYEVENTF_KEYUP));
            }
            return KeyboardSimulator.Send(inputs);
        }

        /// <summary>
        /// 在 STA 线程上执行：暂存剪贴板、写入文本、发送 Ctrl+V、恢复剪贴板
        /// </summary>
        private bool PasteText(string text)
        {
            var saved = SnapshotClipboard();
            Clipboard.SetText(text);
            bool sent = KeyboardSimulator.Send(new List<KeyboardSimulator.INPUT>
            {
                Key(VK_CONTROL, false), Key(VK_V, false), Key(VK_V, true), Key(VK_CONTROL, true)
            });
            Thread.Sleep(PasteSettleDelayMs);
            RestoreClipboard(saved);
            return sent;
        }

        private static KeyboardSimulator.INPUT Key(ushort vk, bool up)
        {
            return KeyboardSimulator.KeyInput(vk, 0, up ? KeyboardSimulator.KEYEVENTF_KEYUP : 0);
        }

        /// <summary>
        /// 复制当前剪贴板的各格式数据，无法读取的格式跳过
        /// </summary>
        private DataObject? SnapshotClipboard()
        {
            var current = Clipboard.GetDataObject();
            if (current == null) return null;

            var copy = new DataObject();
            foreach (var format in current.GetFormats(false))
            {
                try
                {
                    var data = current.GetData(format, false);
                    if (data != null) copy.SetData(format, data, false);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug($"剪贴板格式 {format} 无法保存: {ex.Message}");
                }
            }
            return copy;
        }

        private void RestoreClipboard(DataObject? saved)
        {
            try
            {
                if (saved == null || saved.GetFormats(false).Length == 0)
                {
                    Clipboard.Clear();
                }
                else
                {
                    Clipboard.SetDataObject(saved, true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"恢复剪贴板失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 剪贴板需要 STA 线程；调用方可能在线程池上。始终另起线程，
        /// 使 UI 线程在等待时仍能处理本进程低级钩子的回调
        /// </summary>
        private static T RunOnStaThread<T>(Func<T> func)
        {
            T result = default!;
            Exception? error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    result = func();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            thread.Join();

            if (error != null) ExceptionDispatchInfo.Throw(error);
            return result;
        }
    }
}
