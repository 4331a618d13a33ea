/*
 * Connects the view models created by the XAML. Each COMVM reading updates the parameter view
 * model and is charted under its Modbus and Name joined by ">>".
 */
using System.Windows;

namespace DatalogDashboard
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // `as` yields null when a DataContext is missing or of another type, and the
            // subscriptions that need it are then skipped. They are made here, before any connect,
            // so logging picks them up when it starts.
            COMVM comVM = ComProperties.DataContext as COMVM;
            ParametersVM parametersVM = DynamicReader.DataContext as ParametersVM;

            if (comVM != null && parametersVM != null)
            {
                comVM.OutputDelegate += parametersVM.UpdateParameterValues;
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
