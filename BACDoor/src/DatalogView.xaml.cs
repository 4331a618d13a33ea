/*
 * Datalog pane: it shows the shared communication object's scan rate, plots each datalog output on
 * a chart, and starts and stops a data logger created anew on each Start. While a logger runs, the
 * sniffer toggle mirrors its IsLocked state; Stop removes that binding and clears the toggle.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using BACDoor.Datalogging;
using ModBusLib;

namespace BACDoor
{
    public partial class DatalogView
    {
        private IDataloggable logObject;
        public ObservableCollection<DatalogSet> DataLoggerSet = new ObservableCollection<DatalogSet>();


        public DatalogView()
        {
            InitializeComponent();
            DataContext = DataLoggerSet;

            var scanBinding = new Binding("ScanRate")
            {
                Source = CommunicationSingleton.Object()
            };

            ScanRateText.SetBinding(TextBox.TextProperty, scanBinding);
            // Sets the default scan rate of 100, which the bound box then shows.
            CommunicationSingleton.Object().ScanRate = "100";
            // Each point is titled "modbus>>name", e.g. Modbus "3" with Name "Speed" gives
            // "3>>Speed"; every view instance adds its own handler to the shared object.
            CommunicationSingleton.Object().DatalogOutputDelegate += (g) =>
            {
                DatalogChart.AddValueToChart (new ModbusToDatalog { DateTime = g.DateTime, Title = g.Modbus + ">>" + g.Name, Value = g.Value });
            };
            Logger.DataContext = ParameterController.PModel.LoggerParameters;
        }

        #region Event Handling

        private void StartClick(object sender, RoutedEventArgs e)
        {   
            // Each click replaces the previous logger object.
            logObject = DataloggerFactory.CreateDataLogger();
            // An indeterminate check box counts as active.
            logObject.IsDatalogActive = IsActiveCheckBox.IsChecked != null ? IsActiveCheckBox.IsChecked.Value : true;
            if (logObject.IsDatalogActive)
            {
                Logger.Start();
                // Only active mode starts the logger control, updating every 10 ms.
                Logger.SetUpdateRateInMs (10);
            }
            logObject.StartDataLog();
            var snifferBinding = new Binding("IsLocked")
            {
                Source = logObject
            };

            SnifferStatus.SetBinding(ToggleButton.IsCheckedProperty, snifferBinding);
        }

        private void StopClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clicking Stop before any Start leaves logObject null, so the exception lands in
                // the catch below.
                logObject.StopDataLog();
                if (logObject.IsDatalogActive)
                {
                    Logger.Stop();
                }
            }
            catch (Exception ex)
            {
                LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).ErrorFormat("Exception while stopping LogObject: {0}", ex);
            }
            finally
            {
                // Always detaches and unchecks the toggle, even when stopping failed.
                BindingOperations.ClearBinding(SnifferStatus, ToggleButton.IsCheckedProperty);
                SnifferStatus.IsChecked = false;
            }
        }

        private void DlogcontrolIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void ReadClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reads parameters only when the box is checked, not when indeterminate.
                if (IsActiveCheckBox.IsChecked == true)
                {
                    Logger.ReadParameters();
                }
            }
            catch (Exception ex)
            {
                LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).ErrorFormat("Exception while updating Datalog pane: {0}", ex);
            }
        }
        #endregion
    }
}
