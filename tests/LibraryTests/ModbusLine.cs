using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using ModBusLib;

namespace LibraryTests
{
    // A pseudo-terminal pair made with socat stands in for the serial line. The far end answers
    // function 3 and 16 requests from a small register table, as the controller does.
    sealed class ModbusLine : IDisposable
    {
        readonly Process socat;
        readonly Thread responder;
        volatile bool running = true;

        public readonly string MasterPort;
        public readonly SerialPort FarEnd;
        public readonly Dictionary<int, short> Registers = new Dictionary<int, short>();
        public bool Silent;
        public bool CorruptCrc;

        public ModbusLine()
        {
            string dir = Path.Combine(Path.GetTempPath(), "modbus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={dir}/master pty,raw,echo=0,link={dir}/far") { RedirectStandardError = true });
            // Waits up to 100 × 50 ms = 5 s for socat to create both links, because resolving them
            // below fails if either is still missing.
            for (int i = 0; i < 100 && !(File.Exists(dir + "/master") && File.Exists(dir + "/far")); i++)
                Thread.Sleep(50);
            // Resolves the link to the pseudo-terminal device that socat created, so the port name
            // is the device path.
            MasterPort = new FileInfo(dir + "/master").ResolveLinkTarget(true).FullName;
            FarEnd = new SerialPort(new FileInfo(dir + "/far").ResolveLinkTarget(true).FullName, 9600) { ReadTimeout = 100 };
            FarEnd.Open();
            responder = new Thread(Respond) { IsBackground = true };
            responder.Start();
        }

        public static byte[] WithCrc(params byte[] frame)
        {
            ushort crc = ModBus.Crc(frame, frame.Length);
            // The CRC is appended low byte first.
            var full = new List<byte>(frame) { (byte)crc, (byte)(crc >> 8) };
            return full.ToArray();
        }

        void Respond()
        {
            var request = new List<byte>();
            while (running)
            {
                // A 100 ms gap raises the read timeout and drops a partial request, so a pause
                // ends a frame.
                try { request.Add((byte)FarEnd.ReadByte()); }
                catch (TimeoutException) { request.Clear(); continue; }
                catch (Exception) { return; }

                // Function 16 is 7 header bytes, request[6] data bytes and 2 CRC bytes; two
                // registers give 9 + 4 = 13. Every other request is taken as 8 bytes.
                int length = request.Count >= 7 && request[1] == 16 ? 9 + request[6] : 8;
                if (request.Count < length)
                    continue;

                byte[] reply = Answer(request.ToArray());
                request.Clear();
                // Silent still consumes the request, so the next one starts on a clean buffer.
                if (Silent)
                    continue;
                if (CorruptCrc)
                    reply[reply.Length - 1] ^= 0xFF;
                FarEnd.Write(reply, 0, reply.Length);
            }
        }

        byte[] Answer(byte[] request)
        {
            // Start and count are big-endian.
            int start = (request[2] << 8) | request[3];
            int count = (request[4] << 8) | request[5];
            if (request[1] == 16)
            {
                for (int i = 0; i < count; i++)
                    Registers[start + i] = (short)((request[7 + 2 * i] << 8) | request[8 + 2 * i]);
                // The reply to function 16 echoes the node, function, start and count.
                return WithCrc(request[0], 16, request[2], request[3], request[4], request[5]);
            }

            var reply = new List<byte> { request[0], 3, (byte)(2 * count) };
            for (int i = 0; i < count; i++)
            {
                // A register that was never written reads as 0.
                Registers.TryGetValue(start + i, out short value);
                reply.Add((byte)(value >> 8));
                reply.Add((byte)value);
            }
            return WithCrc(reply.ToArray());
        }

        public void Dispose()
        {
            running = false;
            // The responder sees running as false within one read timeout. The join is bounded so
            // Dispose cannot hang.
            responder.Join(1000);
            FarEnd.Close();
            socat.Kill();
            socat.WaitForExit();
        }
    }
}
