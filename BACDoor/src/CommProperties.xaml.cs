/*
 * Connection panel for the shared communication object: it opens or closes the link with the
 * chosen port, baud rate and address, counts timeout and checksum errors, and drives Tx/Rx
 * activity indicators. An activity event lights an indicator and starts a 500 ms timer whose tick
 * turns both off, so the indicators show recent traffic. All state the panel displays lives in a
 * CommModel set as its DataContext.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using BACDoor.Datalogging;

namespace BACDoor
{
    public partial class CommProperties : UserControl
    {
        /// <summary>
        /// Binding source for the panel: activity flags, error counters and the CAN flag.
        /// </summary>
        internal readonly CommModel ComModel = new CommModel();
        private readonly Timer activityExpiredTimer;
        public string SelectedPort;
        public string SelectedBaud;


        public CommProperties()
        {
            // Interval is in milliseconds; only activity events start the timer.
            activityExpiredTimer = new Timer(500);
            activityExpiredTimer.Elapsed += activityExpiredTimer_Elapsed;

            InitializeComponent();
            DataContext = ComModel;

            // Subscribes to a static event, so activity reported by any communication object
            // reaches this panel.
            AbstractCommunicationSingleton.CommunicationActivityEvent += HandleCommunicationActivityEvent;

            CommunicationSingleton.Object().CommunicationErrorEvent += HandleCommErrorEvent;
        }
        /// <summary>
        /// Turn off the LED
        /// </summary>
        private void activityExpiredTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping first means each Start yields a single tick rather than a repeating one.
            activityExpiredTimer.Stop();
            ComModel.TxActivity = false;
            ComModel.RxActivity = false;
        }

        private void HandleCommErrorEvent(object sender, EventArgs e)
        {
            var target = (CommunicationErrorEventArgs)e;

            if (target == null)
            {
                return;
            }

            // Timeout and checksum are checked separately, so one event can raise both counters.
            if (target.Timeout)
            {
                ComModel.TimeoutErrorCount++;
            }

            if (target.Checksum)
            {
                ComModel.ChecksumErrorCount++;
            }
        }

        //If we've got activity, show it and then launch the hold timer.
        private void HandleCommunicationActivityEvent(object sender, EventArgs e)
        {
            var target = (CommunicationActivityEventArgs)e;

            if (target == null)
            {
                return;
            }

            // Whichever flag is set now, the timer tick later clears both.
            activityExpiredTimer.Start();
            if (target.txByte)
            {
                ComModel.TxActivity = true;
            }
            else
            {
                ComModel.RxActivity = true;
            }
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            ConnectActivity();
        }

        private void ConnectActivity()
        {
            // Counters restart on every click, whether it opens or closes the link.
            ComModel.ChecksumErrorCount = 0;
            ComModel.TimeoutErrorCount = 0;
            try
            {
                // The same action toggles: it opens a closed link and closes an open one.
                if (!CommunicationSingleton.Object().IsOpen)
                {
                    CommunicationSingleton.Object().Open(PortsComboBox.SelectedItem.ToString(),
                                                         BaudComboBox.SelectedItem.ToString(), AddressTextBox.Text);
                }
                else
                {
                    CommunicationSingleton.Object().Close();
                }
            }
            catch (Exception ex)
            {
                // A missing port or baud selection makes ToString throw above, which also ends in
                // this log entry and message box.
                LoggerFactory.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType).ErrorFormat("Error opening communication device {0}", ex);
                MessageBox.Show("Select a valid communication details", "Connection Error", MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
        }

        private void PortsComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox target = sender as ComboBox;
            // Null when the change only removed the selection.
            SelectedPort = e.AddedItems.Count > 0 ? e.AddedItems[0].ToString() : null;

            if ((target != null) && (SelectedPort == null))
            {
                target.SelectedItem = SelectedPort;
            }

            // Marks a CAN connection when the port entry named "CAN" is chosen.
            ComModel.CANConnection = (SelectedPort == "CAN");
            // The protocol comes from configuration, not from the chosen port: Mock if
            // EnableMockCommunicationObject is "true" in any letter case, else CAN if
            // EnableCANCommunicationObject is, else Modbus.
            CommunicationSingleton.CommunicationProtocol =
                (string.Compare(System.Configuration.ConfigurationManager.AppSettings["EnableMockCommunicationObject"],
                        "true", StringComparison.OrdinalIgnoreCase) == 0
                     ? CommunicationSingleton.CommunicationProtocolEnum.Mock
                     : string.Compare(
                            System.Configuration.ConfigurationManager.AppSettings[
                                "EnableCANCommunicationObject"], "true",
                            StringComparison.OrdinalIgnoreCase) == 0
                           ? CommunicationSingleton.CommunicationProtocolEnum.CAN
                           : CommunicationSingleton.CommunicationProtocolEnum.Modbus);
        }

        private void BaudComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A change that only removes an item keeps the previous baud.
            if (e.AddedItems.Count != 0)
            {
                SelectedBaud = e.AddedItems[0].ToString();
            }
        }

        /// <summary>
        /// Do a connect if they hit enter
        /// </summary>
        private void AddressTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // A TextBox binding normally writes back only on lost focus, so the typed address
                // is pushed to its source before connecting.
                BindingExpression exp = AddressTextBox.GetBindingExpression(TextBox.TextProperty);

                if (exp != null)
                {
                    exp.UpdateSource();
                }
                ConnectActivity();
            }
        }
    }
}
