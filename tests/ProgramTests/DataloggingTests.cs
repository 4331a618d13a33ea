using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BACDoor.Datalogging;
using Datalogging;
using ModBusLib;
using Xunit;

namespace ProgramTests
{
    public class DataloggingTests
    {
        static byte[] Frame(params byte[] body)
        {
            // The CRC is appended low byte first.
            ushort crc = ModBus.Crc(body, body.Length);
            return body.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
        }

        static byte[] ReadRequest(byte node, short start, short count)
        {
            // Node, function 3, then start and count, each big-endian.
            return Frame(node, 3, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count);
        }

        static byte[] ReadReply(byte node, params short[] values)
        {
            // The reply is node, function 3, the byte count, then each value high byte first.
            return Frame(new byte[] { node, 3, (byte)(2 * values.Length) }.Concat(values.SelectMany(v => new[] { (byte)(v >> 8), (byte)v })).ToArray());
        }

        // Feeds the bytes as the link raises them: the request sent, the reply received.
        static void Feed(ModbusTransactionTracker tracker, byte[] request, byte[] reply)
        {
            foreach (byte b in request)
                tracker.HandleModbusCommEvent(null, new CommunicationActivityEventArgs { commByte = b, txByte = true });
            foreach (byte b in reply)
                tracker.HandleModbusCommEvent(null, new CommunicationActivityEventArgs { commByte = b, txByte = false });
        }

        class RecordingOutput : IModbusTransactionDataLogOutput
        {
            public readonly List<Tuple<int, Dictionary<short, double>>> Logged = new List<Tuple<int, Dictionary<short, double>>>();
            public void Close() { }
            public void OutputLogValues(int modBusAddress, Dictionary<short, double> addressValueDict, DateTime dateTime)
            {
                Logged.Add(Tuple.Create(modBusAddress, addressValueDict));
            }
        }

        static ModbusTransactionTracker Chain(IModbusTransactionDataLogOutput output, out ModbusCompletedTransactionLogger logger)
        {
            var tracker = new ModbusTransactionTracker();
            logger = new ModbusCompletedTransactionLogger();
            // Completed transactions go from the tracker to the logger, and on to each output
            // added to it.
            tracker.ModbusTransactionCompleted += logger.HandleModbusTransactionEvent;
            logger.AddDataLogger(output);
            return tracker;
        }

        [Fact]
        public void ReadTransactionsAreLoggedToCsvAfterTheWarmUp()
        {
            var lookup = new List<ParameterDescriptionLookup>
            {
                new ParameterDescriptionLookup { Address = 100, Name = "Speed", Scale = 10, Units = "rpm" }
            };
            var output = new ModbusTransactionToFileDataLogOutput(lookup);
            var mailbox = new List<ModbusLogTriplet>();
            output.MailboxDelegate += mailbox.Add;
            var tracker = Chain(output, out var logger);
            string folder = Path.GetDirectoryName(Application.ExecutablePath);
            var before = Directory.GetFiles(folder, "*_Datalog_*.csv");

            // 155 reads of registers 100 and 101. Register 101 takes the loop count.
            for (short i = 0; i < 155; i++)
                Feed(tracker, ReadRequest(1, 100, 2), ReadReply(1, 1234, i));
            logger.CloseChannels();
            string csv = Directory.GetFiles(folder, "*_Datalog_*.csv").Except(before).Single();
            var lines = File.ReadAllLines(csv);
            File.Delete(csv);
            Assert.Equal("sep=;", lines[0]);
            Assert.StartsWith("Time (s);C=>1 R=>Speed/rpm;C=>1 R=>", lines[1]);
            // 155 transactions give only four data rows, after the "sep=;" line and the header.
            Assert.Equal(4, lines.Length - 2);
            // Scale 10 turns the raw 1234 into 123.4.
            Assert.All(lines.Skip(2), line => Assert.Equal("123.4", line.Split(';')[1]));
            // The last row holds 153, so the final transaction, 154, is not written.
            Assert.Equal("153", lines.Last().Split(';')[2]);
            // A register with no lookup entry is named by its address, "101".
            Assert.Equal(new[] { "Speed", "101" }, mailbox.Take(2).Select(t => t.Name));
            // 8 entries are four rows of two registers each.
            Assert.Equal(8, mailbox.Count);
        }

        [Fact]
        public void WriteTransactionIsLoggedWithTheWrittenValues()
        {
            var output = new RecordingOutput();
            var tracker = Chain(output, out _);
            // Node 7, function 16, start 20, two registers, 4 bytes of data. 0x0102 is 258 and
            // 0xFFFE is -2.
            var request = Frame(7, 16, 0, 20, 0, 2, 4, 0x01, 0x02, 0xFF, 0xFE);

            Feed(tracker, request, Frame(7, 16, 0, 20, 0, 2));

            var logged = output.Logged.Single();
            Assert.Equal(7, logged.Item1);
            Assert.Equal(new Dictionary<short, double> { { 20, 258 }, { 21, -2 } }, logged.Item2);
        }

        [Fact]
        public void BadCrcIsNotLoggedAndLockReportsLossAndReturnOfStep()
        {
            var output = new RecordingOutput();
            var tracker = Chain(output, out _);
            var locks = new List<bool>();
            tracker.SnifferLockChanged += (s, e) => locks.Add(((SnifferLockEventArgs)e).IsLocked);
            var badReply = ReadReply(1, 55);
            // Flips the high CRC byte of the reply.
            badReply[badReply.Length - 1] ^= 0xFF;

            Feed(tracker, ReadRequest(1, 5, 1), ReadReply(1, 11));
            Feed(tracker, ReadRequest(1, 5, 1), badReply);
            Feed(tracker, ReadRequest(1, 5, 1), ReadReply(1, 33));

            Assert.Equal(new[] { 11.0, 33.0 }, output.Logged.Select(l => l.Item2[5]));
            // The lock turns true on the first good transaction, false on the bad CRC, and true
            // again after that.
            Assert.Equal(new[] { true, false, true }, locks);
        }

        class CountingSniffable : ISniffable
        {
            public int Count;
            public void Sniff()
            {
                Interlocked.Increment(ref Count);
                // The pause keeps the sniffer loop from spinning.
                Thread.Sleep(1);
            }
        }

        [Fact]
        public void SnifferThreadSniffsUntilStopped()
        {
            var sniffable = new CountingSniffable();
            var thread = new DatalogSnifferThread(sniffable);
            thread.Start();
            // Waits up to 200 × 10 ms = 2 s for three sniffs.
            for (int i = 0; i < 200 && sniffable.Count < 3; i++)
                Thread.Sleep(10);
            thread.Stop();
            int stoppedAt = sniffable.Count;
            // The count is still the same 50 ms after Stop, so no Sniff runs once Stop returns.
            Thread.Sleep(50);

            Assert.True(stoppedAt >= 3);
            Assert.Equal(stoppedAt, sniffable.Count);
        }
    }
}
