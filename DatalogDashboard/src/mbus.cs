/*
 * Adapter that wraps ModBusLib.ModBus behind ISniffable for COMVM and its sniff thread. Open,
 * Close and Sniff pass straight through. Open-status changes are re-raised unchanged as
 * ModbusStatusEvent, and each comm event is re-raised as CommunicationActivityEventArgs.
 */
using BACDoor.Datalogging;
using Datalogging;
using System;
using System.IO.Ports;

namespace DatalogDashboard
{
    internal class mbus : ISniffable
    {
        private readonly ModBusLib.ModBus modbus = new ModBusLib.ModBus();

        public mbus()
        {
            modbus.ModbusCommEvent += OnModbusCommEvent;
            modbus.OpenStatusChanged += OnOpenStatusChanged;
        }

        private void OnOpenStatusChanged(object sender, EventArgs e)
        {
            if (ModbusStatusEvent != null)
            {
                // Sender and args pass through as received, and COMVM reads them as
                // ModBusStatusEventArgs.
                ModbusStatusEvent(sender, e);
            }
        }

        public void Sniff()
        {
            modbus.DataSniff();
        }

        public void Open(string selectedPort, int baud, int dataBits, Parity parity, StopBits stopBits)
        {
            modbus.Open(selectedPort, baud, dataBits, parity, stopBits);
        }

        private void OnModbusCommEvent(object sender, EventArgs e)
        {
            // Only ModBusCommEventArgs are forwarded, and only when a handler is subscribed. The
            // byte and its transmit flag are copied into the Datalogging args type that COMVM and
            // the tracker read.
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
            modbus.Close();
        }

        public event EventHandler<EventArgs> ModbusStatusEvent;
        public event EventHandler<EventArgs> ModbusCommEvent;
    }
}
