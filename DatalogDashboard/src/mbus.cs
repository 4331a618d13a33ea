using BACDoor.Datalogging;
using Datalogging;
using System;
using System.IO.Ports;

namespace DatalogDashboard
{
    /// <summary>
    /// Adapts ModBusLib.ModBus to ISniffable, forwarding its open status and recasting each comm
    /// byte as CommunicationActivityEventArgs so consumers need not reference the library's args
    /// type.
    /// </summary>
    internal class mbus : ISniffable
    {
        private readonly ModBusLib.ModBus m = new ModBusLib.ModBus();

        public mbus()
        {
            m.ModbusCommEvent += OnModbusCommEvent;
            m.OpenStatusChanged += OnOpenStatusChanged;
        }

        private void OnOpenStatusChanged(object sender, EventArgs e)
        {
            if (ModbusStatusEvent != null)
            {
                ModbusStatusEvent(sender, e);
            }
        }

        /// <summary>
        /// Called by the sniffer thread to read line traffic.
        /// </summary>
        public void Sniff()
        {
            m.DataSniff();
        }

        public void Open(string selectedPort, int baud, int address, Parity parity, StopBits stopBits)
        {
            m.Open(selectedPort, baud, address, parity, stopBits);
        }

        private void OnModbusCommEvent(object sender, EventArgs e)
        {
            // Byte events from any other args type are dropped, and nothing is built when there
            // are no subscribers.
            if (e is ModBusLib.ModBusCommEventArgs modbusCommEventArgs && ModbusCommEvent != null)
            {
                EventArgs args = new CommunicationActivityEventArgs
                {
                    commByte = modbusCommEventArgs.commByte, txByte = modbusCommEventArgs.txByte
                };
                ModbusCommEvent(sender, args);
            }
        }


        public void Close()
        {
            m.Close();
        }

        public event EventHandler<EventArgs> ModbusStatusEvent;
        public event EventHandler<EventArgs> ModbusCommEvent;
    }
}
