// Part of the PCAN-Basic stand-in: the one simulated BAC node on the adapter's bus (a device).
// It answers CANopen SDO requests (0x600 + node id, replies on 0x580 + node id) the way CANLib's
// bootloader and parameter link drive a real controller. Tests may only place it and read the
// hex lines it kept.
using System;
using System.Collections.Generic;
using System.Text;

namespace Peak.Can.Basic
{
    public static class SimulatedBus
    {
        static SimulatedBacNode node;

        /// <summary>Puts a node on the bus at its application node id, in application or bootloader mode.</summary>
        public static void PlaceNode(uint nodeId, bool inBootloader)
        {
            node = new SimulatedBacNode(nodeId, inBootloader);
        }

        /// <summary>Leaves the bus without a node.</summary>
        public static void RemoveNode()
        {
            node = null;
        }

        /// <summary>The hex lines the node received through segmented downloads, in order.</summary>
        public static IList<string> KeptLines
        {
            get { return node == null ? new List<string>() : node.Lines; }
        }

        internal static byte[] Deliver(uint id, byte[] data, out uint replyId)
        {
            replyId = 0;
            return node == null ? null : node.Take(id, data, out replyId);
        }
    }

    sealed class SimulatedBacNode
    {
        const uint BootloaderId = 126;
        const string LastLine = ":00000001FF";

        readonly uint applicationId;
        readonly Dictionary<int, int> registers = new Dictionary<int, int>();
        readonly Random random = new Random();
        bool inBootloader, passwordWritten, parameterFlash;
        int status, seedWords;
        int[] seed;
        StringBuilder segmentedLine;

        public readonly List<string> Lines = new List<string>();

        public SimulatedBacNode(uint applicationId, bool inBootloader)
        {
            this.applicationId = applicationId;
            this.inBootloader = inBootloader;
        }

        uint Id
        {
            get { return inBootloader ? BootloaderId : applicationId; }
        }

        public byte[] Take(uint canId, byte[] data, out uint replyId)
        {
            replyId = 0x580 + Id;
            // NMT (0) and SYNC (0x80) are taken silently, like frames for other nodes.
            if (canId != 0x600 + Id)
                return null;

            int index = data[1] | (data[2] << 8);
            int subindex = data[3];
            byte command = data[0];

            // Segment toggle bits are echoed back but never checked. A CiA 301 SDO server aborts a
            // segment whose toggle bit does not alternate.
            if ((command & 0xE0) == 0x00 && segmentedLine != null)
                return Segment(command, data);

            switch (command)
            {
                case 0x40:
                    return Upload(index, subindex);
                case 0x2F:
                    return Download(index, subindex, data[4]);
                case 0x2B:
                    return Download(index, subindex, BitConverter.ToInt16(data, 4));
                case 0x23:
                    return Download(index, subindex, BitConverter.ToInt32(data, 4));
                case 0x21:
                    return InitiateSegmented(index, subindex);
                case 0x80:
                    segmentedLine = null;
                    return null;
                default:
                    // Every other command, including a 3-byte expedited download (0x27) that CiA
                    // 301 allows, gets the object-does-not-exist abort rather than a
                    // command-specifier abort.
                    return Abort(index, subindex);
            }
        }

        byte[] Reply(byte command, int index, int subindex, int value)
        {
            var reply = new byte[8];
            reply[0] = command;
            reply[1] = (byte)index;
            reply[2] = (byte)(index >> 8);
            reply[3] = (byte)subindex;
            BitConverter.GetBytes(value).CopyTo(reply, 4);
            return reply;
        }

        byte[] Abort(int index, int subindex)
        {
            // Abort code 0x06020000: the object does not exist.
            return Reply(0x80, index, subindex, 0x06020000);
        }

        static int Register(int index, int subindex)
        {
            return (index - 0x2000) * 64 + subindex - 1;
        }

        byte[] Upload(int index, int subindex)
        {
            if (index == 0x1000)
                return Reply(0x43, index, subindex, 0x00020191);
            if (!inBootloader && index == 0x100A)
                return Reply(0x43, index, subindex, 0x00010203);
            if (!inBootloader && index >= 0x2000 && subindex >= 1 && subindex <= 64)
            {
                int value;
                registers.TryGetValue(Register(index, subindex), out value);
                return Reply(0x4B, index, subindex, value & 0xFFFF);
            }
            if (inBootloader && index == 0x1F57 && subindex == 1)
                return Reply(0x43, index, subindex, status << 16);
            if (inBootloader && index == 0x2010 && seed != null && subindex >= 1 && subindex <= 4)
                return Reply(0x4B, index, subindex, seed[subindex - 1]);
            return Abort(index, subindex);
        }

        byte[] Download(int index, int subindex, int value)
        {
            var reply = Reply(0x60, index, subindex, 0);
            if (!inBootloader)
            {
                if (index == 0x605A && subindex == 2)
                    passwordWritten = true;
                else if (index == 0x1F51 && subindex == 1 && value == 0 && passwordWritten)
                    inBootloader = true;
                else if (index >= 0x2000 && subindex >= 1 && subindex <= 64)
                    registers[Register(index, subindex)] = value;
                else
                    return Abort(index, subindex);
                return reply;
            }

            if (index == 0x2010 && subindex >= 1 && subindex <= 4 && seed != null)
            {
                seedWords |= 1 << (subindex - 1);
                return reply;
            }
            if (index != 0x1F51 || subindex != 1)
                return Abort(index, subindex);

            bool unlocked = (status & 0x02) != 0;
            switch (value)
            {
                case 130:
                    seed = new int[4];
                    for (int i = 0; i < 4; i++)
                        seed[i] = random.Next(0x10000);
                    seedWords = 0;
                    status |= 0x01;
                    break;
                case 0x81:
                    if (seedWords == 0x0F)
                        status |= 0x02;
                    break;
                case 3:
                case 128:
                    if (unlocked)
                    {
                        parameterFlash = value == 128;
                        status |= parameterFlash ? 0x20 : 0x08;
                        Lines.Clear();
                    }
                    break;
                case 1:
                    inBootloader = false;
                    passwordWritten = false;
                    status = 0;
                    seed = null;
                    break;
            }
            return reply;
        }

        byte[] InitiateSegmented(int index, int subindex)
        {
            if (!inBootloader || index != 0x1F50 || (subindex != 1 && subindex != 2) || (status & 0x02) == 0)
                return Abort(index, subindex);
            segmentedLine = new StringBuilder();
            return Reply(0x60, index, subindex, 0);
        }

        byte[] Segment(byte command, byte[] data)
        {
            int toggle = command & 0x10;
            int unused = (command >> 1) & 0x07;
            for (int i = 1; i <= 7 - unused; i++)
                segmentedLine.Append((char)data[i]);

            if ((command & 0x01) != 0)
            {
                string line = segmentedLine.ToString();
                segmentedLine = null;
                Lines.Add(line);
                if (line == LastLine)
                    status = (status & ~(0x10 | 0x40)) | (parameterFlash ? 0x80 : 0x04);
                else
                    status = (status & ~(parameterFlash ? 0x20 : 0x08)) | (parameterFlash ? 0x40 : 0x10);
            }

            var reply = new byte[8];
            reply[0] = (byte)(0x20 | toggle);
            return reply;
        }
    }
}
