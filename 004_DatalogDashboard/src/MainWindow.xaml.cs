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
        internal COMProperties ComProperties;
        internal DynamicReader DynamicReader;
        internal DatalogChart DatalogChart;
        private bool _contentLoaded;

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

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (this._contentLoaded)
            {
                return;
            }

            this._contentLoaded = true;
            Uri resourceLocater = new Uri("/DatalogDashboard;component/mainwindow.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocater);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.ComProperties = (COMProperties) target;
                    break;

                case 2:
                    this.DynamicReader = (DynamicReader) target;
                    break;

                case 3:
                    this.DatalogChart = (DatalogChart) target;
                    break;

                default:
                    this._contentLoaded = true;
                    break;
            }
        }
    }
}
