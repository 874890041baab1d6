/*
 * Draws a pair of chart axes with titles on a Canvas, positioned from the canvas's own margins and
 * rendered size. DrawAxis empties the canvas, then adds the vertical axis, its rotated title, the
 * horizontal axis and its title, in that order. It reads ActualWidth and ActualHeight, so it
 * places things correctly only after the canvas has been laid out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
namespace NordeRia
{
    using Path = Path;

    public class BarChart : Canvas
    {
        public SolidColorBrush AxisColor { get; set; } = Brushes.Black;
        public SolidColorBrush RulerColor { get; set; } = Brushes.LightGray;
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
            // The vertical axis runs from the top edge down to the baseline, which sits
            // Margin.Bottom above the bottom edge, at x = Margin.Left.
            this.Children.Add(YAxis);

            // Y Axis label
            var YAxisLabel = new Label
            {
                Content = "Number of Processes",
            };
            // Turning the title by -90 degrees makes it read bottom to top. Measuring and
            // arranging it by hand gives it a size before it is placed, so its left edge can sit
            // just left of the axis.
            YAxisLabel.LayoutTransform = new RotateTransform(-90);
            YAxisLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            YAxisLabel.Arrange(new Rect(YAxisLabel.DesiredSize));
            YAxisLabel.SetValue(Canvas.LeftProperty, Margin.Left - YAxisLabel.ActualWidth);
            // Example: ActualHeight 300, Margin.Bottom 40 and a rotated height of 90 give a top of
            // 130 + 60 = 190.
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
            this.Children.Add(XAxis);

            // X Axis label
            var XAxisLabel = new Label
            {
                Content = "Time",
            };
            XAxisLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            XAxisLabel.Arrange(new Rect(XAxisLabel.DesiredSize));
            // The title's left edge starts at the middle of the plot width. For example, width 500
            // with margins 50 and 30 gives 210 + 50 = 260.
            XAxisLabel.SetValue(Canvas.LeftProperty, ((ActualWidth - Margin.Left - Margin.Right) / 2) + Margin.Left);
            XAxisLabel.SetValue(Canvas.BottomProperty, -2 * Margin.Bottom);
            this.Children.Add(XAxisLabel);
        }
    }
}
