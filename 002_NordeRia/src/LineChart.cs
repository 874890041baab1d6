/*
 * Draws the axes and titles of a line chart on a Canvas, placed from the canvas margins and its
 * rendered size. DrawAxis clears every child, then adds the vertical axis, its rotated title, the
 * horizontal axis and its title. Because it uses ActualWidth and ActualHeight, it should run after
 * layout or on resize, and each call redraws from scratch.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using NordeRia.Library;

namespace NordeRia
{
    using Path = Path;

    public class LineChart : Canvas
    {
        public SolidColorBrush AxisColor { get; set; } = Brushes.Black;
        public SolidColorBrush RulerColor { get; set; } = Brushes.LightGray;
        /// <summary>
        /// DrawAxis draws only in AxisColor; it does not read LineColor.
        /// </summary>
        public SolidColorBrush LineColor { get; set; } = Brushes.Blue;
        public int xTicks { get; set; } = 0;
        public int yTicks { get; set; } = 0;

        // Draw Axis
        public void DrawAxis()
        {
            // Clear
            this.Children.RemoveRange(0, this.Children.Count);

            // Y Axis
            var YAxis = new Line
            {
                X1 = Margin.Left,
                Y1 = 0,
                X2 = Margin.Left,
                Y2 = ActualHeight - Margin.Bottom,
                Stroke = AxisColor
            };
            this.Children.Add(YAxis);

            // Y Axis label
            var YAxisLabel = new Label
            {
                Content = "Backups in Past Hour",
            };
            // The title is rotated, measured and arranged before it is added, so its rotated
            // ActualWidth can move it fully left of Margin.Left.
            YAxisLabel.LayoutTransform = new RotateTransform(-90);
            YAxisLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            YAxisLabel.Arrange(new Rect(YAxisLabel.DesiredSize));
            YAxisLabel.SetValue(Canvas.LeftProperty, Margin.Left - YAxisLabel.ActualWidth);
            // Example: with ActualHeight 400, Margin.Bottom 60 and a label height of 120, the top
            // is 170 + 80 = 250.
            YAxisLabel.SetValue(Canvas.TopProperty, ((ActualHeight - Margin.Bottom) / 2) + (YAxisLabel.ActualHeight / 1.5));
            this.Children.Add(YAxisLabel);

            // X Axis
            var XAxis = new Line
            {
                X1 = Margin.Left,
                Y1 = ActualHeight - Margin.Bottom,
                X2 = ActualWidth - Margin.Right,
                Y2 = ActualHeight - Margin.Bottom,
                Stroke = AxisColor
            };
            // The horizontal axis spans from Margin.Left to ActualWidth minus Margin.Right along
            // the baseline.
            this.Children.Add(XAxis);

            // X Axis label
            var XAxisLabel = new Label
            {
                Content = "Time",
            };
            XAxisLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            XAxisLabel.Arrange(new Rect(XAxisLabel.DesiredSize));
            XAxisLabel.SetValue(Canvas.LeftProperty, ((ActualWidth - Margin.Left - Margin.Right) / 2) + Margin.Left);
            // A negative Canvas.Bottom pushes the title below the canvas edge by twice the bottom
            // margin.
            XAxisLabel.SetValue(Canvas.BottomProperty, -2 * Margin.Bottom);
            this.Children.Add(XAxisLabel);
        }
    }
}
