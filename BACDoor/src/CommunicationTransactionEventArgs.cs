/*
 * Describes one register transaction: device address, start register, register count, values and
 * the IsPacketSetter flag.
 */
using System;

namespace BACDoor {
    class CommunicationTransactionEventArgs : EventArgs {
        public short Address { get; set; }
        public ushort Start { get; set; }
        public ushort Registers { get; set; }
        public short[] Values { get; set; }
        public bool IsPacketSetter { get; set; }
    }
}
