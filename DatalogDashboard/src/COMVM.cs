/*
 * View model for the serial connection panel, offering baud rates and the system's serial ports;
 * its connect command opens or closes the port through mbus. Opening also wires a logging chain:
 * each mbus comm event goes to the activity flags and to a transaction tracker. The tracker passes
 * completed transactions to a logger, which feeds a file data-log output and, through it,
 * OutputDelegate. The command never sets IsOpen itself; IsOpen follows the open-status events that
 * mbus raises. Parameter names, scales and units come from SoldaLin.xml beside the executable,
 * read once in the constructor.
 */
using SoldaLin;
using BACDoor.Datalogging;
using Datalogging;
using ModBusLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Timers;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace DatalogDashboard
{
    internal class COMVM : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Clears the Rx and Tx activity flags 100 ms after communication traffic starts it. The
        /// elapsed handler stops it, so it fires once per start.
        /// </summary>
        private readonly Timer activityExpiredTimer;

        private bool isOpen;

        /// <summary>
        /// The tracker and logger are rebuilt on every connect. DisableTransactionDatalogging uses
        /// them, so it must come after an enable.
        /// </summary>
        private ModbusTransactionTracker tracker;

        private ModbusCompletedTransactionLogger logger;

        private bool txActivity;

        private bool rxActivity;

        private bool isLocked;

        /// <summary>
        /// Holds the deserialized settings, or null when the file is empty or unreadable. Null
        /// switches EnableTransactionDatalogging to a default address table.
        /// </summary>
        public readonly InternalAppEntity Entity;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Created on the first connect and reused afterwards; it is started on each connect and
        /// stopped on each disconnect.
        /// </summary>
        private DatalogSnifferThread thread;

        /// <summary>
        /// Receives each logged reading. Its current value is combined into the file output when
        /// logging is enabled, and delegates are immutable, so handlers added later take effect
        /// only from the next connect.
        /// </summary>
        public Action<ModbusLogTriplet> OutputDelegate;

        /// <summary>
        /// Syncs Ports with the system port list in place, so entries that still exist stay put.
        /// Example: Ports {COM1, COM3} with system ports {COM3, COM4} drops COM1, leaves COM3 alone
        /// and adds COM4.
        /// </summary>
        private void InitializePortSelector()
        {
            if (Ports == null)
            {
                Ports = new ObservableCollection<string>();
            }

            var systemPorts = SerialPort.GetPortNames().ToList();
            var removedItems = Ports.Where(port => !systemPorts.Contains(port)).ToList();
            var existingPorts = Ports.Where(systemPorts.Contains).ToList();
            existingPorts.ForEach(port => systemPorts.Remove(port));
            removedItems.ForEach(f => { Ports.Remove(f); });
            systemPorts.ForEach(Ports.Add);
        }

        private mbus modbus = new mbus();

        private RelayCommand connectCommand;

        private ObservableCollection<string> baudRates;

        private ObservableCollection<string> ports;

        private string selectedPort;

        private string selectedBaudRate;

        public COMVM()
        {
            BaudRates = new ObservableCollection<string>()
            {
                "115200",
                "9600",
                "1200"
            };
            // The first entry, 115200, becomes the initial selection.
            SelectedBaudRate = BaudRates[0];
            Ports = new ObservableCollection<string>();
            InitializePortSelector();
            connectCommand = new RelayCommand(DoConnectCommand);
            modbus.ModbusStatusEvent += OnModbusStatusEvent;
            activityExpiredTimer = new Timer(100.0);
            activityExpiredTimer.Elapsed += ActivityExpiredTimerElapsed;
            // OpenOrCreate creates an empty file when none exists. Deserializing that empty file
            // throws, which leaves Entity null.
            FileStream fs = new FileStream(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\SoldaLin.xml",
                FileMode.OpenOrCreate);
            XmlSerializer serializer = new XmlSerializer(typeof(InternalAppEntity));
            try
            {
                Entity = (InternalAppEntity) serializer.Deserialize(fs);
            }
            catch (Exception)
            {
                this.Entity = null;
            }
            finally
            {
                // Closes the stream whether or not deserialization succeeded.
                fs.Close();
            }
        }

        /// <summary>
        /// Runs on a timer thread rather than the UI thread, so the notifications it raises come
        /// from that thread.
        /// </summary>
        private void ActivityExpiredTimerElapsed(object sender, ElapsedEventArgs e)
        {
            activityExpiredTimer.Stop();
            RxActivity = false;
            TxActivity = false;
        }

        private void OnModbusStatusEvent(object sender, EventArgs e)
        {
            ModBusStatusEventArgs statusEvent = (ModBusStatusEventArgs) e;
            // Any status that does not report the port as open marks it closed.
            if (statusEvent != null && statusEvent.IsOpen)
            {
                IsOpen = true;
                return;
            }

            IsOpen = false;
        }

        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                isOpen = value;
                NotifyPropertyChanged("IsOpen");
            }
        }

        private void DoConnectCommand(object o)
        {
            // A selection that does not parse falls back to 115200 instead of failing the open.
            if (!int.TryParse(SelectedBaudRate, out var baud))
            {
                baud = 115200;
            }

            // The choice rests on IsOpen, which only status events update, so the command acts on
            // the last reported port state.
            if (!IsOpen)
            {
                // 8 data bits, no parity, one stop bit.
                modbus.Open(SelectedPort, baud, 8, Parity.None, StopBits.One);
                this.EnableTransactionDatalogging();
            }
            else
            {
                modbus.Close();
                this.DisableTransactionDatalogging();
            }
        }

        /// <summary>
        /// Undoes the enable subscriptions so the old tracker and logger stop receiving events once
        /// the next connect builds new ones. It then closes the logger's channels and stops the
        /// sniff thread.
        /// </summary>
        private void DisableTransactionDatalogging()
        {
            tracker.SnifferLockChanged -= this.UpdateLockStatus;
            modbus.ModbusCommEvent -= this.OnModbusCommEvent;
            modbus.ModbusCommEvent -= tracker.HandleModbusCommEvent;
            tracker.ModbusTransactionCompleted -= logger.HandleModbusTransactionEvent;
            logger.CloseChannels();
            if (thread != null)
            {
                thread.Stop();
            }
        }

        private void UpdateLockStatus(object sender, EventArgs e)
        {
            if (e is SnifferLockEventArgs isLockedEventArgs)
            {
                IsLocked = isLockedEventArgs.IsLocked;
            }
        }

        public bool RxActivity
        {
            get => rxActivity;

            set
            {
                rxActivity = value;
                NotifyPropertyChanged("RxActivity");
            }
        }

        public bool TxActivity
        {
            get => txActivity;

            set
            {
                txActivity = value;
                NotifyPropertyChanged("TxActivity");
            }
        }

        public bool IsLocked
        {
            get => isLocked;

            set
            {
                // Notifies only on a real change; RxActivity and TxActivity notify on every set.
                if (isLocked == value)
                {
                    return;
                }

                isLocked = value;
                NotifyPropertyChanged("IsLocked");
            }
        }

        /// <summary>
        /// Builds the address lookup table, creates a fresh tracker and logger, and subscribes
        /// them. It then attaches the file output and starts the sniff thread.
        /// </summary>
        private void EnableTransactionDatalogging()
        {
            List<ParameterDescriptionLookup> lookup = new List<ParameterDescriptionLookup>();
            if (Entity != null)
            {
                foreach (ParameterDescription g in Entity.Parameters)
                {
                    ParameterDescriptionLookup t = new ParameterDescriptionLookup
                    {
                        Address = g.Address,
                        Name = g.Name,
                        Scale = double.TryParse(g.Scale, out double scale) ? scale : 1.0,
                        Units = g.Units,
                    };
                    lookup.Add(t);
                }
            }
            else
            {
                // Without settings, addresses 0 to 511 are logged with their decimal address as
                // name, scale 1.0 and units "NA".
                for (int i = 0; i < 512; ++i)
                {
                    ParameterDescriptionLookup parameterDescriptionLookup = new ParameterDescriptionLookup
                    {
                        Address = i,
                        Name = i.ToString(),
                        Scale = 1.0,
                        Units = "NA"
                    };
                    lookup.Add(parameterDescriptionLookup);
                }
            }

            tracker = new ModbusTransactionTracker();
            logger = new ModbusCompletedTransactionLogger();
            tracker.SnifferLockChanged += this.UpdateLockStatus;
            // This handler is subscribed before the tracker, so the activity flags update before
            // the tracker handles the same byte.
            modbus.ModbusCommEvent += this.OnModbusCommEvent;
            modbus.ModbusCommEvent += tracker.HandleModbusCommEvent;
            tracker.ModbusTransactionCompleted += logger.HandleModbusTransactionEvent;
            ModbusTransactionToFileDataLogOutput fileLogger =
                new ModbusTransactionToFileDataLogOutput(lookup, 300d);
            fileLogger.MailboxDelegate += OutputDelegate;
            logger.AddDataLogger(fileLogger);
            if (thread == null)
            {
                thread = new DatalogSnifferThread(modbus);
            }

            thread.Start();
        }

        private void OnModbusCommEvent(object sender, EventArgs e)
        {
            if (e is CommunicationActivityEventArgs communicationActivityEventArgs)
            {
                this.activityExpiredTimer.Start();
                // A byte that is not flagged as transmitted counts as received.
                if (!communicationActivityEventArgs.txByte)
                {
                    this.RxActivity = true;
                }
                else
                {
                    this.TxActivity = true;
                }
            }
        }

        public RelayCommand ConnectCommand
        {
            get { return connectCommand; }
        }

        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public ObservableCollection<string> BaudRates
        {
            get { return baudRates; }
            set
            {
                baudRates = value;
                NotifyPropertyChanged("BaudRates");
            }
        }

        public ObservableCollection<string> Ports
        {
            get { return ports; }
            set
            {
                ports = value;
                NotifyPropertyChanged("Ports");
            }
        }

        public string SelectedPort
        {
            get { return selectedPort; }
            set
            {
                selectedPort = value;
                NotifyPropertyChanged("SelectedPort");
            }
        }

        public string SelectedBaudRate
        {
            get { return selectedBaudRate; }
            set
            {
                selectedBaudRate = value;
                NotifyPropertyChanged("SelectedBaudRate");
            }
        }

        public void Dispose()
        {
            // While connected, logging is undone as Connect does on closing: the log files close.
            if (IsOpen)
            {
                DisableTransactionDatalogging();
            }
            activityExpiredTimer.Dispose();
            // The port is closed even if it was never opened.
            modbus.Close();
            if (thread != null)
            {
                thread.Stop();
            }
        }
    }
}
