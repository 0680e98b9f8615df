/*
 * Draws a clockwise arc on ProgressPath whose sweep is proportional to where Value lies between
 * Minimum and Maximum. Any change to those three properties recomputes the arc through one shared
 * callback. The arc starts at the right-hand point of a circle centred at (100,100) in path
 * coordinates. Because WPF's y axis points down, a larger angle moves the arc end clockwise. The
 * constructor draws once after InitializeComponent, so the default Value of 0 shows an empty ring.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Selnetor.WPF.Controls
{
    public partial class CircularProgressBar : UserControl
    {
        #region 依赖属性

        /// <summary>
        /// Value, Maximum and Minimum all share OnValueChanged, so each intermediate state is
        /// redrawn no matter in which order they are set.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(CircularProgressBar),
                new PropertyMetadata(0.0, OnValueChanged));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(CircularProgressBar),
                new PropertyMetadata(100.0, OnValueChanged));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(CircularProgressBar),
                new PropertyMetadata(0.0, OnValueChanged));

        public static readonly DependencyProperty ProgressStrokeProperty =
            DependencyProperty.Register(nameof(ProgressStroke), typeof(Brush), typeof(CircularProgressBar),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(100, 150, 255))));

        public static readonly DependencyProperty BackgroundStrokeProperty =
            DependencyProperty.Register(nameof(BackgroundStroke), typeof(Brush), typeof(CircularProgressBar),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(64, 71, 86))));

        public static readonly DependencyProperty CenterContentProperty =
            DependencyProperty.Register(nameof(CenterContent), typeof(object), typeof(CircularProgressBar),
                new PropertyMetadata(null));

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public Brush ProgressStroke
        {
            get => (Brush)GetValue(ProgressStrokeProperty);
            set => SetValue(ProgressStrokeProperty, value);
        }

        public Brush BackgroundStroke
        {
            get => (Brush)GetValue(BackgroundStrokeProperty);
            set => SetValue(BackgroundStrokeProperty, value);
        }

        public object CenterContent
        {
            get => GetValue(CenterContentProperty);
            set => SetValue(CenterContentProperty, value);
        }

        #endregion

        public CircularProgressBar()
        {
            InitializeComponent();
            // Named XAML elements exist only after InitializeComponent, so the first draw must
            // follow it.
            UpdateProgress();
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CircularProgressBar control)
            {
                control.UpdateProgress();
            }
        }

        private void UpdateProgress()
        {
            // Protects against callbacks that run before the named path has been created.
            if (ProgressPath == null) return;

            // If Maximum equals Minimum the division gives NaN or infinity; infinity is clamped,
            // and NaN (all three equal) counts as no progress.
            double percentage = (Value - Minimum) / (Maximum - Minimum);
            if (double.IsNaN(percentage) || percentage < 0) percentage = 0;
            // Example: Value 25 between 0 and 100 gives 0.25, which is 90 degrees. Value 150 gives
            // 1.5, which is clamped to 1 and then trimmed to 359.99 below.
            if (percentage > 1) percentage = 1;

            // 计算弧线角度（0度到360度）
            double angle = percentage * 360;
            
            // 圆环参数
            double centerX = 100;
            double centerY = 100;
            // With the centre at 100, a radius of 92.5 keeps the circle 7.5 units inside the 0 to
            // 200 range on each axis.
            double radius = 92.5;

            // 满圈时起点与终点重合会导致弧线无法绘制
            if (angle >= 360) angle = 359.99;

            // 创建路径几何
            ProgressPath.Data = CreateArcGeometry(centerX, centerY, radius, angle);
            
            // 更新轮廓样式
            ProgressPath.StrokeStartLineCap = PenLineCap.Round;
            // The caps are reapplied on every update; they round both ends of the open arc.
            ProgressPath.StrokeEndLineCap = PenLineCap.Round;
        }

        private Geometry CreateArcGeometry(double centerX, double centerY, double radius, double angle)
        {
            // Zero progress returns an empty geometry, so nothing is drawn, not even the round
            // caps.
            if (angle <= 0) return Geometry.Empty;

            // 计算弧线的开始和结束点
            double startAngle = 0; // 0度对应右侧
            double endAngle = angle;
            
            double startAngleRad = startAngle * Math.PI / 180;
            double endAngleRad = endAngle * Math.PI / 180;

            // With an angle of 0, this is always (centerX + radius, centerY), which is (192.5,
            // 100) for the values passed in.
            Point startPoint = new Point(
                centerX + radius * Math.Cos(startAngleRad),
                centerY + radius * Math.Sin(startAngleRad)
            );

            // Example: 90 degrees gives (100, 192.5), the bottom of the circle, because y grows
            // downward.
            Point endPoint = new Point(
                centerX + radius * Math.Cos(endAngleRad),
                centerY + radius * Math.Sin(endAngleRad)
            );

            // 判断是否为大弧（角度大于180度）
            bool isLargeArc = angle > 180;

            // 创建几何图形
            var pathFigure = new PathFigure
            {
                StartPoint = startPoint
            };

            // Two circular arcs of this radius join any two points, so IsLargeArc picks the long
            // one above 180 degrees. Clockwise matches the direction the angle grows in. For
            // example, 270 degrees ends at (100, 7.5) at the top, going through the bottom and
            // left.
            var arcSegment = new ArcSegment
            {
                Point = endPoint,
                Size = new Size(radius, radius),
                IsLargeArc = isLargeArc,
                SweepDirection = SweepDirection.Clockwise
            };

            pathFigure.Segments.Add(arcSegment);

            // The figure is left open, so only the stroke is drawn and no wedge is filled.
            var pathGeometry = new PathGeometry();
            pathGeometry.Figures.Add(pathFigure);

            return pathGeometry;
        }
    }
}
