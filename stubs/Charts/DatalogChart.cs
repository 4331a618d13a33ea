// Stand-in for the Charts chart library's datalog chart (a renderer): only the members that
// BACDoor's DatalogView and DatalogDashboard's MainWindow call. One plain line per Title over time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Charts.DatalogChart
{
    public interface IDatalogChartable
    {
        string Title { get; set; }
        DateTime DateTime { get; set; }
        double Value { get; set; }
    }

    public class DatalogChart : UserControl
    {
        private static readonly Brush[] colors = { Brushes.Red, Brushes.Blue, Brushes.Green, Brushes.Orange, Brushes.Purple, Brushes.Brown };
        private readonly Dictionary<string, List<IDatalogChartable>> lines = new Dictionary<string, List<IDatalogChartable>>();
        private readonly Canvas canvas = new Canvas { ClipToBounds = true };

        public DatalogChart()
        {
            Content = canvas;
            SizeChanged += (s, e) => redraw();
        }

        /// <summary>
        /// Adds the value to the line of its Title and redraws; may be called from any thread.
        /// </summary>
        public void AddValueToChart(IDatalogChartable value)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!lines.ContainsKey(value.Title))
                    lines[value.Title] = new List<IDatalogChartable>();
                lines[value.Title].Add(value);
                redraw();
            }));
        }

        private void redraw()
        {
            canvas.Children.Clear();
            var all = lines.Values.SelectMany(l => l).ToList();
            if (all.Count < 2)
                return;

            DateTime start = all.Min(v => v.DateTime);
            double seconds = Math.Max((all.Max(v => v.DateTime) - start).TotalSeconds, 1);
            double min = all.Min(v => v.Value);
            double range = Math.Max(all.Max(v => v.Value) - min, 1);
            int index = 0;
            foreach (var line in lines)
            {
                var brush = colors[index++ % colors.Length];
                var polyline = new Polyline { Stroke = brush, StrokeThickness = 1 };
                foreach (var value in line.Value)
                {
                    polyline.Points.Add(new Point(
                        (value.DateTime - start).TotalSeconds / seconds * ActualWidth,
                        (1 - (value.Value - min) / range) * ActualHeight));
                }
                canvas.Children.Add(polyline);
                var label = new TextBlock { Text = line.Key, Foreground = brush };
                Canvas.SetTop(label, 14 * (index - 1));
                canvas.Children.Add(label);
            }
        }
    }
}
