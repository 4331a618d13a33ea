using Charts.DatalogChart;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace DatalogDashboard
{
    public partial class MainWindow : Window, IComponentConnector
    {
        public MainWindow()
        {
            InitializeComponent();
            COMVM comVM = ComProperties.DataContext as COMVM;
            ParametersVM parametersVM = DynamicReader.DataContext as ParametersVM;

            if (comVM != null && parametersVM != null)
            {
                comVM.OutputDelegate += new Action<Datalogging.ModbusLogTriplet>
                    (parametersVM.UpdateParameterValues);
            }

            if (comVM != null)
            {
                comVM.OutputDelegate += (f) =>
                {
                    var c = new DatalogChartableModbus
                    {
                        DateTime = f.DateTime,
                        Title = $"{f.Modbus}>>{f.Name}",
                        Value = f.Value
                    };
                    DatalogChart.AddValueToChart(c);
                };
            }
        }
    }
}
