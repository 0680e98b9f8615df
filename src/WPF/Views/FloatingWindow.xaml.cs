/*
 * Shows a small, always-on-top status overlay for a voice recording session. It is reached through
 * the lazily created singleton `Instance`. Callers drive it through SetState or the public
 * Start/Complete methods. Those methods switch which content grid is visible, start or stop the
 * dispatcher timers, attach the audio recorder callback, and play storyboards loaded from window
 * resources. The `isAnimating` flag is shared by all resize paths: it is raised when a storyboard
 * begins and cleared in that storyboard's Completed handler, and state methods that find it raised
 * retry every 100 ms. Audio levels land in a 12-value buffer, and UpdateWaveform reduces that
 * buffer to five smoothed bars on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using selnetor;
using selnetor.Core;
using selnetor.Core.ConfigManager;
using selnetor.Core.AudioManager;
using selnetor.Utils.Logger;
using Selnetor.WPF.Controls;
using Selnetor.WPF.Properties;

namespace Selnetor.WPF.Views
{
    /// <summary>
    /// Records whether MainBorder has settled at its compact or expanded size. The live-recording
    /// layout also counts as Large. Completed handlers update this value only after a storyboard
    /// finishes, so during an animation it still holds the previous size.
    /// </summary>
    public enum WindowSize : int
    {
        Small = 0,
        Large = 1
    }

    /// <summary>
    /// 悬浮窗状态枚举
    /// States are numbered in the order of a recording session; keep the numbers stable if they are
    /// stored or compared.
    /// </summary>
    public enum FloatingWindowState : int
    {
        Small = 0,          // 小状态，隐藏
        Recording = 1,      // 录音状态，显示小波形
        RealtimeRecognizing = 2, // 流式识别状态，显示大窗口+实时文字
        Recognizing = 3,    // 传统识别中，显示动画
        /// <summary>
        /// Finished does not last: 300 ms after CompleteRecognition, if no new session has changed
        /// the state, the window collapses, hides and reports Recording.
        /// </summary>
        Finished = 4        // 识别完成
    }

    /// <summary>
    /// 悬浮窗体
    /// 负责处理悬浮窗的显示、隐藏、波形显示等功能
    /// </summary>
    public partial class FloatingWindow : Window
    {
        #region Windows API 用于获取前台应用信息
        /// <summary>
        /// Returns the handle of the window the user is currently working in. UpdateCurrentAppIcon
        /// passes it to GetWindowThreadProcessId to find the owning process, whose icon is then
        /// shown.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        /// <summary>
        /// SetWindowLong and GetWindowLong are used as a read-modify-write pair on the extended
        /// style word, so that style bits set by WPF are kept.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        #endregion

        #region 常量定义
        /// <summary>
        /// GWL_EXSTYLE selects the extended style word. WS_EX_TOOLWINDOW keeps a window off the
        /// taskbar and out of Alt+Tab. WS_EX_APPWINDOW would force a taskbar button, so it is
        /// cleared.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_APPWINDOW = 0x00040000;
        #endregion

        #region 私有字段
        private readonly ILogger _logger;
        /// <summary>
        /// Defaults to Small (0). SetState's Small branch and the Start/Complete/Reset methods
        /// write it. ResetToInitialState and the delayed step in CompleteRecognition leave it at
        /// Recording even though the window is hidden or compact.
        /// </summary>
        private FloatingWindowState currentState;
        private WindowSize currentSize = WindowSize.Small;
        /// <summary>
        /// Each tick fills audioSamples with random values while the state is Recording and the
        /// waveform is visible. The completion, reset and close paths stop it.
        /// </summary>
        private DispatcherTimer? animationTimer;
        /// <summary>
        /// Started in SetupTimers and kept running until OnClosed. Every 2 s it re-asserts Topmost
        /// through EnsureVisible.
        /// </summary>
        private DispatcherTimer? visibilityTimer;
        private DispatcherTimer? waveformTimer;
        private DispatcherTimer? hueTimer;
        /// <summary>
        /// True from the moment a resize storyboard begins until its Completed handler runs. Every
        /// Animate* method returns at once while it is true. StartRecording,
        /// StartRealtimeRecognizing and StartRecognition poll it every 100 ms.
        /// </summary>
        private bool isAnimating = false;
        /// <summary>
        /// While false, WaveformTimer_Tick overwrites audioSamples with a synthetic sine pattern.
        /// Either data path sets it to true. Connecting and disconnecting the recorder reset it to
        /// false.
        /// </summary>
        private bool hasRealAudioData = false;
        /// <summary>
        /// Hue in degrees. HueTimer_Tick steps it by 6, so it takes values 0, 6, … 354.
        /// StartRecording resets it to 0.
        /// </summary>
        private float currentHue = 0f;
        private BitmapSource? currentAppIcon;
        private Storyboard? expandAnimation;
        private Storyboard? collapseAnimation;
        private Storyboard? rippleAnimation;
        private Storyboard? liveExpandAnimation;
        private Storyboard? pulseAnimation;
        /// <summary>
        /// Created on first access to Instance and cleared in OnClosed, so a later access builds a
        /// new window.
        /// </summary>
        private static FloatingWindow? instance;
        private static readonly object lockObject = new object();
        private AnchorPoint currentAnchor = AnchorPoint.BottomCenter;
        /// <summary>
        /// Twelve normalized levels in [0, 1]. The audio callbacks, the test method and the timers
        /// write them; UpdateWaveform reads them.
        /// </summary>
        private double[] audioSamples = new double[12];
        /// <summary>
        /// UpdateWaveform indexes this by bar number, so its length must match the five bars built
        /// in SetupWaveformBars.
        /// </summary>
        private double[] smoothedSamples = new double[5]; // 平滑后的数据数组
        private Random random = new Random();
        private string currentRealtimeText = "";
        /// <summary>
        /// Chooses between the "listening" and "processing tail" placeholder texts in
        /// UpdateRealtimeText. StartRealtimeRecognizing, CompleteRecognition and
        /// ResetToInitialState reset it.
        /// </summary>
        private bool _isProcessingTailSound = false;
        private readonly float hueAnimationSpeed = 2.0f; // 彩虹动画速度
        private readonly float minIntensityThreshold = 0.05f; // 最小强度阈值
        /// <summary>
        /// Scales RMS levels from the recorder before clamping. An RMS of 0.01 gives 0.5, and
        /// anything at or above 0.02 saturates at 1.
        /// </summary>
        private readonly float audioSensitivityMultiplier = 50.0f; // 音频敏感度放大倍数
        private string currentAppName = ""; // 当前应用名称，用于实时识别状态显示
        /// <summary>
        /// Keyed by process name, so two executables with the same process name share one icon.
        /// Entries are only removed in OnClosed.
        /// </summary>
        private Dictionary<string, BitmapSource> iconCache = new Dictionary<string, BitmapSource>();

        // 波形条矩形集合
        private List<Rectangle> waveformBars = new List<Rectangle>();

        /// <summary>
        /// These sizes belong to MainBorder, not to the window. The window itself stays 180x32, and
        /// SetPosition places the window by its own Width and Height.
        /// </summary>
        private readonly Size smallSize = new Size(30, 8);
        private readonly Size largeSize = new Size(80, 24);
        private readonly int margin = 10;
        #endregion

        #region 公共属性
        /// <summary>
        /// 当前状态
        /// </summary>
        public FloatingWindowState CurrentState => currentState;

        /// <summary>
        /// 用户交互事件
        /// </summary>
        public static event EventHandler? UserInteracted;

        /// <summary>
        /// 位置变化事件
        /// </summary>
        public static event EventHandler? PositionChanged;

        /// <summary>
        /// Uses double-checked locking, so only one window is constructed. Constructing it creates
        /// a WPF Window, so the first access has to happen on a thread that can host WPF UI.
        /// </summary>
        public static FloatingWindow Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (lockObject)
                    {
                        if (instance == null)
                        {
                            instance = new FloatingWindow();
                        }
                    }
                }
                return instance;
            }
        }
        #endregion

        /// <summary>
        /// The order is required. InitializeComponent must run first so that MainBorder,
        /// WaveformCanvas and the other named elements exist. The bars are built before the timers
        /// so the first tick finds them. Positioning runs before any Show, using the fixed 180x32
        /// window size.
        /// </summary>
        private FloatingWindow()
        {
            InitializeComponent();
            // The logger is assigned before InitializeFloatingWindow because every setup step
            // logs.
            _logger = LoggerFactory.GetLogger("FloatingWindow");

            InitializeFloatingWindow();
            SetupWaveformBars();
            SetupTimers();
            LoadAnimations();
            SetupWindowStyles();
            SetupDragBehavior();
            SetupEventHandlers();
        }

        #region 初始化方法

        /// <summary>
        /// 初始化悬浮窗
        /// </summary>
        private void InitializeFloatingWindow()
        {
            _logger.LogInfo("===== 开始初始化悬浮窗 =====");

            // 设置初始状态
            Width = 180;
            // The window keeps this fixed 180x32 frame, and only MainBorder inside it is resized.
            // The live-recording fallback later grows MainBorder to fill the same 180x32.
            Height = 32;
            MainBorder.Width = smallSize.Width;
            MainBorder.Height = smallSize.Height;
            MainBorder.CornerRadius = new CornerRadius(3);
            MainBorder.Opacity = 0.3;

            _logger.LogInfo($"设置MainBorder初始尺寸和透明度");

            try
            {
                var positionString = ConfigManager.Shared.GetFloatingWindowPosition();
                _logger.LogInfo($"从配置文件读取到位置字符串: '{positionString}'");

                // Any string not listed maps to BottomCenter. For example "Center" or an empty
                // value gives BottomCenter, and AnchorPoint.Center cannot be reached from
                // configuration.
                var anchor = positionString switch
                {
                    "TopLeft" => AnchorPoint.TopLeft,
                    "TopCenter" => AnchorPoint.TopCenter,
                    "TopRight" => AnchorPoint.TopRight,
                    "BottomLeft" => AnchorPoint.BottomLeft,
                    "BottomCenter" => AnchorPoint.BottomCenter,
                    "BottomRight" => AnchorPoint.BottomRight,
                    "center" => AnchorPoint.BottomCenter, // 兼容旧值
                    _ => AnchorPoint.BottomCenter
                };

                _logger.LogInfo($"映射到锚点枚举: {anchor}");
                _logger.LogInfo($"调用SetPosition前的窗口位置: Left={Left}, Top={Top}");

                // SetPosition also sets MainBorder's alignment, so the compact border hugs the
                // same edge of the window that the window hugs on screen.
                SetPosition(anchor);

                _logger.LogInfo($"调用SetPosition后的窗口位置: Left={Left}, Top={Top}");

                // 确保悬浮窗置顶
                Topmost = true;

                _logger.LogInfo($"悬浮窗初始化完成，配置位置: {positionString}, 映射锚点: {anchor}, 最终位置: Left={Left}, Top={Top}, 置顶: true");
            }
            catch (Exception ex)
            {
                _logger.LogError($"加载悬浮窗配置失败: {ex.Message}，使用默认值");
                _logger.LogError($"异常堆栈: {ex.StackTrace}");
                SetPosition(AnchorPoint.BottomCenter);
                Topmost = true;
                _logger.LogInfo($"使用默认位置后的窗口位置: Left={Left}, Top={Top}");
            }

            _logger.LogInfo("===== 悬浮窗初始化完成 =====");
        }

        /// <summary>
        /// 设置窗口样式，在任务栏中隐藏
        /// </summary>
        private void SetupWindowStyles()
        {
            // The native handle exists only after the window has been created, so the style change
            // is deferred to Loaded instead of being made in the constructor.
            Loaded += (s, e) =>
            {
                var helper = new WindowInteropHelper(this);
                IntPtr handle = helper.Handle;
                int exStyle = GetWindowLong(handle, GWL_EXSTYLE);
                // Sets the tool-window bit and clears the app-window bit, leaving all other
                // extended style bits as they were.
                exStyle = (exStyle | WS_EX_TOOLWINDOW) & ~WS_EX_APPWINDOW;
                SetWindowLong(handle, GWL_EXSTYLE, exStyle);

                _logger.LogInfo("已设置窗口样式，移除任务栏图标");
            };
        }

        /// <summary>
        /// 设置拖动行为
        /// </summary>
        private void SetupDragBehavior()
        {
            // Dragging is limited to the compact state. While expanded, a press does nothing apart
            // from logging.
            MainBorder.MouseLeftButtonDown += (s, e) =>
            {
                _logger.LogInfo($"[MOUSE_EVENT] MouseLeftButtonDown - 当前窗口大小: {currentSize}, 当前状态: {currentState}");

                // 只允许在小窗口状态下拖动
                if (currentSize == WindowSize.Small)
                {
                    try
                    {
                        var position = e.GetPosition(MainBorder);

                        // 获取实际可见区域大小
                        var actualWidth = MainBorder.ActualWidth > 0 ? MainBorder.ActualWidth : MainBorder.Width;
                        var actualHeight = MainBorder.ActualHeight > 0 ? MainBorder.ActualHeight : MainBorder.Height;

                        _logger.LogInfo($"[MOUSE_EVENT] 点击位置: ({position.X:F2}, {position.Y:F2}), 视觉尺寸: {actualWidth:F2}x{actualHeight:F2}");
                        _logger.LogInfo($"[MOUSE_EVENT] 当前边框尺寸: Width={actualWidth:F2}, Height={actualHeight:F2}");

                        // 可见区域从(0,0)开始
                        double visibleLeft = 0;
                        double visibleTop = 0;
                        double visibleRight = actualWidth;
                        double visibleBottom = actualHeight;

                        _logger.LogInfo($"[MOUSE_EVENT] 可见区域: Left={visibleLeft:F2}, Top={visibleTop:F2}, Right={visibleRight:F2}, Bottom={visibleBottom:F2}");

                        // 只有点击在可见区域内才允许拖动
                        if (position.X >= visibleLeft && position.X <= visibleRight &&
                            position.Y >= visibleTop && position.Y <= visibleBottom)
                        {
                            _logger.LogInfo($"[MOUSE_EVENT] 点击在可见区域内，开始拖动");
                            // UserInteracted is raised before DragMove because DragMove does not
                            // return until the mouse button is released.
                            UserInteracted?.Invoke(this, EventArgs.Empty);
                            DragMove();
                        }
                        else
                        {
                            _logger.LogInfo($"[MOUSE_EVENT] 点击在可见区域外，忽略拖动");
                        }
                    }
                    catch (Exception ex)
                    {
                        // DragMove throws if the left button is no longer down when it runs. The
                        // handler logs that failure and swallows it.
                        _logger.LogError($"窗口拖动失败: {ex.Message}");
                    }
                }
                else
                {
                    _logger.LogInfo($"[MOUSE_EVENT] 当前为大窗口状态，不允许拖动");
                }
            };
        }

        /// <summary>
        /// 设置事件处理器
        /// </summary>
        private void SetupEventHandlers()
        {
            // 监听位置变化事件
            LocationChanged += (s, e) =>
            {
                _logger.LogInfo($"[POSITION_CHANGED] 悬浮窗位置改变: Left={Left}, Top={Top}");
                PositionChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        /// <summary>
        /// 设置波形条
        /// </summary>
        private void SetupWaveformBars()
        {
            // Clearing both the canvas and the list lets this method run again, as StartRecording
            // does when the list is empty, without duplicating bars.
            WaveformCanvas.Children.Clear();
            waveformBars.Clear();

            // 简化的5条波形条配置
            int barCount = 5;
            double barWidth = 3;
            double spacing = 3;
            double waveformHeight = 20;
            // The minimum bar height is 1, which is 5 percent of the 20-unit waveform height.
            double minHeight = waveformHeight * 0.05;

            // 计算总宽度并居中
            double totalBarsWidth = barCount * barWidth + (barCount - 1) * spacing;
            // An unset Width is NaN, and NaN fails the > 0 test, so the fallback of 50 applies.
            double canvasWidth = WaveformCanvas.Width > 0 ? WaveformCanvas.Width : 50;
            double startX = (canvasWidth - totalBarsWidth) / 2 - 8; // 向左偏移8个像素，考虑应用图标宽度

            for (int i = 0; i < barCount; i++)
            {
                var bar = new Rectangle
                {
                    Width = barWidth,
                    Height = minHeight,
                    Fill = new SolidColorBrush(Color.FromRgb(255, 152, 0)), // 橙色
                    RadiusX = 2,
                    RadiusY = 2
                };

                double left = startX + i * (barWidth + spacing);
                // Centres the 1-unit bar on the 20-unit line: 10 − 0.5 = 9.5.
                double top = waveformHeight / 2 - minHeight / 2; // 垂直居中

                Canvas.SetLeft(bar, left);
                Canvas.SetTop(bar, top);
                WaveformCanvas.Children.Add(bar);
                waveformBars.Add(bar);
            }

            _logger.LogInfo($"波形初始化完成，创建 {waveformBars.Count} 个波形条");
        }

        /// <summary>
        /// 设置定时器
        /// </summary>
        private void SetupTimers()
        {
            animationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            animationTimer.Tick += AnimationTimer_Tick;

            // 波形更新定时器 - 快速更新
            waveformTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(33) // ~30 FPS
            };
            waveformTimer.Tick += WaveformTimer_Tick;

            // 彩虹色调动画定时器 - 更慢更平滑
            hueTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(83) // ~12 FPS，降低色彩变化频率
            };
            hueTimer.Tick += HueTimer_Tick;

            // Unlike the other timers, this one starts immediately and runs for the window's whole
            // lifetime.
            visibilityTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            visibilityTimer.Tick += VisibilityTimer_Tick;
            visibilityTimer.Start();
        }

        /// <summary>
        /// 加载动画
        /// </summary>
        private void LoadAnimations()
        {
            // FindResource throws if a key is missing. The `as` cast gives null when the resource
            // is not a Storyboard. Each Animate* method has a direct property-setting fallback for
            // a null storyboard.
            expandAnimation = FindResource("ExpandAnimation") as Storyboard;
            collapseAnimation = FindResource("CollapseAnimation") as Storyboard;
            rippleAnimation = FindResource("RippleAnimation") as Storyboard;
            liveExpandAnimation = FindResource("LiveExpandAnimation") as Storyboard;
            pulseAnimation = FindResource("PulseAnimation") as Storyboard;

            if (expandAnimation != null)
            {
                // These Completed handlers are where isAnimating is cleared and currentSize
                // changes after a storyboard, so they must stay attached for the retry loops to
                // end.
                expandAnimation.Completed += (s, e) =>
                {
                    isAnimating = false;
                    currentSize = WindowSize.Large;
                };
            }

            if (liveExpandAnimation != null)
            {
                liveExpandAnimation.Completed += (s, e) =>
                {
                    isAnimating = false;
                    currentSize = WindowSize.Large;
                };
            }

            if (collapseAnimation != null)
            {
                collapseAnimation.Completed += (s, e) =>
                {
                    isAnimating = false;
                    currentSize = WindowSize.Small;
                    // 动画完成后再隐藏内容
                    var hideTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(50)
                    };
                    hideTimer.Tick += (sender, args) =>
                    {
                        hideTimer.Stop();
                        if (isAnimating) return; // 新录音已开始展开，不再隐藏它刚显示的内容
                        StandardModeGrid.Visibility = Visibility.Collapsed;
                        LiveRecordingGrid.Visibility = Visibility.Collapsed;
                    };
                    hideTimer.Start();
                };
            }
        }
        #endregion

        #region 动态颜色方法
        /// <summary>
        /// 更新音频样本数据（向后兼容方法）
        /// </summary>
        public static void UpdateWithAudioSamples(double[] audioSamples)
        {
            // Does nothing when the window has not been created yet, and it does not create one.
            instance?.UpdateAudioSamples(audioSamples);
        }

        /// <summary>
        /// 获取调试信息（用于调试日志）
        /// </summary>
        public static string GetDebugInfo()
        {
            // Reads the singleton without creating it, so it is safe to call for logging before
            // the window exists.
            if (instance == null) return "单例不存在";
            return $"状态: {instance.currentState}, 窗口大小: {instance.currentSize}, 音频数据: {instance.hasRealAudioData}";
        }

        /// <summary>
        /// 强制测试波形显示
        /// </summary>
        public void ForceTestWaveform()
        {
            // Ignored in any state other than Recording.
            if (currentState != FloatingWindowState.Recording) return; // 只在录音状态测试

            double[] testData = new double[] {
                0.9, 0.2, 0.8, 0.3, 0.7, 0.6, 0.9, 0.1, 0.8, 0.4, 0.7, 0.5
            };

            for (int i = 0; i < Math.Min(audioSamples.Length, testData.Length); i++)
            {
                // UpdateWaveform samples indices 0, 2, 4, 7 and 9 of this buffer, so the bars aim
                // at 0.9, 0.8, 0.7, 0.1 and 0.4 before smoothing. Unless real audio has arrived,
                // the next waveform tick overwrites them with the sine pattern.
                audioSamples[i] = testData[i];
            }

            _logger.LogInfo($"测试波形数据: [{string.Join(", ", testData.Select(x => x.ToString("F1")))}]");

            // 立即更新显示
            Dispatcher.BeginInvoke(new Action(() => UpdateWaveform()));
        }

        /// <summary>
        /// 静态测试方法
        /// </summary>
        public static void TestWaveform()
        {
            instance?.ForceTestWaveform();
        }
        #endregion

        /// <summary>
        /// 设置窗口位置
        /// </summary>
        public void SetPosition(AnchorPoint anchor)
        {
            _logger.LogInfo($"===== SetPosition开始 =====");
            _logger.LogInfo($"输入锚点: {anchor}");
            _logger.LogInfo($"设置前窗口位置: Left={Left}, Top={Top}");

            currentAnchor = anchor;

            // 获取屏幕工作区域
            var workArea = SystemParameters.WorkArea;

            _logger.LogInfo($"工作区域: Left={workArea.Left}, Top={workArea.Top}, Width={workArea.Width}, Height={workArea.Height}");

            // 使用实际窗口尺寸，而不是从Size枚举获取
            double windowWidth = Width;
            double windowHeight = Height;

            _logger.LogInfo($"窗口实际大小: Width={windowWidth}, Height={windowHeight}");

            // 视觉元素的实际大小
            double visualWidth = currentSize == WindowSize.Small ? smallSize.Width : largeSize.Width;
            double visualHeight = currentSize == WindowSize.Small ? smallSize.Height : largeSize.Height;

            _logger.LogInfo($"当前窗口大小状态: {currentSize}");
            _logger.LogInfo($"视觉大小: Width={visualWidth}, Height={visualHeight}");
            _logger.LogInfo($"边距: {margin}");

            Point position;
            switch (anchor)
            {
                case AnchorPoint.TopLeft:
                    // 设置UI对齐方式
                    MainBorder.HorizontalAlignment = HorizontalAlignment.Left;
                    MainBorder.VerticalAlignment = VerticalAlignment.Top;
                    // 窗口级别也用左上角坐标
                    position = new Point(workArea.Left + margin, workArea.Top + margin);
                    break;

                case AnchorPoint.TopCenter:
                    MainBorder.HorizontalAlignment = HorizontalAlignment.Center;
                    MainBorder.VerticalAlignment = VerticalAlignment.Top;
                    position = new Point(workArea.Left + (workArea.Width - windowWidth) / 2, workArea.Top + margin);
                    break;

                case AnchorPoint.TopRight:
                    MainBorder.HorizontalAlignment = HorizontalAlignment.Right;
                    MainBorder.VerticalAlignment = VerticalAlignment.Top;
                    position = new Point(workArea.Right - windowWidth - margin, workArea.Top + margin);
                    break;

                case AnchorPoint.BottomLeft:
                    MainBorder.HorizontalAlignment = HorizontalAlignment.Left;
                    MainBorder.VerticalAlignment = VerticalAlignment.Bottom;
                    position = new Point(workArea.Left + margin, workArea.Bottom - windowHeight - margin);
                    break;

                case AnchorPoint.BottomCenter:
                    MainBorder.HorizontalAlignment = HorizontalAlignment.Center;
                    MainBorder.VerticalAlignment = VerticalAlignment.Bottom;
                    position = new Point(workArea.Left + (workArea.Width - windowWidth) / 2, workArea.Bottom - windowHeight - margin);
                    break;

                case AnchorPoint.BottomRight:
                    MainBorder.HorizontalAlignment = HorizontalAlignment.Right;
                    MainBorder.VerticalAlignment = VerticalAlignment.Bottom;
                    position = new Point(workArea.Right - windowWidth - margin, workArea.Bottom - windowHeight - margin);
                    break;

                case AnchorPoint.Center:
                    MainBorder.HorizontalAlignment = HorizontalAlignment.Center;
                    MainBorder.VerticalAlignment = VerticalAlignment.Center;
                    position = new Point(workArea.Left + (workArea.Width - windowWidth) / 2, workArea.Top + (workArea.Height - windowHeight) / 2);
                    break;

                // Covers any enum value not listed above and places it like BottomCenter.
                default:
                    MainBorder.HorizontalAlignment = HorizontalAlignment.Center;
                    MainBorder.VerticalAlignment = VerticalAlignment.Bottom;
                    position = new Point(workArea.Left + (workArea.Width - windowWidth) / 2, workArea.Bottom - windowHeight - margin);
                    break;
            }

            Left = position.X;
            Top = position.Y;

            _logger.LogInfo($"设置后窗口位置: Left={Left}, Top={Top}");
            _logger.LogInfo($"===== SetPosition完成 =====");
        }

        /// <summary>
        /// 设置状态
        /// </summary>
        public void SetState(FloatingWindowState state)
        {
            _logger.LogInfo($"[STATE] SetState - 从 {currentState} 切换到 {state}，当前窗口大小: {currentSize}");
            _logger.LogInfo($"[Debug][FloatingWindow][SetState] target={state}, current={currentState}, size={currentSize}, standardGrid={StandardModeGrid.Visibility}, liveGrid={LiveRecordingGrid.Visibility}, waveform={WaveformCanvas.Visibility}, loading={LoadingGrid.Visibility}, appIcon={AppIcon.Visibility}, liveIcon={LiveAppIcon.Visibility}");

            // 立即执行状态切换，不等待动画完成
            switch (state)
            {
                case FloatingWindowState.Small:
                    // 如果当前是大窗口，播放收缩动画
                    if (currentSize != WindowSize.Small)
                    {
                        // AnimateToSmall returns at once if a storyboard is already running, so in
                        // that case no collapse starts here.
                        AnimateToSmall();
                    }
                    else
                    {
                        // 如果已经是小窗口，直接设置状态
                        currentSize = WindowSize.Small;
                        MainBorder.Width = smallSize.Width;
                        MainBorder.Height = smallSize.Height;
                        MainBorder.CornerRadius = new CornerRadius(3);
                        MainBorder.Opacity = 0.5;
                    }

                    // 立即隐藏所有控件并停止动画
                    _logger.LogInfo($"[STATE] 隐藏所有控件并停止动画");
                    // These controls are hidden at once. The content grids themselves are
                    // collapsed later, by the collapse storyboard's Completed handler.
                    WaveformCanvas.Visibility = Visibility.Collapsed;
                    LoadingGrid.Visibility = Visibility.Collapsed;
                    AppIcon.Visibility = Visibility.Collapsed;
                    waveformTimer?.Stop();
                    rippleAnimation?.Stop();

                    // 确保状态在最后设置，避免竞争条件
                    currentState = state;
                    _logger.LogInfo($"[STATE] 确保窗口可见");
                    // The window is shown even in the Small state, so a compact indicator stays on
                    // screen.
                    Show();
                    break;

                case FloatingWindowState.Recording:
                    StartRecording();
                    break;

                case FloatingWindowState.RealtimeRecognizing:
                    StartRealtimeRecognizing();
                    break;

                case FloatingWindowState.Recognizing:
                    StartRecognition();
                    break;

                case FloatingWindowState.Finished:
                    CompleteRecognition();
                    break;
            }
        }

        #region 状态控制方法

        /// <summary>
        /// 动画到小尺寸
        /// </summary>
        private void AnimateToSmall()
        {
            // A collapse requested while another storyboard runs is dropped rather than queued.
            if (isAnimating) return;

            isAnimating = true;

            // 播放收缩动画 - 包含窗口撑开效果
            if (collapseAnimation != null)
            {
                collapseAnimation.Begin();
            }
            else
            {
                // 如果没有动画资源，直接设置状态
                MainBorder.Width = smallSize.Width;
                MainBorder.Height = smallSize.Height;

                MainBorder.CornerRadius = new CornerRadius(3);
                MainBorder.Opacity = 0.3;

                isAnimating = false;
                currentSize = WindowSize.Small;

                // 隐藏所有内容
                StandardModeGrid.Visibility = Visibility.Collapsed;
                LiveRecordingGrid.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 动画到大尺寸
        /// </summary>
        private void AnimateToLarge()
        {
            // Like AnimateToSmall, this does nothing while another resize is in progress.
            if (isAnimating) return;

            isAnimating = true;

            // 播放展开动画 - 包含窗口撑开效果
            if (expandAnimation != null)
            {
                expandAnimation.Begin();
            }
            else
            {
                // 如果没有动画资源，直接设置状态
                MainBorder.Width = largeSize.Width;
                MainBorder.Height = largeSize.Height;

                MainBorder.CornerRadius = new CornerRadius(12);
                MainBorder.Opacity = 0.95;

                isAnimating = false;
                currentSize = WindowSize.Large;
            }
        }

        /// <summary>
        /// 动画到实时识别状态 - 横向扩展
        /// </summary>
        private void AnimateToLiveRecording()
        {
            if (isAnimating) return;

            isAnimating = true;

            // 播放实时识别扩展动画
            if (liveExpandAnimation != null)
            {
                liveExpandAnimation.Begin();
            }
            else
            {
                // 如果没有动画资源，直接设置状态
                MainBorder.Width = 180;
                MainBorder.Height = 32;
                MainBorder.CornerRadius = new CornerRadius(10);
                MainBorder.Opacity = 0.85;

                isAnimating = false;
                currentSize = WindowSize.Large; // 实时识别也算大窗口
            }
        }

        /// <summary>
        /// 切换窗口大小
        /// </summary>
        public void ToggleSize()
        {
            // Checked here as well as in the Animate* methods, so a toggle during an animation
            // changes nothing.
            if (isAnimating) return;

            if (currentSize == WindowSize.Small)
            {
                AnimateToLarge();
            }
            else
            {
                AnimateToSmall();
            }
        }

        /// <summary>
        /// 开始录音
        /// </summary>
        public void StartRecording()
        {
            // While a storyboard runs, a one-shot 100 ms timer calls this method again. The call
            // repeats until the flag clears, and then the body runs once for that request.
            if (isAnimating)
            {
                // 等待当前动画完成
                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(100)
                };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    StartRecording();
                };
                timer.Start();
                return;
            }

            StandardModeGrid.Visibility = Visibility.Visible;
            LiveRecordingGrid.Visibility = Visibility.Collapsed; // 确保隐藏实时识别界面
            // The icon comes from whatever window is in the foreground at the moment recording
            // starts.
            UpdateCurrentAppIcon();
            currentState = FloatingWindowState.Recording;

            _logger.LogInfo($"开始录音状态，当前窗口大小: {currentSize}");
            _logger.LogInfo($"[Debug][FloatingWindow][StartRecording] iconNull={(currentAppIcon == null)}, currentApp='{currentAppName}', size={currentSize}, standardGridBefore={StandardModeGrid.Visibility}, waveformBefore={WaveformCanvas.Visibility}, appIconBefore={AppIcon.Visibility}");

            // Both branches show the waveform and start the audio feed. Only the compact branch
            // then expands, so that the expansion reveals content that is already visible.
            if (currentSize == WindowSize.Small)
            {
                // 保持小尺寸，只显示小波形和应用图标
                
                // 清理可能残留的动画和变换
                WaveformCanvas.BeginAnimation(RenderTransformProperty, null);
                WaveformCanvas.RenderTransform = new TranslateTransform(0, 0);
                
                WaveformCanvas.Visibility = Visibility.Visible;
                LoadingGrid.Visibility = Visibility.Collapsed; // 隐藏加载圈

                // 重新创建波形条如果没有的话
                if (waveformBars.Count == 0)
                {
                    _logger.LogWarning("波形条为空，重新创建");
                    SetupWaveformBars();
                }

                // 显示应用图标
                if (currentAppIcon != null)
                {
                    AppIcon.Source = currentAppIcon;
                    AppIcon.Visibility = Visibility.Visible;
                }

                // Attaches the recorder callback and seeds random levels. Until the first real
                // callback, WaveformTimer_Tick draws the synthetic sine pattern.
                ConnectAudioRecorder();
                waveformTimer.Start();
                hueTimer.Start();

                // 重置彩虹相位
                currentHue = 0f;

                // 立即更新一次动态颜色
                UpdateWaveform();

                // 自动展开到大尺寸
                AnimateToLarge();
            }
            else
            {
                // 保持当前大尺寸
                MainBorder.Opacity = 0.95;
                
                // 清理可能残留的动画和变换
                WaveformCanvas.BeginAnimation(RenderTransformProperty, null);
                WaveformCanvas.RenderTransform = new TranslateTransform(0, 0);

                WaveformCanvas.Visibility = Visibility.Visible;
                LoadingGrid.Visibility = Visibility.Collapsed; // 隐藏加载圈

                // 重新创建波形条如果没有的话
                if (waveformBars.Count == 0)
                {
                    SetupWaveformBars();
                }

                // 显示应用图标
                if (currentAppIcon != null)
                {
                    AppIcon.Source = currentAppIcon;
                    AppIcon.Visibility = Visibility.Visible;
                }

                ConnectAudioRecorder();
                waveformTimer.Start();
                hueTimer.Start();

                // 重置彩虹相位
                currentHue = 0f;

                // 立即更新一次动态颜色
                UpdateWaveform();
            }
            
            // Show is harmless if the window is already visible, and it brings back a window
            // hidden by CompleteRecognition.
            Show();
            _logger.LogInfo($"[Debug][FloatingWindow][StartRecording] standardGridAfter={StandardModeGrid.Visibility}, liveGridAfter={LiveRecordingGrid.Visibility}, waveformAfter={WaveformCanvas.Visibility}, loadingAfter={LoadingGrid.Visibility}, appIconAfter={AppIcon.Visibility}, mainBorder={MainBorder.Width}x{MainBorder.Height}, opacity={MainBorder.Opacity:F2}");

            _logger.LogInfo($"录音状态设置完成");
        }

        /// <summary>
        /// 开始实时识别状态
        /// </summary>
        public void StartRealtimeRecognizing()
        {
            // Uses the same 100 ms retry as StartRecording while a resize storyboard runs.
            if (isAnimating)
            {
                // 等待当前动画完成
                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(100)
                };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    StartRealtimeRecognizing();
                };
                timer.Start();
                return;
            }

            UpdateCurrentAppIcon(); // 先更新应用图标
            _isProcessingTailSound = false;
            // The state is set before anything else, so realtime text updates that arrive during
            // the expansion are accepted instead of ignored.
            currentState = FloatingWindowState.RealtimeRecognizing;

            // 设置界面可见性 - 必须在动画之前设置
            StandardModeGrid.Visibility = Visibility.Collapsed;
            LiveRecordingGrid.Visibility = Visibility.Visible;
            _logger.LogInfo($"[Debug][FloatingWindow][StartRealtime] iconNull={(currentAppIcon == null)}, currentApp='{currentAppName}', standardGrid={StandardModeGrid.Visibility}, liveGrid={LiveRecordingGrid.Visibility}");

            // 显示应用图标
            if (currentAppIcon != null)
            {
                LiveAppIcon.Source = currentAppIcon;
                LiveAppIcon.Visibility = Visibility.Visible;
            }

            // 重置实时文本
            currentRealtimeText = "";
            // The placeholder stays until UpdateRealtimeText receives non-empty text. This mode
            // neither connects the recorder nor starts the waveform timers.
            LiveRealtimeText.Text = "聆听中...";
            LiveRealtimeText.FontWeight = FontWeights.Medium;

            // 启动脉冲动画
            if (pulseAnimation != null)
            {
                // If the pulse storyboard is missing, the indicator is held at a fixed opacity
                // instead.
                pulseAnimation.Begin();
            }
            else
            {
                LiveRecordingIndicator.Opacity = 0.8;
            }

            // 播放实时识别扩展动画 - 包含内容切换
            AnimateToLiveRecording();

            // 确保窗口显示
            Show();

            _logger.LogInfo($"[Debug][FloatingWindow][StartRealtime] liveIcon={LiveAppIcon.Visibility}, liveText='{LiveRealtimeText.Text}', indicatorOpacity={LiveRecordingIndicator.Opacity:F2}, mainBorder={MainBorder.Width}x{MainBorder.Height}, opacity={MainBorder.Opacity:F2}");
            _logger.LogInfo("开始实时识别状态");
        }

        /// <summary>
        /// 开始识别（传统方式）
        /// </summary>
        public void StartRecognition()
        {
            // Uses the same 100 ms retry as the other state entry points.
            if (isAnimating)
            {
                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(100)
                };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    StartRecognition();
                };
                timer.Start();
                return;
            }

            StandardModeGrid.Visibility = Visibility.Visible;
            LiveRecordingGrid.Visibility = Visibility.Collapsed;
            // The icon is refetched only when none is held, so normally the icon captured when
            // recording started is kept.
            if (currentAppIcon == null)
            {
                UpdateCurrentAppIcon();
            }
            currentState = FloatingWindowState.Recognizing;

            _logger.LogInfo($"[Debug][FloatingWindow][StartRecognition] iconNull={(currentAppIcon == null)}, currentApp='{currentAppName}', size={currentSize}, standardGrid={StandardModeGrid.Visibility}, waveform={WaveformCanvas.Visibility}, loading={LoadingGrid.Visibility}");

            // In the compact case the window expands first, and the waveform-to-spinner transition
            // starts 350 ms later. The timer does not check that the expansion has actually
            // finished.
            if (currentSize == WindowSize.Small)
            {
                // 小尺寸状态，需要先展开到大尺寸
                ToggleSize();

                // 等待大窗口动画完成后再开始波形到加载圈的过渡
                var delayTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(350)
                };
                delayTimer.Tick += (s, e) =>
                {
                    delayTimer.Stop();
                    StartControlTransitionToRecognizing();
                };
                delayTimer.Start();
            }
            else
            {
                StartControlTransitionToRecognizing();
            }

            // Applied at once, even though the expansion storyboard may still be running.
            MainBorder.Opacity = 0.95;

            // 显示应用图标
            if (currentAppIcon != null)
            {
                AppIcon.Source = currentAppIcon;
                AppIcon.Visibility = Visibility.Visible;
            }

            _logger.LogInfo($"[Debug][FloatingWindow][StartRecognition] standardGrid={StandardModeGrid.Visibility}, waveform={WaveformCanvas.Visibility}, loading={LoadingGrid.Visibility}, appIcon={AppIcon.Visibility}, mainBorder={MainBorder.Width}x{MainBorder.Height}");
            _logger.LogInfo("开始传统识别状态");
        }

        /// <summary>
        /// 控制状态过渡到识别状态（波形消失，加载圈展开）
        /// </summary>
        private void StartControlTransitionToRecognizing()
        {
            // 立即设置界面可见性和启动动画
            StandardModeGrid.Visibility = Visibility.Visible;
            LiveRecordingGrid.Visibility = Visibility.Collapsed;

            // 停止波形动态颜色
            waveformTimer.Stop();
            hueTimer.Stop();
            DisconnectAudioRecorder();

            // 设置控件可见性
            WaveformCanvas.Visibility = Visibility.Visible;
            LoadingGrid.Visibility = Visibility.Visible;

            // 设置加载圈初始位置（向下30像素）
            LoadingGrid.RenderTransform = new TranslateTransform(0, 30);

            // 播放过渡动画
            var transitionStoryboard = new Storyboard();

            // 波形向上消失动画
            var waveformTransformY = new DoubleAnimation
            {
                From = 0,
                To = -30, // 向上30像素
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };

            Storyboard.SetTarget(waveformTransformY, WaveformCanvas);
            // The path addresses the Y of the TranslateTransform held in RenderTransform. Begin
            // fails if, at that moment, RenderTransform is not a TranslateTransform, which is why
            // the type is checked.
            Storyboard.SetTargetProperty(waveformTransformY, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.Y)"));

            // 确保波形有TranslateTransform
            if (!(WaveformCanvas.RenderTransform is TranslateTransform))
            {
                WaveformCanvas.RenderTransform = new TranslateTransform(0, 0);
            }

            transitionStoryboard.Children.Add(waveformTransformY);

            // 加载圈向上展开动画
            var loadingTransformY = new DoubleAnimation
            {
                From = 30,
                To = 0, // 从向下30像素到位置
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };

            Storyboard.SetTarget(loadingTransformY, LoadingGrid);
            Storyboard.SetTargetProperty(loadingTransformY, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.Y)"));

            // 确保加载圈有TranslateTransform
            if (!(LoadingGrid.RenderTransform is TranslateTransform))
            {
                LoadingGrid.RenderTransform = new TranslateTransform(0, 30);
            }
            else
            {
                // 如果已经存在，直接设置初始值
                var loadingTransform = (TranslateTransform)LoadingGrid.RenderTransform;
                loadingTransform.Y = 30;
            }

            transitionStoryboard.Children.Add(loadingTransformY);

            // 动画完成后重置状态
            transitionStoryboard.Completed += (s, e) =>
            {
                WaveformCanvas.Visibility = Visibility.Collapsed;

                // 正确清理动画并恢复状态
                WaveformCanvas.BeginAnimation(RenderTransformProperty, null);
                WaveformCanvas.RenderTransform = new TranslateTransform(0, 0);  // 重置位置到原始状态
                LoadingGrid.RenderTransform = new TranslateTransform(0, 0);   // 加载圈也重置位置

                rippleAnimation?.Begin(); // 开始识别动画
            };

            try
            {
                // Begin throws if a property path cannot be resolved. The failure is logged, and
                // the Completed handler, with its ripple start, then does not run.
                transitionStoryboard.Begin();
            }
            catch (Exception ex)
            {
                _logger.LogError($"动画启动失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 完成识别
        /// </summary>
        public void CompleteRecognition()
        {
            _isProcessingTailSound = false;
            currentState = FloatingWindowState.Finished;
            rippleAnimation?.Stop();
            pulseAnimation?.Stop();
            waveformTimer.Stop();
            hueTimer.Stop();
            DisconnectAudioRecorder();
            animationTimer.Stop();

            // 延迟恢复到录音状态
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                if (currentState != FloatingWindowState.Finished) return; // 新会话已开始，不再收起和隐藏

                // 如果当前是大尺寸，收缩到小尺寸
                if (currentSize == WindowSize.Large)
                {
                    // The collapse starts on a window that is hidden immediately afterwards, so
                    // the next Show finds it compact once the storyboard has completed.
                    AnimateToSmall(); // 收缩到小尺寸
                }

                // 恢复到录音状态，但保持隐藏状态
                currentState = FloatingWindowState.Recording;

                // 完全隐藏窗口，等待下次录音
                Hide();
            };
            timer.Start();

            _logger.LogInfo("识别完成");
        }

        /// <summary>
        /// 重置到完全初始状态
        /// </summary>
        public void ResetToInitialState()
        {
            _isProcessingTailSound = false;
            isAnimating = false;
            currentState = FloatingWindowState.Recording;

            // 停止所有定时器和动画
            animationTimer.Stop();
            waveformTimer.Stop();
            hueTimer.Stop();
            DisconnectAudioRecorder();
            rippleAnimation?.Stop();

            // 重置到小状态
            if (currentSize != WindowSize.Small)
            {
                currentSize = WindowSize.Small;
                MainBorder.Width = smallSize.Width;
                MainBorder.Height = smallSize.Height;
                MainBorder.CornerRadius = new CornerRadius(3);
                MainBorder.Opacity = 0.5;
            }
            
            // 重置所有内容元素
            WaveformCanvas.Visibility = Visibility.Collapsed;
            LoadingGrid.Visibility = Visibility.Collapsed;
            AppIcon.Visibility = Visibility.Collapsed;

            // 清理所有动画和变换
            WaveformCanvas.BeginAnimation(RenderTransformProperty, null);
            WaveformCanvas.RenderTransform = new TranslateTransform(0, 0);  // 重置位置到原始状态
            LoadingGrid.BeginAnimation(RenderTransformProperty, null);
            LoadingGrid.RenderTransform = new TranslateTransform(0, 0);   // 加载圈也重置位置
            MainBorder.Opacity = 0.5;

            // 清除音频数据
            Array.Clear(audioSamples, 0, audioSamples.Length);

            // 清除应用图标
            currentAppIcon = null;
            // Clearing the icon means the next StartRecognition fetches it again from the current
            // foreground window.
            currentAppName = "";

            _logger.LogInfo("重置到初始状态");
        }
        #endregion

        #region 音频与实时文本

        /// <summary>
        /// 更新音频样本数据
        /// </summary>
        public void UpdateAudioSamples(double[] samples)
        {
            if (samples == null || samples.Length == 0) return;

            // Marking real data stops WaveformTimer_Tick from replacing these values with the
            // synthetic pattern.
            hasRealAudioData = true;

            if (samples.Length == audioSamples.Length)
            {
                for (int i = 0; i < audioSamples.Length; i++)
                {
                    audioSamples[i] = Math.Max(0, Math.Min(1, samples[i]));
                }
            }
            else if (samples.Length > audioSamples.Length)
            {
                // 按步长抽取
                int step = samples.Length / audioSamples.Length;
                for (int i = 0; i < audioSamples.Length; i++)
                {
                    double value = samples[Math.Min(i * step, samples.Length - 1)];
                    audioSamples[i] = Math.Max(0, Math.Min(1, value));
                }
            }
            else
            {
                // 数据不足时用最后一个值补齐
                var padded = new List<double>();
                foreach (double value in samples)
                {
                    padded.Add(Math.Max(0, Math.Min(1, value)));
                }
                while (padded.Count < audioSamples.Length)
                {
                    padded.Add(padded.Count > 0 ? padded.Last() : 0);
                }
                for (int i = 0; i < audioSamples.Length; i++)
                {
                    audioSamples[i] = padded[i];
                }
            }

            // The buffer is written on the caller's thread, and only the redraw is queued onto the
            // window's dispatcher.
            Dispatcher.BeginInvoke(new Action(() => UpdateWaveform()));
        }

        /// <summary>
        /// 更新实时识别文本
        /// </summary>
        public void UpdateRealtimeText(string text, bool isFinal = false)
        {
            // Text is ignored outside the realtime state, including text that arrives after
            // completion.
            if (currentState != FloatingWindowState.RealtimeRecognizing) return;

            currentRealtimeText = text ?? "";
            string displayText = currentRealtimeText;

            // Empty text shows a placeholder and restarts the pulse, unless the tail is being
            // processed. Non-empty text stops the pulse and pins the indicator at 0.8 opacity.
            if (string.IsNullOrEmpty(currentRealtimeText))
            {
                displayText = _isProcessingTailSound ? "处理尾音中..." : "聆听中...";
                if (!_isProcessingTailSound && pulseAnimation != null)
                {
                    pulseAnimation.Begin();
                }
            }
            else
            {
                if (_isProcessingTailSound)
                {
                    displayText = currentRealtimeText + " (处理中...)";
                }
                pulseAnimation?.Stop();
                LiveRecordingIndicator.Opacity = 0.8;
            }

            LiveRealtimeText.Text = displayText;
            // Final results are drawn bold, and interim results in medium weight.
            LiveRealtimeText.FontWeight = isFinal ? FontWeights.Bold : FontWeights.Medium;

            _logger.LogInfo($"[Debug][FloatingWindow][RealtimeText] inputLength={text?.Length ?? 0}, isFinal={isFinal}, processingTail={_isProcessingTailSound}, display='{displayText}', liveGrid={LiveRecordingGrid.Visibility}, indicatorOpacity={LiveRecordingIndicator.Opacity:F2}");
        }

        /// <summary>
        /// 显示尾音处理中状态
        /// </summary>
        public void ShowProcessingTailSound()
        {
            // Re-renders the last text with the tail flag set. Outside the realtime state the
            // redraw is ignored, but the flag stays set until a Start, Complete or Reset method
            // clears it.
            _isProcessingTailSound = true;
            UpdateRealtimeText(currentRealtimeText, false);
        }

        /// <summary>
        /// 确保窗口置顶可见
        /// </summary>
        public void EnsureVisible()
        {
            // Assigning true when Topmost is already true changes nothing, so it is cleared first
            // to force the window back to the top of the topmost group.
            Topmost = false;
            Topmost = true;
        }

        /// <summary>
        /// 连接音频录音器
        /// </summary>
        private void ConnectAudioRecorder()
        {
            try
            {
                var recorder = AudioRecorder.Shared;
                if (recorder != null)
                {
                    hasRealAudioData = false;
                    // The callback is assigned rather than added, so it replaces any handler
                    // already set on the recorder.
                    recorder.OnAudioSamplesReceived = OnAudioDataReceived;

                    // 先用随机数据填充，等待真实数据
                    for (int i = 0; i < audioSamples.Length; i++)
                    {
                        // Seeds levels between 0 and 0.3 so the bars are not flat before real data
                        // arrives.
                        audioSamples[i] = random.NextDouble() * 0.3;
                    }

                    _logger.LogInfo("已连接到音频录音器，开始显示模拟波形");
                }
                else
                {
                    _logger.LogWarning("音频录音器不可用，使用模拟数据");
                    hasRealAudioData = false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"连接音频录音器失败: {ex.Message}");
                hasRealAudioData = false;
            }
        }

        /// <summary>
        /// 接收到音频数据
        /// </summary>
        private void OnAudioDataReceived(float[] samples)
        {
            if (samples == null || samples.Length == 0) return;

            hasRealAudioData = true;

            // DownsampleAudioWithRMS returns exactly the requested count, so the zero-fill branch
            // below only runs if that changes.
            double[] downsampled = DownsampleAudioWithRMS(samples, audioSamples.Length);
            for (int i = 0; i < audioSamples.Length; i++)
            {
                if (i < downsampled.Length)
                {
                    double value = downsampled[i] * audioSensitivityMultiplier;
                    audioSamples[i] = Math.Max(0, Math.Min(1, value));
                }
                else
                {
                    audioSamples[i] = 0;
                }
            }

            Dispatcher.BeginInvoke(new Action(() => UpdateWaveform()));
        }

        /// <summary>
        /// 使用RMS对音频数据降采样
        /// </summary>
        private double[] DownsampleAudioWithRMS(float[] samples, int targetCount)
        {
            // When there are no more samples than targets, the absolute values are copied and the
            // rest are zero-filled. For example, 5 samples give 5 levels followed by 7 zeros.
            if (samples.Length <= targetCount)
            {
                var direct = new double[targetCount];
                for (int i = 0; i < Math.Min(samples.Length, targetCount); i++)
                {
                    direct[i] = Math.Abs(samples[i]);
                }
                return direct;
            }

            var result = new double[targetCount];
            // The block size is rounded down, so trailing samples are ignored. For example, 1000
            // samples into 12 blocks gives a block size of 83, covering indices 0 to 995, and the
            // last 4 samples are dropped.
            int blockSize = samples.Length / targetCount;

            for (int i = 0; i < targetCount; i++)
            {
                int start = i * blockSize;
                int end = Math.Min((i + 1) * blockSize, samples.Length);
                double sumOfSquares = 0;
                int count = 0;

                for (int j = start; j < end; j++)
                {
                    float sample = samples[j];
                    sumOfSquares += sample * sample;
                    count++;
                }

                // The RMS of a block, sqrt(mean of squares), tracks loudness regardless of sign. A
                // block of ±0.02 values gives 0.02.
                result[i] = count > 0 ? Math.Sqrt(sumOfSquares / count) : 0;
            }

            return result;
        }

        /// <summary>
        /// 断开音频录音器
        /// </summary>
        private void DisconnectAudioRecorder()
        {
            try
            {
                var recorder = AudioRecorder.Shared;
                if (recorder != null)
                {
                    // Clears the callback whoever assigned it. hasRealAudioData is reset only when
                    // a recorder instance is available.
                    recorder.OnAudioSamplesReceived = null;
                    hasRealAudioData = false;
                    _logger.LogInfo("已断开音频录音器连接");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"断开音频录音器连接失败: {ex.Message}");
            }
        }
        #endregion

        #region 波形与颜色

        /// <summary>
        /// 更新波形显示
        /// </summary>
        private void UpdateWaveform()
        {
            if (waveformBars.Count == 0 || audioSamples.Length == 0) return;

            double waveformHeight = 20;
            double smoothingFactor = 0.25;
            double maxHeight = waveformHeight * 0.5;
            double minHeight = waveformHeight * 0.1;

            for (int i = 0; i < waveformBars.Count; i++)
            {
                float samplesPerBar = (float)audioSamples.Length / waveformBars.Count;
                int sampleIndex = Math.Min((int)(i * samplesPerBar), audioSamples.Length - 1);
                double sample = audioSamples[sampleIndex];

                // 平滑处理
                smoothedSamples[i] = smoothedSamples[i] * (1 - smoothingFactor) + sample * smoothingFactor;

                var bar = waveformBars[i];

                double intensity = Math.Pow(Math.Max(0, Math.Min(1, Math.Abs(smoothedSamples[i]))), 0.6) * 1.2;
                intensity = Math.Min(1, intensity);

                double targetHeight = minHeight + (maxHeight - minHeight) * intensity;
                targetHeight = Math.Max(minHeight, targetHeight);

                // Each bar gets a new fixed orange brush on every redraw, and the hue timer has no
                // effect here.
                bar.Fill = new SolidColorBrush(Color.FromRgb(255, 152, 0)); // 橙色

                // From reads the bar's current height, including any value an animation has
                // already produced, so successive 50 ms animations chain smoothly.
                var heightAnimation = new DoubleAnimation
                {
                    From = bar.Height,
                    To = targetHeight,
                    Duration = TimeSpan.FromMilliseconds(50),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                bar.BeginAnimation(FrameworkElement.HeightProperty, heightAnimation);

                // 垂直居中
                Canvas.SetTop(bar, waveformHeight / 2 - targetHeight / 2);
            }
        }

        /// <summary>
        /// HSB转RGB
        /// </summary>
        private Color HSBToRGB(float hue, float saturation, float brightness)
        {
            float sector = hue / 60f;
            float chroma = brightness * saturation;
            float x = chroma * (1f - Math.Abs(sector % 2f - 1f));
            float m = brightness - chroma;

            float r, g, b;
            if (sector >= 0f && sector < 1f)
            {
                r = chroma; g = x; b = 0f;
            }
            else if (sector >= 1f && sector < 2f)
            {
                r = x; g = chroma; b = 0f;
            }
            else if (sector >= 2f && sector < 3f)
            {
                r = 0f; g = chroma; b = x;
            }
            else if (sector >= 3f && sector < 4f)
            {
                r = 0f; g = x; b = chroma;
            }
            else if (sector >= 4f && sector < 5f)
            {
                r = x; g = 0f; b = chroma;
            }
            else
            {
                r = chroma; g = 0f; b = x;
            }

            return Color.FromRgb((byte)((r + m) * 255f), (byte)((g + m) * 255f), (byte)((b + m) * 255f));
        }

        /// <summary>
        /// 创建简单的动态渐变颜色
        /// </summary>
        private LinearGradientBrush CreateSimpleDynamicColor(float intensity)
        {
            intensity = Math.Max(0f, Math.Min(1f, intensity));
            float hue = currentHue % 360f / 360f;

            // FromScRgb treats its components as linear scRGB values rather than sRGB, which
            // changes how mid-range components look on screen.
            var startColor = Color.FromScRgb(1f,
                GetColorComponent(hue, 1f, 1f, 0),
                GetColorComponent(hue, 1f, 1f, 1),
                GetColorComponent(hue, 1f, 1f, 2));
            var endColor = Color.FromScRgb(1f,
                GetColorComponent(hue + 0.1f, 1f, 1f, 0),
                GetColorComponent(hue + 0.1f, 1f, 1f, 1),
                GetColorComponent(hue + 0.1f, 1f, 1f, 2));

            var brush = new LinearGradientBrush(startColor, endColor, new Point(0, 0), new Point(0, 1));
            brush.Opacity = 0.6 + intensity * 0.4;
            return brush;
        }

        /// <summary>
        /// 获取HSB颜色的某个RGB分量
        /// </summary>
        private float GetColorComponent(float hue, float saturation, float brightness, int component)
        {
            hue %= 1f;
            float sector = hue * 6f;
            float chroma = brightness * saturation;
            float x = chroma * (1f - Math.Abs(sector % 2f - 1f));
            float m = brightness - chroma;

            float[] rgb = new float[3];
            if (sector < 1f)
            {
                rgb[0] = chroma; rgb[1] = x; rgb[2] = 0f;
            }
            else if (sector < 2f)
            {
                rgb[0] = x; rgb[1] = chroma; rgb[2] = 0f;
            }
            else if (sector < 3f)
            {
                rgb[0] = 0f; rgb[1] = chroma; rgb[2] = x;
            }
            else if (sector < 4f)
            {
                rgb[0] = 0f; rgb[1] = x; rgb[2] = chroma;
            }
            else if (sector < 5f)
            {
                rgb[0] = x; rgb[1] = 0f; rgb[2] = chroma;
            }
            else
            {
                rgb[0] = chroma; rgb[1] = 0f; rgb[2] = x;
            }

            return rgb[component] + m;
        }
        #endregion

        #region 应用图标

        /// <summary>
        /// 获取前台应用的图标
        /// </summary>
        private void UpdateCurrentAppIcon()
        {
            try
            {
                IntPtr foregroundWindow = GetForegroundWindow();
                if (foregroundWindow == IntPtr.Zero)
                {
                    currentAppIcon = null;
                    currentAppName = "";
                    _logger.LogInfo("[Debug][FloatingWindow][AppIcon] 当前没有前台窗口句柄");
                    return;
                }

                GetWindowThreadProcessId(foregroundWindow, out uint processId);

                try
                {
                    // GetProcessById throws if the process has already exited. Reading MainModule
                    // can also throw for processes this one may not inspect, and both cases land
                    // in the catch below.
                    using (var process = Process.GetProcessById((int)processId))
                    {
                        string processName = process.ProcessName;
                        currentAppName = processName;
                        currentAppIcon = null; // 提取失败时不沿用上一个应用的图标

                        // 优先从缓存获取
                        if (iconCache.ContainsKey(processName))
                        {
                            currentAppIcon = iconCache[processName];
                            _logger.LogInfo($"从缓存获取图标: {processName}");
                            _logger.LogInfo($"[Debug][FloatingWindow][AppIcon] 从缓存获取成功, process='{processName}', cacheCount={iconCache.Count}");
                            return;
                        }

                        if (process.MainModule != null)
                        {
                            try
                            {
                                string exePath = process.MainModule.FileName;
                                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                                if (icon != null)
                                {
                                    currentAppIcon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                                        icon.Handle,
                                        Int32Rect.Empty,
                                        BitmapSizeOptions.FromEmptyOptions());
                                    // Only successful extractions are cached, so a failing process
                                    // is retried on every call.
                                    iconCache[processName] = currentAppIcon;
                                    _logger.LogInfo($"成功获取程序图标: {processName}");
                                    _logger.LogInfo($"[Debug][FloatingWindow][AppIcon] 获取成功, process='{processName}', exe='{exePath}'");
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning($"[Debug][FloatingWindow][AppIcon] 从可执行文件提取失败, process='{processName}', message={ex.Message}");
                                _logger.LogWarning($"从可执行文件提取图标失败: {ex.Message}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"获取进程信息失败: {ex.Message}");
                    _logger.LogError($"[Debug][FloatingWindow][AppIcon] 获取进程信息失败, message={ex.Message}");
                    currentAppIcon = null;
                    currentAppName = "";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"更新程序图标失败: {ex.Message}");
                _logger.LogError($"[Debug][FloatingWindow][AppIcon] UpdateCurrentAppIcon异常: {ex.Message}");
                currentAppIcon = null;
                currentAppName = "";
            }
        }
        #endregion

        #region 定时器与事件处理

        /// <summary>
        /// Replaces all levels with uniform random values on every tick while recording with the
        /// waveform shown.
        /// </summary>
        private void AnimationTimer_Tick(object? sender, EventArgs e)
        {
            if (currentState == FloatingWindowState.Recording && WaveformCanvas.Visibility == Visibility.Visible)
            {
                for (int i = 0; i < audioSamples.Length; i++)
                {
                    audioSamples[i] = random.NextDouble();
                }
                UpdateWaveform();
            }
        }

        private void WaveformTimer_Tick(object? sender, EventArgs e)
        {
            // 没有真实音频数据时显示模拟波形
            if (!hasRealAudioData)
            {
                // Samples half a cycle apart are complementary (v and 1 − v), with a floor of 0.1,
                // and the pattern repeats every second. The bars therefore read indices 0, 2 and 4
                // at one value and indices 7 and 9 at its complement.
                for (int i = 0; i < audioSamples.Length; i++)
                {
                    double value = Math.Sin((DateTime.Now.Millisecond / 1000.0 + i * 0.5) * Math.PI * 2) * 0.5 + 0.5;
                    audioSamples[i] = Math.Max(0.1, value);
                }
            }
            UpdateWaveform();
        }

        private void HueTimer_Tick(object? sender, EventArgs e)
        {
            // At 6 degrees every 83 ms, a full colour cycle takes 60 ticks, about 5 seconds.
            currentHue += 6f;
            if (currentHue >= 360f)
            {
                currentHue = 0f;
            }
        }

        private void VisibilityTimer_Tick(object? sender, EventArgs e)
        {
            EnsureVisible();
        }

        /// <summary>
        /// Acts only when the application's main window is a MainWindow. It restores that window,
        /// activates it and switches it to its settings panel.
        /// </summary>
        private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    mainWindow.Show();
                    mainWindow.WindowState = System.Windows.WindowState.Normal;
                    mainWindow.Activate();
                    mainWindow.ShowSettingsPanel();
                    _logger.LogInfo("已显示主窗口并切换到设置面板");
                }
                else
                {
                    _logger.LogWarning("无法获取主窗口实例");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"打开设置失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Stops all four timers and clears the icon cache. A closed WPF window cannot be shown
        /// again, so the singleton reference is dropped and the next Instance access builds a new
        /// window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            animationTimer?.Stop();
            visibilityTimer?.Stop();
            waveformTimer?.Stop();
            hueTimer?.Stop();
            iconCache.Clear();

            base.OnClosed(e);

            if (instance == this)
            {
                instance = null;
            }
        }
        #endregion
    }
}
