using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using ModBusLib;
using Xunit;

namespace LibraryTests
{
    public class ModBusTests : IDisposable
    {
        readonly ModbusLine line = new ModbusLine();
        readonly ModBus modbus = new ModBus();
        readonly List<ModBusCommEventArgs> bytes = new List<ModBusCommEventArgs>();
        readonly List<ModBusCommErrorArgs> errors = new List<ModBusCommErrorArgs>();
        readonly List<bool> openStates = new List<bool>();

        public ModBusTests()
        {
            modbus.ModbusCommEvent += (s, e) => bytes.Add((ModBusCommEventArgs)e);
            modbus.ModbusErrorEvent += (s, e) => errors.Add((ModBusCommErrorArgs)e);
            modbus.OpenStatusChanged += (s, e) => openStates.Add(((ModBusStatusEventArgs)e).IsOpen);
            // Opening here records the first true in openStates, which the sniff test expects
            // before its Close.
            modbus.Open(line.MasterPort, 9600, 8, Parity.None, StopBits.One);
        }

        public void Dispose()
        {
            modbus.Close();
            line.Dispose();
        }

        [Fact]
        public void ReadsAndWritesRegistersTheControllerHolds()
        {
            // The negative value checks that registers carry signed 16-bit values in both
            // directions.
            line.Registers[100] = 1234;
            line.Registers[101] = -2;
            var values = new short[2];

            Assert.True(modbus.SendFc3(1, 100, 2, ref values));
            Assert.Equal(new short[] { 1234, -2 }, values);
            // An FC3 request is 8 bytes (address, function, start, count, CRC). The reply for two
            // registers is 9: address, function, byte count, 4 data bytes and CRC.
            Assert.Equal(8, bytes.Count(b => b.txByte));
            Assert.Equal(9, bytes.Count(b => !b.txByte));

            Assert.True(modbus.SendFc16(1, 200, 2, new short[] { 7, -300 }));
            Assert.Equal(7, line.Registers[200]);
            Assert.Equal(-300, line.Registers[201]);
            Assert.Empty(errors);
        }

        [Fact]
        public void BadCrcAndNoReplyFailWithTheirErrors()
        {
            var values = new short[1];
            line.CorruptCrc = true;
            Assert.False(modbus.SendFc3(1, 5, 1, ref values));
            // Exactly one error so far, and it carries the CRC flag.
            Assert.True(errors.Single().CRCFail);

            line.CorruptCrc = false;
            line.Silent = true;
            Assert.False(modbus.SendFc16(1, 5, 1, values));
            // Last, because the CRC error from above is still in the list.
            Assert.True(errors.Last().Timeout);
        }

        [Fact]
        public void SniffRaisesReceivedBytesAndCloseReportsTheStatus()
        {
            line.Silent = true;
            // A request frame (slave 1, function 3, start 10, count 1) with its CRC appended: 8
            // bytes.
            byte[] frame = ModbusLine.WithCrc(1, 3, 0, 10, 0, 1);
            line.FarEnd.Write(frame, 0, frame.Length);
            // The bytes may take several calls to be raised, so DataSniff is polled up to 100
            // times until all 8 are seen.
            for (int i = 0; i < 100 && bytes.Count < frame.Length; i++)
                modbus.DataSniff();

            Assert.Equal(frame, bytes.Select(b => b.commByte));
            Assert.All(bytes, b => Assert.False(b.txByte));

            modbus.Close();
            Assert.Equal(new[] { true, false }, openStates);
            var values = new short[1];
            // After Close, a request returns false.
            Assert.False(modbus.SendFc3(1, 10, 1, ref values));
        }
    }
}
