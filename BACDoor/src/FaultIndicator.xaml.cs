/*
 * A user control that drives a flashing fault indicator from the parameter collection in its
 * DataContext. Start binds the Flasher toggle's checked state to a combination of per-parameter
 * zero checks, builds a tooltip listing each parameter's set fault bits, and begins polling those
 * parameters. Connection status events start or stop this polling, and the reset button writes two
 * fixed values to address 508.
 */
namespace BACDoor
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;

    /// <summary>
    /// Interaction logic for FaultIndicator.xaml
    /// </summary>
    public partial class FaultIndicator : UserControl
    {
        /// <summary>
        /// When set, an opened connection does not start scanning, though Start can still be called
        /// directly.
        /// </summary>
        public bool DisableScan;

        private readonly NetworkParameterValueUpdater updater = new NetworkParameterValueUpdater();

        public FaultIndicator()
        {
            this.InitializeComponent();
        }

        public void Stop()
        {
            this.updater.StopPoll();
        }

        /// <summary>
        /// Handle connection status changes by stopping or starting updating values
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Communication status information</param>
        public void HandleNetworkConnectedEvent(Object sender, EventArgs e)
        {
            var communicationStatusEventArgs = (CommunicationStatusEventArgs)e;
            if (communicationStatusEventArgs == null)
            {
                return;
            }

            // A closed connection always stops polling, even when DisableScan is set.
            if (!communicationStatusEventArgs.IsOpen)
            {
                this.updater.StopPoll();
                return;
            }

            if (this.DisableScan)
            {
                return;
            }

            this.Start();
        }

        public void Start()
        {
            // Nothing is bound or polled unless the DataContext is a nonempty parameter
            // collection.
            ObservableCollection<Parameter> ps = this.DataContext as ObservableCollection<Parameter>;
            if (ps == null || ps.Count == 0)
            {
                return;
            }

            // Single fault output
            var multi = new MultiBinding { Converter = new MultiFaultToBooleanConverter() };
            foreach (var p in ps)
            {
                // Each child binding reads ScaledValue from the parameter's Value object, and the
                // multi converter folds the per-parameter zero checks into the toggle's IsChecked.
                multi.Bindings.Add(
                    new Binding("ScaledValue") { Source = p.Value, Converter = new IsValueZeroCheck() });
            }

            this.Flasher.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, multi);

            // List of faults
            multi = new MultiBinding();
            // Each parameter gets its own converter, so its fault names come from its own
            // description's bit field.
            foreach (var b in ps.Select(
                p => new Binding("ScaledValue") { Source = p.Value, Converter = new BitFieldToFaultStringConverter(p.Description.BitField) }))
            {
                multi.Bindings.Add(b);
            }

            var tt = new ToolTip();
            multi.Converter = new StringsToStringListConverter();
            tt.SetBinding(ContentProperty, multi);
            this.Flasher.ToolTip = tt;

            // Start polling
            this.updater.StartPoll(ps);
        }

        private void ResetClick(object sender, RoutedEventArgs e)
        {
            ObservableCollection<Parameter> ps = this.DataContext as ObservableCollection<Parameter>;
            if (ps == null || ps.Count == 0)
            {
                return;
            }

            // These commands will be flagged as an error, because the device just changed an error state,
            // but they do work!
            CommunicationSingleton.Object().Write(508, 1, new[] { (short)0x7fff });
            // Address 508 is written twice, one register each time: first 0x7fff, then
            // short.MinValue, in that order.
            CommunicationSingleton.Object().Write(508, 1, new short[] { short.MinValue });
        }
    }
}
