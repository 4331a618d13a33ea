using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;

namespace BACDoor
{
    /// <summary>
    /// The communication panel's model: the ports and baud rates offered, the address typed, the
    /// activity lights and the error counters.
    /// </summary>
    public class CommModel : INotifyPropertyChanged
    {
        private static readonly string[] SerialBaudRates = { "115200", "9600", "1200" };
        private static readonly string[] CanBaudRates = { "10", "20", "50", "100", "125", "250", "500", "800", "1000" };

        private ObservableCollection<string> baudRates = new ObservableCollection<string>(SerialBaudRates);
        private string address = "1";
        private bool rxActivity, txActivity, canConnection;
        private int checksumErrorCount, timeoutErrorCount;

        public event PropertyChangedEventHandler PropertyChanged;

        public CommModel()
        {
            OnPortEnumerationEvent();
        }

        /// <summary>
        /// The machine's serial ports and "CAN", the port the CAN link and bootloader ask for.
        /// </summary>
        public ObservableCollection<string> Ports { get; } = new ObservableCollection<string>();

        public ObservableCollection<string> BaudRates
        {
            get { return baudRates; }
            private set { baudRates = value; notifyPropertyChanged("BaudRates"); }
        }

        public string Address
        {
            get { return address; }
            set { address = value; notifyPropertyChanged("Address"); }
        }

        public bool RxActivity
        {
            get { return rxActivity; }
            set { rxActivity = value; notifyPropertyChanged("RxActivity"); }
        }

        public bool TxActivity
        {
            get { return txActivity; }
            set { txActivity = value; notifyPropertyChanged("TxActivity"); }
        }

        public int ChecksumErrorCount
        {
            get { return checksumErrorCount; }
            set { checksumErrorCount = value; notifyPropertyChanged("ChecksumErrorCount"); }
        }

        public int TimeoutErrorCount
        {
            get { return timeoutErrorCount; }
            set { timeoutErrorCount = value; notifyPropertyChanged("TimeoutErrorCount"); }
        }

        /// <summary>
        /// While set, the baud rates offered are CANLib's kbit/s rates.
        /// </summary>
        public bool CANConnection
        {
            get { return canConnection; }
            set
            {
                if (canConnection == value)
                    return;
                canConnection = value;
                BaudRates = new ObservableCollection<string>(value ? CanBaudRates : SerialBaudRates);
                notifyPropertyChanged("CANConnection");
            }
        }

        /// <summary>
        /// Brings Ports in line with the machine's ports in place, so a selected port that is
        /// still there stays selected.
        /// </summary>
        public void OnPortEnumerationEvent()
        {
            var available = SerialPort.GetPortNames().Concat(new[] { "CAN" }).ToList();
            foreach (var gone in Ports.Except(available).ToList())
                Ports.Remove(gone);
            foreach (var added in available.Except(Ports).ToList())
                Ports.Add(added);
        }

        private void notifyPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
