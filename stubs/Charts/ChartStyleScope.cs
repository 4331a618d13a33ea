// Stand-in for the Charts chart library's scope chart (a renderer): only the members Scope calls.
// It draws each channel's points as a plain polyline on the chart canvas, over a 10 by 10 grid.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Charts
{
    public class ChartStyleGridlines
    {
        public enum GridlinePatternEnum { Solid, Dash }
    }

    public class DataSeries
    {
        public enum LinePatternEnum { Solid, Dot }
    }

    /// <summary>
    /// One trace: its points, drawn as y * Scale + YOffset over the range RangeMinY..RangeMaxY.
    /// </summary>
    public class ScopeChannel
    {
        public IEnumerable<Point> Points { get; set; }
        public Brush LineColor { get; set; }
        public DataSeries.LinePatternEnum LinePattern { get; set; }
        public double LineThickness { get; set; }
        public double RangeMinY { get; set; } = -128;
        public double RangeMaxY { get; set; } = 128;
        public double Scale { get; set; } = 1;
        public double YOffset { get; set; }
    }

    public class ChartStyleScope
    {
        private readonly List<ScopeChannel> channels = new List<ScopeChannel>();

        public Canvas ChartCanvas { get; set; }
        public Canvas TextCanvas { get; set; }
        public string Title { get; set; }
        public Brush GridlineColor { get; set; }
        public bool IsXGrid { get; set; }
        public bool IsYGrid { get; set; }
        public ChartStyleGridlines.GridlinePatternEnum GridlinePattern { get; set; }

        /// <summary>
        /// The X range of the traces last drawn.
        /// </summary>
        public double Xmin { get; private set; }
        public double Xmax { get; private set; } = 256;

        public void AddChartStyle(TextBlock title, TextBlock xLabel, TextBlock yLabel)
        {
            title.Text = Title;
        }

        public void AddChannel(ScopeChannel channel)
        {
            channels.Add(channel);
        }

        public int ChannelCount()
        {
            return channels.Count;
        }

        public void Clear()
        {
            channels.Clear();
        }

        public void AddLines()
        {
            var xs = channels.Where(c => c.Points != null).SelectMany(c => c.Points).Select(p => p.X).ToList();
            if (xs.Count > 1 && xs.Max() > xs.Min())
            {
                Xmin = xs.Min();
                Xmax = xs.Max();
            }

            foreach (var channel in channels.Where(c => c.Points != null))
            {
                double offset = double.IsNaN(channel.YOffset) ? 0 : channel.YOffset;
                var line = new Polyline { Stroke = channel.LineColor, StrokeThickness = channel.LineThickness };
                if (channel.LinePattern == DataSeries.LinePatternEnum.Dot)
                    line.StrokeDashArray = new DoubleCollection { 1, 1 };
                foreach (var point in channel.Points)
                {
                    double y = point.Y * channel.Scale + offset;
                    line.Points.Add(new Point(
                        (point.X - Xmin) / (Xmax - Xmin) * ChartCanvas.Width,
                        (channel.RangeMaxY - y) / (channel.RangeMaxY - channel.RangeMinY) * ChartCanvas.Height));
                }
                ChartCanvas.Children.Add(line);
            }
        }

        public void RefreshGrid()
        {
            for (int i = 1; i < 10; i++)
            {
                if (IsXGrid)
                    addGridline(ChartCanvas.Width * i / 10, 0, ChartCanvas.Width * i / 10, ChartCanvas.Height);
                if (IsYGrid)
                    addGridline(0, ChartCanvas.Height * i / 10, ChartCanvas.Width, ChartCanvas.Height * i / 10);
            }
        }

        private void addGridline(double x1, double y1, double x2, double y2)
        {
            var line = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = GridlineColor, StrokeThickness = 1 };
            if (GridlinePattern == ChartStyleGridlines.GridlinePatternEnum.Dash)
                line.StrokeDashArray = new DoubleCollection { 4, 2 };
            ChartCanvas.Children.Add(line);
        }
    }
}
