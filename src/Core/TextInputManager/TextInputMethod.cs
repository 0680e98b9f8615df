/*
 * Text entry methods; Unknown comes first, so it is the enum's default value.
 */
using NAudio.CoreAudioApi;
using selnetor.Core.ConfigManager;

namespace selnetor.Core.TextInputManager
{
    // 文本输入方式枚举
    public enum TextInputMethod
    {
        Unknown,
        SendKeys,
        Clipboard,
    }
}
