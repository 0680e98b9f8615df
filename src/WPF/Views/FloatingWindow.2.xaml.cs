using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using selnetor;
using selnetor.Core;
using selnetor.Core.AudioManager;
using selnetor.Core.ConfigManager;
using Selnetor.WPF.Controls;
using Selnetor.WPF.Properties;

namespace Selnetor.WPF.Views
{
    /// <summary>
    /// The explicit int values suggest these may be stored as numbers, so renumbering could change
    /// how saved values are read.
    /// </summary>
    public enum WindowSize : int
    {
        Small = 0,
        Large = 1
    }

    /// <summary>
    /// States are numbered in the order of a recording session; keep the numbers stable if they are
    /// stored or compared.
    /// </summary>
    public enum FloatingWindowState : int
    {
        Small = 0,
        Recording = 1,
        RealtimeRecognizing = 2,
        Recognizing = 3,
        Finished = 4
    }
}
