/*
 * Plain chart point: a series title, a timestamp and a value. The main window fills one for each
 * logged reading.
 */
using Charts.DatalogChart;
using System;

namespace DatalogDashboard
{
    internal class DatalogChartableModbus : IDatalogChartable
    {
        public string Title
        {
            get;
            set;
        }

        public DateTime DateTime
        {
            get;
            set;
        }

        public double Value
        {
            get;
            set;
        }
    }
}
