// Stand-in for PEAK's PCAN-Basic API and its USB-CAN adapter (a device no registry serves).
// Only the members CANLib calls. One channel; frames written go to the simulated BAC node
// (SimulatedBus), whose replies are queued for Read when they pass the filter.
using System.Collections.Generic;

namespace Peak.Can.Basic
{
    public enum TPCANStatus { PCAN_ERROR_OK, PCAN_ERROR_QRCVEMPTY, PCAN_ERROR_INITIALIZE }

    public enum TPCANParameter { PCAN_CHANNEL_CONDITION }

    public enum TPCANType { PCAN_TYPE_ISA }

    public enum TPCANMode { PCAN_MODE_STANDARD }

    public enum TPCANMessageType { PCAN_MESSAGE_STANDARD }

    public enum TPCANBaudrate
    {
        PCAN_BAUD_10K, PCAN_BAUD_20K, PCAN_BAUD_50K, PCAN_BAUD_100K, PCAN_BAUD_125K,
        PCAN_BAUD_250K, PCAN_BAUD_500K, PCAN_BAUD_800K, PCAN_BAUD_1M
    }

    public struct TPCANMsg
    {
        public uint ID;
        public TPCANMessageType MSGTYPE;
        public byte LEN;
        public byte[] DATA;
    }

    public struct TPCANTimestamp
    {
    }

    public static class PCANBasic
    {
        public const byte PCAN_USBBUS1 = 1;
        public const uint PCAN_CHANNEL_AVAILABLE = 1;

        static readonly object channelLock = new object();
        static readonly Queue<TPCANMsg> received = new Queue<TPCANMsg>();
        static bool initialized;
        static uint filterFrom, filterTo;

        /// <summary>
        /// Always reports the channel available, whatever the channel number. The real PCAN-Basic
        /// reports the adapter's actual condition.
        /// </summary>
        public static TPCANStatus GetValue(byte channel, TPCANParameter parameter, out uint buffer, uint bufferLength)
        {
            buffer = PCAN_CHANNEL_AVAILABLE;
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// The channel and baud rate are ignored here, while the real PCAN-Basic opens the named
        /// channel at that rate.
        /// </summary>
        public static TPCANStatus Initialize(byte channel, TPCANBaudrate baudrate, TPCANType hardwareType, uint ioPort, ushort interrupt)
        {
            lock (channelLock)
            {
                initialized = true;
                filterFrom = 0;
                filterTo = 0x7FF;
                received.Clear();
            }
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus Uninitialize(byte channel)
        {
            lock (channelLock)
            {
                initialized = false;
                received.Clear();
            }
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus FilterMessages(byte channel, uint fromId, uint toId, TPCANMode mode)
        {
            lock (channelLock)
            {
                filterFrom = fromId;
                filterTo = toId;
            }
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus Read(byte channel, out TPCANMsg message, out TPCANTimestamp timestamp)
        {
            timestamp = new TPCANTimestamp();
            lock (channelLock)
            {
                message = new TPCANMsg();
                if (!initialized)
                    return TPCANStatus.PCAN_ERROR_INITIALIZE;
                if (received.Count == 0)
                    return TPCANStatus.PCAN_ERROR_QRCVEMPTY;
                message = received.Dequeue();
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus Write(byte channel, ref TPCANMsg message)
        {
            lock (channelLock)
            {
                if (!initialized)
                    return TPCANStatus.PCAN_ERROR_INITIALIZE;

                var data = new byte[8];
                System.Array.Copy(message.DATA, data, message.LEN);
                uint replyId;
                byte[] reply = SimulatedBus.Deliver(message.ID, data, out replyId);
                if (reply != null && replyId >= filterFrom && replyId <= filterTo)
                {
                    received.Enqueue(new TPCANMsg { ID = replyId, LEN = 8, DATA = reply, MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD });
                }
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }
    }
}
