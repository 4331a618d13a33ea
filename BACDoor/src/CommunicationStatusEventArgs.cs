/*
 * Carries the new open state passed with open-status change events.
 */
using System;

namespace BACDoor {
    class CommunicationStatusEventArgs : EventArgs {
        public bool IsOpen { get; set; }
    }
}
