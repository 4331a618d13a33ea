using System;
using System.Collections.Generic;
using System.Linq;
using ModBusLib;

namespace BACDoor.Datalogging
{
    /// <summary>
    /// Follows the bytes of a Modbus RTU line, sent or received, and finds its frames by their CRC.
    /// A read (function 3) or write (function 16) request paired with its reply raises
    /// ModbusTransactionCompleted. Bytes that start no frame are dropped one at a time, which is
    /// reported as a loss of step; the next frame found brings it back into step.
    /// </summary>
    public class ModbusTransactionTracker
    {
        private class Request
        {
            public byte Address;
            public byte Function;
            public int Start;
            public int Count;
            public short[] Values;
        }

        private readonly List<byte> buffer = new List<byte>();
        private Request pending;
        private bool locked;

        public event EventHandler ModbusTransactionCompleted;
        public event EventHandler SnifferLockChanged;

        public void HandleModbusCommEvent(object sender, EventArgs e)
        {
            if (!(e is CommunicationActivityEventArgs activity))
                return;

            buffer.Add(activity.commByte);
            while (buffer.Count >= 4)
            {
                int length = frameLength();
                if (length == 0)
                    return;

                if (length > 0)
                {
                    takeFrame(buffer.Take(length).ToArray());
                    buffer.RemoveRange(0, length);
                    setLock(true);
                }
                else
                {
                    buffer.RemoveAt(0);
                    pending = null;
                    setLock(false);
                }
            }
        }

        /// <summary>
        /// A failed transaction on the link: the half-seen request and its bytes are dropped.
        /// </summary>
        public void HandleModbusErrorEvent(object sender, EventArgs e)
        {
            buffer.Clear();
            pending = null;
        }

        /// <summary>
        /// Whether a frame from this node with this function answers the pending request.
        /// </summary>
        private bool answersPending(byte address, byte function)
        {
            return pending != null && pending.Address == address && pending.Function == (function & 0x7F);
        }

        /// <summary>
        /// The length of the frame at the start of the buffer whose CRC holds, 0 while it may still
        /// arrive, -1 when none can start there. Where a request is pending, only its reply is
        /// looked for.
        /// </summary>
        private int frameLength()
        {
            byte function = buffer[1];
            bool reply = answersPending(buffer[0], function);
            int length;
            if ((function & 0x80) != 0)
                length = 5;
            else if (function == 3)
                length = reply ? 5 + 2 * pending.Count : 8;
            else if (function == 16 && reply)
                length = 8;
            else if (function == 16 && buffer.Count < 7)
                return 0;
            else if (function == 16 && buffer[6] == 2 * ((buffer[4] << 8) | buffer[5]))
                length = 9 + buffer[6];
            else
                return -1;

            if (buffer.Count < length)
                return 0;
            return ModBus.CrcHolds(buffer, length) ? length : -1;
        }

        private void takeFrame(byte[] frame)
        {
            byte function = frame[1];
            if (!answersPending(frame[0], function) && (function & 0x80) == 0)
            {
                pending = new Request
                {
                    Address = frame[0],
                    Function = function,
                    Start = (frame[2] << 8) | frame[3],
                    Count = (frame[4] << 8) | frame[5]
                };
                if (function == 16)
                    pending.Values = ModBus.RegisterValues(frame, 7, pending.Count);
                return;
            }

            Request answered = pending;
            pending = null;
            if (answered == null || (function & 0x80) != 0)
                return;
            if (function == 16 && ((frame[2] << 8) | frame[3]) != answered.Start)
                return;

            short[] values = function == 3 ? ModBus.RegisterValues(frame, 3, answered.Count) : answered.Values;
            var registers = new Dictionary<short, double>();
            for (int i = 0; i < answered.Count; i++)
                registers[(short)(answered.Start + i)] = values[i];

            ModbusTransactionCompleted?.Invoke(this, new ModbusTransactionEventArgs
            {
                ModbusAddress = answered.Address,
                Values = registers,
                DateTime = DateTime.Now
            });
        }

        private void setLock(bool isLocked)
        {
            if (locked == isLocked)
                return;

            locked = isLocked;
            SnifferLockChanged?.Invoke(this, new SnifferLockEventArgs { IsLocked = isLocked });
        }
    }
}
