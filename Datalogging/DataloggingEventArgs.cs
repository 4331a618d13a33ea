using System;
using System.Collections.Generic;

namespace BACDoor.Datalogging
{
    /// <summary>
    /// One byte seen on the link, sent (txByte) or received.
    /// </summary>
    public class CommunicationActivityEventArgs : EventArgs
    {
        public byte commByte { get; set; }
        public bool txByte { get; set; }
    }

    /// <summary>
    /// Whether the transaction tracker is in step with the frames on the line.
    /// </summary>
    public class SnifferLockEventArgs : EventArgs
    {
        public bool IsLocked { get; set; }
    }

    /// <summary>
    /// A request paired with its reply: the node address, the raw value of each register and when
    /// the reply was seen.
    /// </summary>
    public class ModbusTransactionEventArgs : EventArgs
    {
        public int ModbusAddress { get; set; }
        public Dictionary<short, double> Values { get; set; }
        public DateTime DateTime { get; set; }
    }
}
