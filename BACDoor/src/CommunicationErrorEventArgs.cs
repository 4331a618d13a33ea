/*
 * Declares timeout and checksum error flags, and the exception the CAN link throws on failed
 * transfers.
 */
using System;

namespace BACDoor {
    class CommunicationErrorEventArgs : EventArgs {

        public bool Timeout;
        public bool Checksum;
    }

    public class CommunicationException : Exception {
        public CommunicationException(string message) : base(message) { }
    }
}
