/*
 * Draws a row of rounded bars on a canvas and animates their heights to look like an audio
 * waveform. Bars are built on Loaded and rebuilt whenever BarCount changes. They are centred
 * horizontally and repositioned when the size or BarSpacing changes. Setting IsRecording starts or
 * stops a DispatcherTimer; each tick animates every bar toward a new random, centre-weighted
 * height. While animating, SetAudioLevel can push level-scaled heights between ticks, and
 * ShowPulse plays a one-off ripple outward from the centre. The _bars list, the _isAnimating flag
 * and the single timer are the state these paths share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Selnetor.WPF.Controls
{
    /// <summary>
    /// AudioWaveformControl.xaml 的交互逻辑
    /// </summary>
    public partial class AudioWaveformControl : UserControl
    {
        #region 依赖属性

        /// <summary>
        /// Read only when bars are created; there is no change callback, so a new brush shows only
        /// after the bars are rebuilt.
        /// </summary>
        public static readonly DependencyProperty WaveformColorProperty =
            DependencyProperty.Register("WaveformColor", typeof(Brush), typeof(AudioWaveformControl),
                new PropertyMetadata(Brushes.LimeGreen));

        /// <summary>
        /// Default 30. Any change rebuilds every bar from scratch, so new bars start at height 5
        /// until the next animation.
        /// </summary>
        public static readonly DependencyProperty BarCountProperty =
            DependencyProperty.Register("BarCount", typeof(int), typeof(AudioWaveformControl),
                new PropertyMetadata(30, OnBarCountChanged));

        /// <summary>
        /// Gap in pixels between adjacent 3-pixel bars; a change only repositions the bars and does
        /// not rebuild them.
        /// </summary>
        public static readonly DependencyProperty BarSpacingProperty =
            DependencyProperty.Register("BarSpacing", typeof(double), typeof(AudioWaveformControl),
                new PropertyMetadata(2.0, OnBarSpacingChanged));

        /// <summary>
        /// The change callback runs only when the value actually flips, so setting true twice
        /// starts the animation once.
        /// </summary>
        public static readonly DependencyProperty IsRecordingProperty =
            DependencyProperty.Register("IsRecording", typeof(bool), typeof(AudioWaveformControl),
                new PropertyMetadata(false, OnIsRecordingChanged));

        /// <summary>
        /// Milliseconds, default 100. It is used as the timer interval, read once when the timer is
        /// created, and as the duration of each tick's height animation.
        /// </summary>
        public static readonly DependencyProperty AnimationSpeedProperty =
            DependencyProperty.Register("AnimationSpeed", typeof(int), typeof(AudioWaveformControl),
                new PropertyMetadata(100));

        public Brush WaveformColor
        {
            get => (Brush)GetValue(WaveformColorProperty);
            set => SetValue(WaveformColorProperty, value);
        }

        public int BarCount
        {
            get => (int)GetValue(BarCountProperty);
            set => SetValue(BarCountProperty, value);
        }

        public double BarSpacing
        {
            get => (double)GetValue(BarSpacingProperty);
            set => SetValue(BarSpacingProperty, value);
        }

        public bool IsRecording
        {
            get => (bool)GetValue(IsRecordingProperty);
            set => SetValue(IsRecordingProperty, value);
        }

        public int AnimationSpeed
        {
            get => (int)GetValue(AnimationSpeedProperty);
            set => SetValue(AnimationSpeedProperty, value);
        }

        #endregion

        /// <summary>
        /// Kept in the same order as the canvas children, with index 0 as the leftmost bar; every
        /// layout and animation loop walks this list.
        /// </summary>
        private readonly List<Rectangle> _bars = new List<Rectangle>();
        private readonly Random _random = new Random();
        /// <summary>
        /// Null until the first Loaded; StartAnimation does nothing while it is null.
        /// </summary>
        private DispatcherTimer? _animationTimer;
        /// <summary>
        /// Gate checked by ticks and by SetAudioLevel. It is cleared before the timer stops, so a
        /// tick already queued does nothing.
        /// </summary>
        private bool _isAnimating = false;

        public AudioWaveformControl()
        {
            InitializeComponent();
            // Loaded can fire again when the control is re-added to the visual tree; each time the
            // bars are rebuilt, and the guard in InitializeTimer reuses the existing timer.
            Loaded += OnLoaded;
            SizeChanged += OnSizeChanged;
        }

        /// <summary>
        /// Bars and the timer are built only once the control has loaded; a recording switched on
        /// before then starts its animation here.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            InitializeBars();
            // Must run before the IsRecording check, because StartAnimation returns early while
            // the timer is null.
            InitializeTimer();
            if (IsRecording) StartAnimation();
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Before layout ActualWidth is 0 and positioning is skipped, so the first SizeChanged
            // is what places the bars.
            UpdateBarPositions();
        }

        private static void OnBarCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AudioWaveformControl control)
            {
                control.InitializeBars();
            }
        }

        private static void OnBarSpacingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AudioWaveformControl control)
            {
                control.UpdateBarPositions();
            }
        }

        private static void OnIsRecordingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AudioWaveformControl control)
            {
                if ((bool)e.NewValue)
                {
                    control.StartAnimation();
                }
                else
                {
                    control.StopAnimation();
                }
            }
        }

        private void InitializeBars()
        {
            // Clears every canvas child, not only the bars, so the canvas holds exactly the bars
            // created below.
            WaveformCanvas.Children.Clear();
            _bars.Clear();

            // A BarCount of zero or less leaves the canvas empty, and every later loop then does
            // nothing.
            for (int i = 0; i < BarCount; i++)
            {
                var bar = new Rectangle
                {
                    Fill = WaveformColor,
                    Width = 3,
                    Height = 5, // 初始高度
                    RadiusX = 1.5,
                    RadiusY = 1.5
                };

                _bars.Add(bar);
                WaveformCanvas.Children.Add(bar);
            }

            UpdateBarPositions();
        }

        private void UpdateBarPositions()
        {
            // With no bars or no width yet there is nothing to lay out; a later SizeChanged calls
            // back in.
            if (_bars.Count == 0 || ActualWidth <= 0) return;

            double barWidth = 3; // 固定宽度
            double totalBarsWidth = _bars.Count * barWidth;
            double totalSpacing = (_bars.Count - 1) * BarSpacing;
            double totalWidth = totalBarsWidth + totalSpacing;

            // Centres the row. With 30 bars and spacing 2, the row is 90 + 58 = 148 wide, so a
            // 200-wide control starts it at x = 26. A row wider than the control gives a negative
            // start and overflows equally on both sides.
            double startX = (ActualWidth - totalWidth) / 2;
            double centerY = ActualHeight / 2;

            for (int i = 0; i < _bars.Count; i++)
            {
                var bar = _bars[i];
                double x = startX + i * (barWidth + BarSpacing);
                
                Canvas.SetLeft(bar, x);
                // Bottom is set from the bar's height at this moment and does not move when the
                // height animates later, so bars grow upward from a fixed baseline near the
                // vertical centre.
                Canvas.SetBottom(bar, centerY - bar.Height / 2);
            }
        }

        private void InitializeTimer()
        {
            if (_animationTimer != null) return; // 再次加载时沿用已有定时器，避免旧定时器无法停止
            _animationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(AnimationSpeed)
            };
            _animationTimer.Tick += OnAnimationTick;
        }

        private void StartAnimation()
        {
            // The guard keeps a second start from scheduling another round of animations on top of
            // the one already running; before Loaded there is no timer yet and OnLoaded starts it.
            if (_isAnimating || _animationTimer == null) return;

            // The flag is set before the timer starts, so the first tick sees it.
            _isAnimating = true;
            _animationTimer.Start();
            // Animating once right away makes the bars move immediately instead of after one full
            // interval.
            AnimateBars();
        }

        private void StopAnimation()
        {
            _isAnimating = false;
            _animationTimer?.Stop();
            
            // 平滑过渡到静止状态
            foreach (var bar in _bars)
            {
                // Each bar eases back to the resting height of 5 over 300 ms, starting from
                // whatever height it is currently animating at.
                var animation = new DoubleAnimation
                {
                    To = 5, // 最小高度
                    Duration = TimeSpan.FromMilliseconds(300),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                
                // HeightProperty comes from FrameworkElement through this control's base class; it
                // is the same property the Rectangle exposes, so it can animate the bars.
                bar.BeginAnimation(HeightProperty, animation);
            }
        }

        private void OnAnimationTick(object? sender, EventArgs e)
        {
            if (_isAnimating)
            {
                AnimateBars();
            }
        }

        private void AnimateBars()
        {
            var waveData = GenerateWaveData();
            
            // Both lists have _bars.Count entries, because GenerateWaveData sizes its result from
            // _bars.
            for (int i = 0; i < _bars.Count && i < waveData.Count; i++)
            {
                var bar = _bars[i];
                double targetHeight = waveData[i];

                // The duration matches the tick interval as long as AnimationSpeed has not changed
                // since the timer was created, so each animation ends as the next one begins and
                // the motion looks continuous.
                var animation = new DoubleAnimation
                {
                    To = targetHeight,
                    Duration = TimeSpan.FromMilliseconds(AnimationSpeed),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                };

                bar.BeginAnimation(HeightProperty, animation);
            }
        }

        private List<double> GenerateWaveData()
        {
            var heights = new List<double>();
            // Bars peak at 80% of the control's height; if ActualHeight is 0, every bar gets the
            // minimum of 5.
            double maxHeight = ActualHeight * 0.8;
            double minHeight = 5;

            // 创建一个类似音频波形的模式
            // 中间的bar通常更高，两边逐渐降低
            int centerIndex = _bars.Count / 2;
            
            // Math.Max(1, centerIndex) avoids dividing by zero when there is a single bar
            // (centerIndex 0). The falloff is uneven for an even count: with 30 bars, bar 0 is at
            // distance 1.0 and bar 29 only at 14/15.
            for (int i = 0; i < _bars.Count; i++)
            {
                // 计算到中心的距离比例
                double distanceFromCenter = Math.Abs(i - centerIndex) / (double)Math.Max(1, centerIndex);
                
                // 基础高度：中心高，两边低
                double baseHeight = (1 - distanceFromCenter * 0.7) * maxHeight;
                
                // 添加随机变化
                double randomFactor = 0.3 + _random.NextDouble() * 0.7; // 30% - 100%
                // Example with ActualHeight 50 and 30 bars: maxHeight is 40. The centre bar's base
                // is 40, so it lands between 12 and 40. Bar 0's base is 0.3 × 40 = 12, giving 3.6
                // to 12, which is floored to 5 at the low end.
                double height = Math.Max(minHeight, baseHeight * randomFactor);
                
                heights.Add(height);
            }

            return heights;
        }

        public void SetAudioLevel(double level)
        {
            // Levels are ignored unless the recording animation is running. Heights set here last
            // only until the next timer tick replaces them with random ones.
            if (!_isAnimating) return;

            // level 应该在 0-1 之间
            level = Math.Max(0, Math.Min(1, level));
            
            // 根据音频电平调整高度
            double maxHeight = ActualHeight * 0.9 * level;
            // Example: ActualHeight 50 and level 0.5 give a peak of 22.5. Edge bars, with the
            // gentler 0.5 falloff, get a base of 11.25, and the random factor of 0.5 to 1.0 puts
            // them between about 5.6 and 11.25.
            double minHeight = 5;

            int centerIndex = _bars.Count / 2;
            
            for (int i = 0; i < _bars.Count; i++)
            {
                var bar = _bars[i];
                
                double distanceFromCenter = Math.Abs(i - centerIndex) / (double)Math.Max(1, centerIndex);
                double baseHeight = (1 - distanceFromCenter * 0.5) * maxHeight;
                
                double randomFactor = 0.5 + _random.NextDouble() * 0.5;
                double height = Math.Max(minHeight, baseHeight * randomFactor);

                // The short 50 ms ease lets the bars keep up with level updates that arrive faster
                // than the tick interval.
                var animation = new DoubleAnimation
                {
                    To = height,
                    Duration = TimeSpan.FromMilliseconds(50),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };

                bar.BeginAnimation(HeightProperty, animation);
            }
        }

        // 公共方法：开始录音波形动画
        public void StartRecording()
        {
            // Goes through the dependency property, so its change callback starts the animation;
            // calling this while already recording does nothing.
            IsRecording = true;
        }

        // 公共方法：停止录音波形动画
        public void StopRecording()
        {
            // Like StartRecording, this triggers StopAnimation only if IsRecording was true.
            IsRecording = false;
        }

        // 公共方法：显示脉冲效果
        public void ShowPulse()
        {
            // 创建脉冲动画效果
            if (_bars.Count == 0) return;

            // Runs whether or not recording is active; the only guard is an empty bar list.
            int centerIndex = _bars.Count / 2;
            double maxHeight = ActualHeight * 0.9;

            for (int i = 0; i < _bars.Count; i++)
            {
                var bar = _bars[i];
                // Example with 30 bars: the centre bar (index 15) starts at 0 ms, bar 0 at 300 ms
                // and bar 29 at 280 ms. Each bar then rises for 200 ms and, with AutoReverse,
                // falls for another 200 ms, so the ripple is over by 700 ms.
                int delay = Math.Abs(i - centerIndex) * 20; // 从中心向两边的延迟

                var storyboard = new Storyboard();
                var animation = new DoubleAnimation
                {
                    To = maxHeight,
                    Duration = TimeSpan.FromMilliseconds(200),
                    BeginTime = TimeSpan.FromMilliseconds(delay),
                    AutoReverse = true,
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };

                Storyboard.SetTarget(animation, bar);
                // A separate storyboard per bar lets each one carry its own BeginTime delay.
                Storyboard.SetTargetProperty(animation, new PropertyPath(HeightProperty));
                storyboard.Children.Add(animation);
                storyboard.Begin();
            }
        }
    }
}
