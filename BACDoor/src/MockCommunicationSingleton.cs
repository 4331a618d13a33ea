/*
 * Simulates a communication link without any device. Opening and closing only set IsOpen and raise
 * the status event. Reads fill the buffer with a fixed pattern, and reads and writes raise
 * activity events so that listeners see traffic.
 */
namespace BACDoor
{
    using BACDoor.Datalogging;

    /// <summary>
    /// Mock implementation of communication singleton
    /// </summary>
    internal sealed class MockCommunicationSingleton : AbstractCommunicationSingleton
    {
        /// <summary>
        /// The datalog toggles only flip IsLocked: enabling sets it and disabling clears it.
        /// </summary>
        public override void DisableDatalog()
        {
            this.IsLocked = false;
        }

        public override void EnableDatalog()
        {
            this.IsLocked = true;
        }

        /// <summary>
        /// Port, baud and address are ignored, and opening always succeeds.
        /// </summary>
        public override void Open(string port, string baud, string address)
        {
            this.IsOpen = true;
            OnOpenStatusChanged(this, new CommunicationStatusEventArgs { IsOpen = true });
        }

        public override void Close()
        {
            this.IsOpen = false;
            OnOpenStatusChanged(this, new CommunicationStatusEventArgs { IsOpen = false });
        }

        /// <summary>
        /// Single writes are discarded without raising any activity event, unlike Write.
        /// </summary>
        public override void WriteOnce(ushort start, ushort register, short[] value)
        {
        }

        public override void Read(ushort start, ushort registers, short[] value)
        {
            // Every slot of the caller's buffer is overwritten with 0x55AA, regardless of start
            // and register count.
            for (int i = 0; i < value.Length; i++)
            {
                value[i] = 0x55AA;
            }
            // Copying the handler to a local means a subscriber removed between the check and the
            // call cannot cause a null invocation.
            var handler = CommunicationActivityEvent;
            if (handler != null)
            {
                handler(this, new CommunicationActivityEventArgs { txByte = false, commByte = 0x55 });
                handler(this, new CommunicationActivityEventArgs { txByte = true, commByte = 0xAA });
            }
        }

        public override void WriteAndBlock(ushort start, ushort register, short[] value, ushort millisec)
        {
            // The timeout is ignored, and the call returns as soon as Write does.
            this.Write(start, register, value);
        }

        public override void Write(ushort start, ushort register, short[] value)
        {
            var handler = CommunicationActivityEvent;
            if (handler != null)
            {
                handler(this, new CommunicationActivityEventArgs { txByte = false, commByte = 0x55 });
                handler(this, new CommunicationActivityEventArgs { txByte = true, commByte = 0xAA });
            }
        }

        public override void Sniff()
        {
        }

        public override void StopDataLog()
        {
        }

        public override void StartDataLog()
        {
        }
    }
}
