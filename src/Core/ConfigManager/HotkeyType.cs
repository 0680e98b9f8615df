/*
 * Six hotkey key choices, each pinned to an explicit value from 0 to 5, so a member's number does
 * not change if the declarations are reordered.
 */
using Newtonsoft.Json;
using selnetor.Models;
using selnetor.Models.APIModels;
using Selnetor.WPF.Views;
using Selnetor.WPF.Properties;
using static System.Net.Mime.MediaTypeNames;

namespace selnetor.Core.ConfigManager
{
    public enum HotkeyType
    {
        Fn = 0,
        RightCtrl = 1,
        LeftCtrl = 2,
        CapsLock = 3,
        LeftAlt = 4,
        RightAlt = 5,
    }
}
