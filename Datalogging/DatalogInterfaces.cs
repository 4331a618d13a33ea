/*
 * Interfaces for datalogging: an object that can be sniffed, an object whose datalog can be
 * started, stopped and locked, and two Modbus log outputs, one fed bytes and one fed register
 * values.
 */
using System;
using System.Collections.Generic;

namespace Datalogging
{
    public interface ISniffable
    {
        void Sniff();
    }
}

namespace BACDoor.Datalogging
{
    public interface IDataloggable
    {
        bool IsLocked { get; set; }
        bool IsDatalogActive { get; set; }
        void StopDataLog();
        void StartDataLog();
    }

    interface IModbusDataLogOutput
    {
        void Close();
        void OutputByte(byte value);
    }

    public interface IModbusTransactionDataLogOutput
    {
        void Close();
        /// <summary>
        /// Receives a controller's register values, keyed by register address, together with the
        /// time they were read.
        /// </summary>
        void OutputLogValues(int modBusAddress,Dictionary<short,double> addressValueDict,DateTime dateTime);
    }
}
