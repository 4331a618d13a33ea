using System;

namespace ModBusLib
{
    public class ModBusStatusEventArgs : EventArgs
    {
        public bool IsOpen { get; set; }
    }

    /// <summary>
    /// One byte sent (txByte) or received on the line.
    /// </summary>
    public class ModBusCommEventArgs : EventArgs
    {
        public byte commByte { get; set; }
        public bool txByte { get; set; }
    }

    /// <summary>
    /// A failed transaction: no complete reply in time, or a reply whose CRC is wrong. A reply that
    /// is an exception or does not answer the request sets neither flag.
    /// </summary>
    public class ModBusCommErrorArgs : EventArgs
    {
        public bool Timeout { get; set; }
        public bool CRCFail { get; set; }
    }
}
