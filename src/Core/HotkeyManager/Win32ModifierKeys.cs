/*
 * Flag enum of single-bit modifier values that can be passed directly as a Win32 modifier mask;
 * combine members with bitwise OR, with None as zero.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace selnetor.Core.HotkeyManager
{
    [Flags]
    public enum Win32ModifierKeys : uint
    {
        None = 0,
        Alt = 0x0001,      // MOD_ALT
        Control = 0x0002,  // MOD_CONTROL  
        Shift = 0x0004,    // MOD_SHIFT
        Windows = 0x0008   // MOD_WIN
    }
}
