/*
 * Shows a guide overlay that keeps a full-screen rectangle, a hole ellipse and a highlight ring
 * fitted around the floating window. On load it sizes the rectangle, places the hole and ring from
 * the floating window's screen position, starts the PulseAnimation storyboard, hooks the floating
 * window's mouse and move events, and fills in the hotkey hint. Resizes of this window and moves
 * of the floating window re-run the placement. Closing stops the animation and unhooks those
 * events. Both buttons report completion to OnboardingService and close, differing only in the
 * don't-show-again flag.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using selnetor.Utils.Logger;
using selnetor.Core.ConfigManager;
using Selnetor.WPF.Services;

namespace Selnetor.WPF.Views
{
    /// <summary>
    /// 新用户引导遮罩窗口
    /// </summary>
    public partial class OnboardingOverlayWindow : Window
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Set from the PulseAnimation resource in StartAnimations; it stays null if that lookup
        /// fails, and StopAnimations' null-conditional call then does nothing.
        /// </summary>
        private Storyboard? _pulseAnimation;
        /// <summary>
        /// Latches the first mouse press or move on the floating window so the guide text is
        /// replaced once; nothing resets it.
        /// </summary>
        private bool _isFloatingWindowInteracted = false;

        // Win32 API 用于设置窗口样式
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_LAYERED = 0x00080000;

        /// <summary>
        /// Handlers are attached here, but the geometry work waits for Loaded, because ActualWidth,
        /// ActualHeight and PointFromScreen need a laid-out window that is shown on screen.
        /// </summary>
        public OnboardingOverlayWindow()
        {
            InitializeComponent();
            _logger = LoggerFactory.GetLogger("OnboardingOverlayWindow");
            
            // 订阅窗口事件
            Loaded += OnLoaded;
            Closing += OnClosing;
            SizeChanged += OnSizeChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each helper below catches and logs its own exceptions, so a failure in one step does
            // not stop the later steps; this outer catch covers anything left over.
            try
            {
                // 更新全屏矩形
                UpdateFullScreenRect();
                
                // 更新高亮位置 - 使用WPF标准转换
                UpdateHighlightPosition();
                
                // 启动动画
                StartAnimations();
                
                // 订阅悬浮窗事件
                SubscribeToFloatingWindowEvents();
                
                // 更新热键提示内容
                UpdateHotkeyHint();
                
                _logger.LogInfo("新用户引导遮罩窗口已加载");
            }
            catch (Exception ex)
            {
                _logger.LogError($"加载新用户引导遮罩窗口时出错: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 窗口大小改变时的处理
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The rectangle and the hole are both in this window's coordinates, so a resize
            // recomputes both.
            UpdateFullScreenRect();
            UpdateHighlightPosition();
        }
        
        /// <summary>
        /// 更新全屏矩形 - 使用WPF标准模式
        /// </summary>
        private void UpdateFullScreenRect()
        {
            // The rectangle spans the window's own area in device-independent units; e.g. a
            // 1920x1080 window gives Rect(0,0,1920,1080). Before layout both sizes are 0, which
            // gives an empty rect until SizeChanged fires.
            try
            {
                // 更新全屏矩形大小
                FullScreenRect.Rect = new Rect(0, 0, this.ActualWidth, this.ActualHeight);
            }
            catch (Exception ex)
            {
                _logger.LogError($"更新全屏矩形时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// The event's Cancel flag is left alone, so closing always goes ahead after this cleanup.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            try
            {
                // 停止动画
                StopAnimations();
                
                // 取消订阅事件
                UnsubscribeFromFloatingWindowEvents();
                
                _logger.LogInfo("新用户引导遮罩窗口正在关闭");
            }
            catch (Exception ex)
            {
                _logger.LogError($"关闭新用户引导遮罩窗口时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 更新高亮位置（根据悬浮窗实际位置）- 使用WPF标准模式
        /// </summary>
        private void UpdateHighlightPosition()
        {
            // Maps the floating window's corner and centre through screen coordinates into this
            // overlay's coordinate space, so the ring and hole line up with it wherever the two
            // windows sit.
            try
            {
                // 直接使用静态Instance属性获取悬浮窗实例
                var floatingWindow = FloatingWindow.Instance;
                
                // With no floating window, or a hidden one, nothing is moved; the ring and hole
                // keep whatever values they already have.
                if (floatingWindow != null && floatingWindow.IsVisible)
                {
                    // 获取悬浮窗实际大小
                    double width = floatingWindow.Width;
                    // These are the window's Width and Height properties, and they drive both the
                    // ring size and the hole centre below.
                    double height = floatingWindow.Height;
                    
                    // 获取悬浮窗位置配置，确定origin参数
                    string position = ConfigManager.Shared.GetFloatingWindowPosition();
                    
                    // 根据位置配置设置正确的origin参数
                    System.Windows.Point origin;
                    origin = position switch
                    {
                        "TopLeft" => new System.Windows.Point(0, 0),           // 左上角
                        "TopCenter" => new System.Windows.Point(0.5, 0),       // 顶部中央
                        "TopRight" => new System.Windows.Point(1, 0),         // 右上角
                        "BottomLeft" => new System.Windows.Point(0, 1),       // 左下角
                        "BottomCenter" => new System.Windows.Point(0.5, 1),   // 底部中央（默认）
                        "BottomRight" => new System.Windows.Point(1, 1),     // 右下角
                        "Center" => new System.Windows.Point(0.5, 0.5),       // 中心位置
                        _ => new System.Windows.Point(0.5, 1)                 // 默认底部中央
                    };
                    
                    // 使用WPF标准模式：Visual.PointToScreen() + Visual.PointFromScreen()
                    var windowTopLeftInScreen = floatingWindow.PointToScreen(new System.Windows.Point(0, 0));
                    // E.g. at 100% scaling, a floating window whose corner is at screen
                    // (800,1000), under an overlay at screen (0,0), maps to (800,1000) here.
                    var windowTopLeftInGuide = this.PointFromScreen(windowTopLeftInScreen);
                    
                    // 设置高亮圆圈位置
                    HighlightEllipse.Margin = new System.Windows.Thickness(
                        windowTopLeftInGuide.X - 10, 
                        windowTopLeftInGuide.Y - 10, 
                        0, 0);
                    // The margin starts the ring 10 left of and 10 above the corner, and the ring
                    // is 20 wider and taller, so it extends 10 past every edge; e.g. a 200x60
                    // window at (800,1000) gives a ring at (790,990) sized 220x80.
                    HighlightEllipse.Width = width + 20;
                    HighlightEllipse.Height = height + 20;
                    
                    // 计算洞的位置：使用WPF标准转换
                    var originPointInScreen = floatingWindow.PointToScreen(
                        new System.Windows.Point(width / 2, height / 2));
                    // The hole is centred on the window centre, like the ring around the window,
                    // whatever the position setting.
                    var originPointInGuide = this.PointFromScreen(originPointInScreen);
                    
                    // 更新洞的位置和大小
                    double holeWidth = width + 20;  // 比窗口宽20像素
                    // The hole uses the same padded size as the ring, so for a 200x60 window it is
                    // 220x80.
                    double holeHeight = height + 20; // 比窗口高20像素
                    
                    // Radii are half the padded size, e.g. 110 and 40 for a 200x60 window, around
                    // the mapped window centre.
                    HoleEllipse.Center = originPointInGuide;
                    HoleEllipse.RadiusX = holeWidth / 2;
                    HoleEllipse.RadiusY = holeHeight / 2;
                    
                    // 更新缩放变换的中心点
                    HoleScaleTransform.CenterX = originPointInGuide.X;
                    // The hole's scale centre is in overlay coordinates, on the hole centre, so
                    // any scaling grows the hole around the floating window rather than from the
                    // overlay's origin.
                    HoleScaleTransform.CenterY = originPointInGuide.Y;
                    // The ring's scale centre is instead given relative to the ring itself, as
                    // half its padded size, e.g. (110,40).
                    HighlightScaleTransform.CenterX = holeWidth / 2;
                    HighlightScaleTransform.CenterY = holeHeight / 2;
                    
                    _logger.LogInfo($"已更新高亮位置: windowTopLeft=({windowTopLeftInGuide.X:F1},{windowTopLeftInGuide.Y:F1}), windowSize=({width:F1}x{height:F1}), origin=({origin.X},{origin.Y})");
                }
                else
                {
                    _logger.LogWarning("悬浮窗不可见，使用默认高亮位置");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"更新高亮位置时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 启动动画
        /// </summary>
        private void StartAnimations()
        {
            try
            {
                // FindResource throws when PulseAnimation is missing, and the cast throws when the
                // resource is not a Storyboard; either way the catch logs it and no animation
                // runs.
                _pulseAnimation = (Storyboard)FindResource("PulseAnimation");
                _pulseAnimation?.Begin();
                
                _logger.LogInfo("引导动画已启动");
            }
            catch (Exception ex)
            {
                _logger.LogError($"启动动画时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 停止动画
        /// </summary>
        private void StopAnimations()
        {
            try
            {
                // Stops only a storyboard that StartAnimations managed to load.
                _pulseAnimation?.Stop();
                
                _logger.LogInfo("引导动画已停止");
            }
            catch (Exception ex)
            {
                _logger.LogError($"停止动画时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 订阅悬浮窗事件
        /// </summary>
        private void SubscribeToFloatingWindowEvents()
        {
            // Hooks the floating window that exists at load time: a mouse press or a move counts
            // as interaction, and location changes re-run the highlight placement.
            try
            {
                // 直接使用静态Instance属性获取悬浮窗实例
                var floatingWindow = FloatingWindow.Instance;
                // With no floating window instance nothing is hooked, so the guide text never
                // changes and the highlight never follows moves.
                if (floatingWindow != null)
                {
                    floatingWindow.MouseLeftButtonDown += OnFloatingWindowInteracted;
                    floatingWindow.MouseMove += OnFloatingWindowInteracted;
                    floatingWindow.LocationChanged += OnFloatingWindowLocationChanged;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"订阅悬浮窗事件时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 取消订阅悬浮窗事件
        /// </summary>
        private void UnsubscribeFromFloatingWindowEvents()
        {
            // Unhooking stops the floating window's event lists from holding references to this
            // overlay after it closes.
            try
            {
                // 直接使用静态Instance属性获取悬浮窗实例
                var floatingWindow = FloatingWindow.Instance;
                if (floatingWindow != null)
                {
                    floatingWindow.MouseLeftButtonDown -= OnFloatingWindowInteracted;
                    floatingWindow.MouseMove -= OnFloatingWindowInteracted;
                    floatingWindow.LocationChanged -= OnFloatingWindowLocationChanged;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"取消订阅悬浮窗事件时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 悬浮窗交互处理
        /// </summary>
        private void OnFloatingWindowInteracted(object? sender, EventArgs e)
        {
            // MouseMove fires repeatedly, so the flag limits the text change and the log entry to
            // the first press or move.
            if (!_isFloatingWindowInteracted)
            {
                _isFloatingWindowInteracted = true;
                _logger.LogInfo("检测到用户与悬浮窗交互");
                
                // 更新引导文本，但保持箭头指向不变
                _ = Dispatcher.BeginInvoke(() =>
                {
                    // 只更新文本说明，不改变箭头方向
                    if (FindName("MainGuideText") is not System.Windows.Controls.TextBlock mainGuideText)
                    {
                        // If no TextBlock named MainGuideText is found in this window's name
                        // scope, the text is left as it was.
                        return;
                    }
                    mainGuideText.Text = "很好！你已经学会了如何操作悬浮窗。";
                });
            }
        }

        /// <summary>
        /// 悬浮窗位置变化处理
        /// </summary>
        private void OnFloatingWindowLocationChanged(object? sender, EventArgs e)
        {
            // Queued on the dispatcher rather than run inline, so the placement runs after the
            // move event has been handled.
            _ = Dispatcher.BeginInvoke(UpdateHighlightPosition);
        }

        /// <summary>
        /// GotIt按钮点击
        /// </summary>
        private void GotItButton_Click(object sender, RoutedEventArgs e)
        {
            // If CompleteOnboarding throws, the error is logged and the overlay stays open.
            try
            {
                _logger.LogInfo("用户点击了'我知道了'按钮");
                
                // 完成引导
                OnboardingService.Instance.CompleteOnboarding(false);
                
                // 关闭窗口
                Close();
            }
            catch (Exception ex)
            {
                _logger.LogError($"处理'我知道了'按钮点击时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 不再提示按钮点击
        /// </summary>
        private void DontShowAgainButton_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as the other button but passes true; an exception likewise leaves the
            // overlay open.
            try
            {
                _logger.LogInfo("用户点击了'不再提示'按钮");
                
                // 完成引导并设置不再提示
                OnboardingService.Instance.CompleteOnboarding(true);
                
                // 关闭窗口
                Close();
            }
            catch (Exception ex)
            {
                _logger.LogError($"处理'不再提示'按钮点击时出错: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 更新热键提示文本
        /// </summary>
        private void UpdateHotkeyHint()
        {
            // Reads the start-hotkey setting and maps it to a label; if reading the config throws,
            // the hint falls back to the right-Ctrl text.
            try
            {
                var configManager = ConfigManager.Shared;
                string hotkeyString = configManager.GetShotkeyStart();
                
                // 将热键字符串转换为显示文本
                string hotkeyDisplayText = GetHotkeyDisplayText(hotkeyString);
                
                // 更新热键提示文本
                if (HotkeyHintText != null)
                {
                    HotkeyHintText.Text = $"💡 按下热键 {hotkeyDisplayText} ，体验一下吧！";
                }
                
                _logger.LogInfo($"热键提示已更新: {hotkeyDisplayText}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"更新热键提示时出错: {ex.Message}");
                // 使用默认值
                if (HotkeyHintText != null)
                {
                    HotkeyHintText.Text = "💡 按下热键 右Ctrl ，体验一下吧！";
                }
            }
        }
        
        /// <summary>
        /// 根据热键字符串获取显示文本
        /// </summary>
        private string GetHotkeyDisplayText(string hotkeyString)
        {
            // Null, empty and unrecognised values all map to 右Ctrl, the same label the error
            // fallback uses; e.g. "LeftAlt" gives 左Alt and "F12" gives 右Ctrl.
            if (string.IsNullOrEmpty(hotkeyString))
                return "右Ctrl";

            return hotkeyString switch
            {
                "Fn" => "Fn",
                "RightCtrl" => "右Ctrl",
                "LeftCtrl" => "左Ctrl",
                "CapsLock" => "CapsLock",
                "LeftAlt" => "左Alt",
                "RightAlt" => "右Alt",
                _ => "右Ctrl"
            };
        }
    }
}
