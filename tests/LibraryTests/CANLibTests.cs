using System;
using System.Collections.Generic;
using System.Linq;
using CANLib;
using Peak.Can.Basic;
using Xunit;
using Decoder = EHXDecoder.EHXDecoder;

namespace LibraryTests
{
    // One class, so the tests of the one simulated bus never run at the same time.
    public class CANLibTests
    {
        /// <summary>
        /// This is the application node id; in bootloader mode the simulated node answers on 126
        /// instead.
        /// </summary>
        const uint NodeId = 5;

        public CANLibTests()
        {
            // A CANLib left by an earlier test releases the channel from its finalizer.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        static string[] HexLines()
        {
            // For example, i = 3 gives ":10003000" followed by 32 'A' characters and "C3": a
            // 16-byte record at address 0x0030.
            var lines = Enumerable.Range(0, 20).Select(i => ":10" + (i * 16).ToString("X4") + "00" + new string('A', 32) + "C" + i % 10).ToList();
            // This end-of-file record is the line the simulated node treats as the last, marking
            // the flash done.
            lines.Add(":00000001FF");
            return lines.ToArray();
        }

        static List<int> Bootload(string[] lines)
        {
            var percentages = new List<int>();
            var ehx = Decoder.DecodeEHXFile(EhxFiles.Write("BAC", lines));
            // Progress values are added to the list in the order they are reported.
            new CANBootloader(ehx, NodeId, "250", percentages.Add).StartBootloader();
            return percentages;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BootloadsEveryHexLineInOrder(bool nodeStartsInBootloader)
        {
            // Both start modes must end with the same lines kept. So for an application node, the
            // bootloader has to write the password and then the 0x1F51 command to switch it.
            SimulatedBus.PlaceNode(NodeId, nodeStartsInBootloader);
            var lines = HexLines();

            var percentages = Bootload(lines);

            Assert.Equal(lines, SimulatedBus.KeptLines);
            // Progress need not reach exactly 100, but it must reach at least 95 and never fall.
            Assert.True(percentages.Max() >= 95);
            Assert.Equal(percentages.OrderBy(p => p), percentages);
        }

        [Fact]
        public void BootloadWithNoNodeThrows()
        {
            SimulatedBus.RemoveNode();
            var ex = Assert.Throws<CANBootloadException>(() => Bootload(HexLines()));
            Assert.Equal("Error: Unable to connect to device boot loader (2)", ex.Message);
        }

        [Fact]
        public void SdoHelpersWriteAndReadBackAParameterRegister()
        {
            SimulatedBus.PlaceNode(NodeId, false);
            var can = new CANLib.CANLib();
            Assert.True(can.Initialize("250"));
            // The node at id 5 replies on 0x585, so this filter passes its SDO replies.
            can.FilterMessageID(0x580 + NodeId);
            var activity = 0;
            can.CANCommEvent += (s, e) => activity++;

            Assert.True(can.SendDataBySDOExpedited(NodeId, 0x2002, 3, (short)-1234));
            int[] data;
            Assert.True(can.GetDataBySDOExpedited(NodeId, 0x2002, 3, out data));
            // Register uploads carry 16 bits, so -1234 comes back as 64302 (0xFB2E). Casting to
            // short gives -1234 again.
            Assert.Equal(-1234, (short)data[0]);
            Assert.True(activity > 0);

            // The application node answers both with an SDO abort: object 0x1F57 is not its own.
            Assert.False(can.SendDataBySDOExpedited(NodeId, 0x1F57, 1, (byte)1));
            Assert.False(can.GetDataBySDOExpedited(NodeId, 0x1F57, 1, out data));

            SimulatedBus.RemoveNode();
            // With no node on the bus no reply is queued, so the read returns false.
            Assert.False(can.GetDataBySDOExpedited(NodeId, 0x2002, 3, out data));
            can.Dispose();
        }
    }
}
