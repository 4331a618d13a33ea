/*
 * Plain chart point with title, timestamp and value, built from each datalog output.
 */
using System;
using Datalogging;
using BACDoor.Datalogging;
using Charts.DatalogChart;

namespace BACDoor
{
    internal class ModbusToDatalog : IDatalogChartable
    {
        public string Title { get; set; }
        public DateTime DateTime { get; set; }
        public double Value { get; set; }
    }
}
