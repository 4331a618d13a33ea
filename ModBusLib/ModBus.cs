using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace ModBusLib
{
    /// <summary>
    /// Modbus RTU master on one serial port: reads holding registers (function 3), writes multiple
    /// registers (function 16) and listens to the line for the datalog sniffer. Every byte sent or
    /// received is raised as ModbusCommEvent.
    /// </summary>
    public class ModBus
    {
        private const int ReplyTimeoutMilliseconds = 500;
        private const int SniffWaitMilliseconds = 10;

        private readonly object _lineLock = new object();
        private readonly SerialPort _port = new SerialPort();

        public event EventHandler OpenStatusChanged;
        public event EventHandler ModbusCommEvent;
        public event EventHandler ModbusErrorEvent;

        public void Open(string port, int baud, int dataBits, Parity parity, StopBits stopBits)
        {
            lock (_lineLock)
            {
                if (_port.IsOpen)
                    _port.Close();

                _port.PortName = port;
                _port.BaudRate = baud;
                _port.DataBits = dataBits;
                _port.Parity = parity;
                _port.StopBits = stopBits;
                _port.Open();
            }
            OpenStatusChanged?.Invoke(this, new ModBusStatusEventArgs { IsOpen = true });
        }

        public void Close()
        {
            lock (_lineLock)
            {
                if (_port.IsOpen)
                    _port.Close();
            }
            OpenStatusChanged?.Invoke(this, new ModBusStatusEventArgs { IsOpen = false });
        }

        /// <summary>
        /// Reads holding registers into values. False on a closed port, a timeout, a bad CRC or a
        /// reply that does not answer the request.
        /// </summary>
        public bool SendFc3(byte address, ushort start, ushort registers, ref short[] values)
        {
            var request = new List<byte> { address, 3, (byte)(start >> 8), (byte)start, (byte)(registers >> 8), (byte)registers };
            byte[] reply = transact(request, 5 + 2 * registers);
            if (reply == null)
                return false;

            if (reply[2] != 2 * registers)
                return fail(new ModBusCommErrorArgs());

            Array.Copy(RegisterValues(reply, 3, registers), values, registers);
            return true;
        }

        /// <summary>
        /// Writes registers from values. False on a closed port, a timeout, a bad CRC or a reply
        /// that does not echo the written range.
        /// </summary>
        public bool SendFc16(byte address, ushort start, ushort registers, short[] values)
        {
            var request = new List<byte> { address, 16, (byte)(start >> 8), (byte)start, (byte)(registers >> 8), (byte)registers, (byte)(2 * registers) };
            for (int i = 0; i < registers; i++)
            {
                request.Add((byte)(values[i] >> 8));
                request.Add((byte)values[i]);
            }

            byte[] reply = transact(request, 8);
            if (reply == null)
                return false;

            for (int i = 2; i < 6; i++)
            {
                if (reply[i] != request[i])
                    return fail(new ModBusCommErrorArgs());
            }
            return true;
        }

        /// <summary>
        /// Listens only: raises a received ModbusCommEvent for each byte waiting on the line, or
        /// waits a short while when there is none.
        /// </summary>
        public void DataSniff()
        {
            byte[] waiting = new byte[0];
            lock (_lineLock)
            {
                if (_port.IsOpen && _port.BytesToRead > 0)
                {
                    waiting = new byte[_port.BytesToRead];
                    Array.Resize(ref waiting, _port.Read(waiting, 0, waiting.Length));
                }
            }

            if (waiting.Length == 0)
                Thread.Sleep(SniffWaitMilliseconds);

            foreach (byte b in waiting)
                onCommByte(b, false);
        }

        /// <summary>
        /// Modbus CRC-16 (polynomial 0xA001, start 0xFFFF) of the first count bytes.
        /// </summary>
        public static ushort Crc(IList<byte> frame, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// Whether the first length bytes end in the CRC of the bytes before it, low byte first.
        /// </summary>
        public static bool CrcHolds(IList<byte> frame, int length)
        {
            return Crc(frame, length - 2) == (ushort)(frame[length - 2] | (frame[length - 1] << 8));
        }

        /// <summary>
        /// The count register values that stand in the frame from offset, high byte first.
        /// </summary>
        public static short[] RegisterValues(IList<byte> frame, int offset, int count)
        {
            var values = new short[count];
            for (int i = 0; i < count; i++)
                values[i] = (short)((frame[offset + 2 * i] << 8) | frame[offset + 2 * i + 1]);
            return values;
        }

        /// <summary>
        /// Sends the request with its CRC and reads the reply: replyLength bytes, or 5 for an
        /// exception reply. Returns null, after raising ModbusErrorEvent, when it fails.
        /// </summary>
        private byte[] transact(List<byte> request, int replyLength)
        {
            ushort crc = Crc(request, request.Count);
            request.Add((byte)crc);
            request.Add((byte)(crc >> 8));

            var reply = new List<byte>();
            lock (_lineLock)
            {
                if (!_port.IsOpen)
                    return null;

                try
                {
                    _port.DiscardInBuffer();
                    _port.Write(request.ToArray(), 0, request.Count);
                    request.ForEach(b => onCommByte(b, true));

                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(ReplyTimeoutMilliseconds);
                    while (reply.Count < replyLength)
                    {
                        int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        if (remaining <= 0)
                            throw new TimeoutException();
                        _port.ReadTimeout = remaining;
                        byte b = (byte)_port.ReadByte();
                        reply.Add(b);
                        onCommByte(b, false);
                        if (reply.Count == 2 && (b & 0x80) != 0)
                            replyLength = 5;
                    }
                }
                catch (TimeoutException)
                {
                    fail(new ModBusCommErrorArgs { Timeout = true });
                    return null;
                }
            }

            if (!CrcHolds(reply, replyLength))
            {
                fail(new ModBusCommErrorArgs { CRCFail = true });
                return null;
            }

            if (reply[0] != request[0] || reply[1] != request[1])
            {
                fail(new ModBusCommErrorArgs());
                return null;
            }

            return reply.ToArray();
        }

        private bool fail(ModBusCommErrorArgs error)
        {
            ModbusErrorEvent?.Invoke(this, error);
            return false;
        }

        private void onCommByte(byte b, bool tx)
        {
            ModbusCommEvent?.Invoke(this, new ModBusCommEventArgs { commByte = b, txByte = tx });
        }
    }
}
