/*
 * Drives one PCAN-Basic channel, by default the first USB bus, for CANopen-style traffic.
 * Initialize opens it at a baud rate, WriteMessage and ReadMessage move single standard frames,
 * and the SDO helpers send a request to 0x600 plus the node id, wait 50 ms, then drain the receive
 * queue for the reply whose index and subindex match. StartSync runs a background thread that
 * sends a SYNC frame about every 100 ms until StopSync or Dispose. Bytes written, and bytes of
 * frames handed back to callers, are reported through CANCommEvent. Initialize must succeed before
 * frames move, and it releases any earlier channel and sync thread first.
 */
using System;
using System.Threading;
using Peak.Can.Basic;

namespace CANLib
{
    public class CANLib : IDisposable
    {
        /// <summary>
        /// Describes one data byte for CANCommEvent: txByte is true for a byte being sent and false
        /// for one received.
        /// </summary>
        public class CANCommEventArgs : EventArgs
        {
            public byte commByte { get; set; }
            public Boolean txByte { get; set; }
        }

        /// <summary>
        /// The sync thread polls this flag while the caller's thread sets it, so it is volatile and
        /// the loop sees the change.
        /// </summary>
        volatile Boolean syncRunning;

        /// <summary>
        /// Channel handle used by every PCAN call; the constructor sets the first USB channel and
        /// Initialize(byte) can replace it.
        /// </summary>
        byte Handle { get; set; }
        Thread syncthread;

        public CANLib()
        {
            Handle = (byte)PCANBasic.PCAN_USBBUS1;
        }

        public Boolean Initialize(string baud)
        {
            // Takes the rate in kbit/s as text, e.g. "250" selects PCAN_BAUD_250K and "1000"
            // selects 1 Mbit/s; any other string, null included, throws ArgumentException.
            switch (baud)
            {
                case "10":
                    return Initialize(TPCANBaudrate.PCAN_BAUD_10K);
                case "20":
                    return Initialize(TPCANBaudrate.PCAN_BAUD_20K);
                case "50":
                    return Initialize(TPCANBaudrate.PCAN_BAUD_50K);
                case "100":
                    return Initialize(TPCANBaudrate.PCAN_BAUD_100K);
                case "125":
                    return Initialize(TPCANBaudrate.PCAN_BAUD_125K);
                case "250":
                    return Initialize(TPCANBaudrate.PCAN_BAUD_250K);
                case "500":
                    return Initialize(TPCANBaudrate.PCAN_BAUD_500K);
                case "800":
                    return Initialize(TPCANBaudrate.PCAN_BAUD_800K);
                case "1000":
                    return Initialize(TPCANBaudrate.PCAN_BAUD_1M);
                default:
                    throw new ArgumentException("Not a valid baud rate");
            }
        }

        public Boolean Initialize()
        {
            // Defaults to 250 kbit/s, which Initialize(byte) also uses.
            return Initialize(TPCANBaudrate.PCAN_BAUD_250K);
        }

        public Boolean Initialize(TPCANBaudrate baudrate)
        {
            // Releases any channel and sync thread left by an earlier call, so re-initializing
            // stops SYNC until StartSync is called again.
            Dispose();
            uint condition;

            // Opens the channel only when it reports itself available. The hardware type, port and
            // interrupt arguments are fixed. A failed check or open returns false instead of
            // throwing.
            if (PCANBasic.GetValue(Handle, TPCANParameter.PCAN_CHANNEL_CONDITION, out condition, 4) == TPCANStatus.PCAN_ERROR_OK && condition == PCANBasic.PCAN_CHANNEL_AVAILABLE
                && PCANBasic.Initialize(Handle, baudrate, TPCANType.PCAN_TYPE_ISA, 0x100, 3) == TPCANStatus.PCAN_ERROR_OK)
            {
                return true;
            }

            return false;
        }

        public Boolean Initialize(byte handle)
        {
            // The new handle stays set even if opening it fails.
            Handle = handle;
            return Initialize();
        }

        /// <summary>
        /// Raised with a CANCommEventArgs for each data byte, but declared as a plain EventHandler,
        /// so handlers must cast the argument.
        /// </summary>
        public event EventHandler CANCommEvent;

        protected void OnCANCommActivity(EventArgs e)
        {
            CANCommEvent?.Invoke(this, e);
        }

        public bool ReadMessage(out byte[] data)
        {
            // data stays null whenever no frame comes back, e.g. when the receive queue is empty,
            // so callers must check the result first.
            data = null;
            TPCANMsg CANMsg;
            TPCANTimestamp CANTimeStamp;
            TPCANStatus stsResult = PCANBasic.Read(this.Handle, out CANMsg, out CANTimeStamp);

            if (stsResult == TPCANStatus.PCAN_ERROR_OK)
            {
                // The array length follows the frame's length field, so it can be shorter than 8.
                data = new byte[CANMsg.LEN];
                for (int i = 0; i < CANMsg.LEN; ++i)
                {
                    OnCANCommActivity(new CANCommEventArgs() { commByte = CANMsg.DATA[i], txByte = false });
                    data[i] = CANMsg.DATA[i];
                }
            }

            return (stsResult == TPCANStatus.PCAN_ERROR_OK);
        }

        bool ReadMessageQueue(out TPCANMsg message, int index, int subindex)
        {

            TPCANMsg CANMsg;
            TPCANMsg? returnMessage = null;
            TPCANTimestamp CANTimeStamp;

            TPCANStatus stsResult;

            // Reads until the queue yields no frame, keeping the last frame whose bytes 1-2
            // (index, low byte first) and byte 3 (subindex) match; e.g. index 0x1F57 needs
            // DATA[1]=0x57 and DATA[2]=0x1F. Every other queued frame, and any earlier match, is
            // discarded.
            do
            {
                stsResult = PCANBasic.Read(this.Handle, out CANMsg, out CANTimeStamp);

                if (stsResult == TPCANStatus.PCAN_ERROR_OK)
                {

                    int index_msg = ((CANMsg.DATA[2] & 0xFF) << 8) | ((CANMsg.DATA[1] & 0xFF));
                    byte subindex_msg = (byte)(CANMsg.DATA[3] & 0xFF);

                    if ((index_msg == index) && (subindex_msg == subindex))
                    {
                        returnMessage = CANMsg;
                    }
                }

            }
            while (stsResult == TPCANStatus.PCAN_ERROR_OK);


            if (returnMessage == null)
            {
                message = new TPCANMsg();
                return (false);
            }
            else
            {
                CANMsg = (TPCANMsg)returnMessage;

                // Only the kept frame is reported, with all eight DATA bytes whatever its length.
                foreach (byte b in CANMsg.DATA)
                {
                    OnCANCommActivity(new CANCommEventArgs() { commByte = b, txByte = false });
                }

                message = CANMsg;
                return (true);
            }


        }

        public bool SendNetworkCommand(uint id, int command)
        {
            // Sends a two-byte frame on id 0, command then node id, and reports only whether the
            // write was accepted; no reply is awaited.
            return WriteMessage(0, new byte[] { (byte)command, (byte)id });
        }

        /// <summary>
        /// Command bytes 0x2F, 0x2B and 0x23 are CANopen expedited downloads of 1, 2 and 4 bytes
        /// and tell the node how many data bytes count.
        /// </summary>
        public bool SendDataBySDOExpedited(uint id, int index, int subIndex, byte data)
        {
            return sendDataBySDOExpedited(id, index, subIndex, data, 0x2F);
        }

        public bool SendDataBySDOExpedited(uint id, int index, int subIndex, Int16 data)
        {
            return sendDataBySDOExpedited(id, index, subIndex, data, 0x2B);
        }

        public bool SendDataBySDOExpedited(uint id, int index, int subIndex, int data)
        {
            return sendDataBySDOExpedited(id, index, subIndex, data, 0x23);
        }

        bool sendDataBySDOExpedited(uint id, int index, int subIndex, int data, System.Byte command)
        {
            System.Byte[] message = new System.Byte[8];

            message[0] = command;
            System.Byte index_low = ((System.Byte)(index & 0xFF));
            System.Byte index_high = ((System.Byte)((index >> 8) & 0xFF));
            message[1] = index_low;
            message[2] = index_high;
            message[3] = ((System.Byte)(subIndex & 0xFF));
            // All four data bytes are filled from the int, whatever size the command gives.
            message[4] = ((System.Byte)(data & 0xFF));
            message[5] = ((System.Byte)((data >> 8) & 0xFF));
            message[6] = ((System.Byte)((data >> 16) & 0xFF));
            message[7] = ((System.Byte)((data >> 24) & 0xFF));

            bool success;

            success = WriteMessage((id + 0x600), message);

            TPCANMsg reply;

            foreach (byte b in message)
            {
                OnCANCommActivity(new CANCommEventArgs() { commByte = b, txByte = true });
            }

            // The pause gives the node time to answer before the queue is drained; the write
            // result above is then replaced, so the return reflects only the reply.
            Thread.Sleep(50);
            // An abort (0x80) for the same index and subindex is a rejection, not a confirmation.
            success = ReadMessageQueue(out reply, index, subIndex) && reply.DATA[0] == 0x60;

            return (success);
        }

        public bool GetDataBySDOExpedited(uint id, int index, int subIndex, out int[] data)
        {
            System.Byte[] message = new System.Byte[8];

            // 0x40 is an upload request; bytes 4-7 stay zero from the new array.
            message[0] = 0x40;
            System.Byte index_low = ((System.Byte)(index & 0xFF));
            System.Byte index_high = ((System.Byte)((index >> 8) & 0xFF));
            message[1] = index_low;
            message[2] = index_high;
            message[3] = ((System.Byte)(subIndex & 0xFF));

            // data always holds one element, left 0 when false is returned.
            data = new int[1];

            WriteMessage((id + 0x600), message);

            TPCANMsg reply;

            foreach (byte b in message)
            {
                OnCANCommActivity(new CANCommEventArgs() { commByte = b, txByte = true });
            }

            Thread.Sleep(50);
            if (!ReadMessageQueue(out reply, index, subIndex))
            {
                return (false);
            }

            data[0] = 0;
            // The subindex is compared as well, so a reply for a different entry of the same
            // object is rejected, and so is any reply that is not an upload response (an abort).
            int index_msg = (reply.DATA[2] << 8) | (reply.DATA[1]);
            int subindex_msg = reply.DATA[3];

            // The mask accepts command bytes 0x40 to 0x5F, such as 0x43 or 0x4B, and rejects 0x60
            // and 0x80.
            if ((index_msg != index) || (subindex_msg != subIndex) || ((reply.DATA[0] & 0xE0) != 0x40))
            {
                return (false);
            }


            // BitConverter uses host byte order, which on little-endian hosts matches CANopen
            // order; e.g. bytes 4-7 of 0x34,0x12,0,0 give 0x1234. Bytes past a shorter reply size
            // are taken as received, so callers mask what they need.
            data[0] = BitConverter.ToInt32(reply.DATA, 4);
            return (true);
        }

        public void StopSync()
        {
            try
            {
                syncRunning = false;

                if (syncthread != null)
                {
                    // Waits at most one second. The reference is dropped in finally even if the
                    // thread has not ended or Join throws, so a later StartSync creates a new
                    // thread.
                    syncthread.Join(1000);
                }
            }
            finally
            {
                syncthread = null;
            }
            
        }

        public void StartSync()
        {
            // Does nothing while the flag says running, so repeated calls never start a second
            // thread.
            if (syncRunning)
                return;

            // The flag is set before the thread starts, so a StopSync that follows at once always
            // ends the loop after at most one more SYNC.
            syncRunning = true;
            syncthread = new Thread(RunSyncThread);
            // A background thread does not keep the process alive if StopSync is never called.
            syncthread.IsBackground = true;
            syncthread.Start();
        }

        private void RunSyncThread()
        {
            while (syncRunning)
            {
                // The write result is ignored, so a failing bus does not end the loop; each pass
                // takes the write time plus 100 ms.
                WriteSync();
                Thread.Sleep(100);
            }
        }

        public Boolean WriteSync()
        {
            // send a dummy sync to ensure the bootload will start working
            return (WriteMessage(0x80, new byte[1]));
        }

        public Boolean WriteMessage(uint id, byte[] data)
        {
            TPCANMsg CANMsg = new TPCANMsg();

            CANMsg.DATA = new byte[8];
            CANMsg.ID = id;
            // Arrays longer than 8 are cut to their first 8 bytes and unused DATA bytes stay zero;
            // e.g. a 2-byte array gives LEN 2. A null array throws.
            CANMsg.LEN = (data.Length <= 8) ? Convert.ToByte(data.Length) : (byte)8;
            CANMsg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD;

            for (int i = 0; i < CANMsg.LEN; i++)
            {
                CANMsg.DATA[i] = data[i];
                OnCANCommActivity(new CANCommEventArgs() { commByte = data[i], txByte = true });
            }

            return (PCANBasic.Write(this.Handle, ref CANMsg) == TPCANStatus.PCAN_ERROR_OK);
        }

        public void Dispose()
        {
            // Exceptions from stopping the thread or releasing the channel are swallowed, so
            // Dispose, which Initialize and the finalizer also call, does not throw from these
            // steps.
            try
            {
                this.StopSync();
                PCANBasic.Uninitialize(this.Handle);

            }
            catch
            {
                // Just need to make sure it gets called.  Whatever happens just let it be.
            }
        }

        ~CANLib()
        {
            // Runs on the finalizer thread when the object is collected.
            Dispose();
        }

        public void FilterMessageID(uint id)
        {
            // Passes the same id as both ends of the range in standard-id mode, e.g. 0x580 plus a
            // node id for that node's SDO replies.
            PCANBasic.FilterMessages(this.Handle, id, id, TPCANMode.PCAN_MODE_STANDARD);
        }

        /// <summary>
        /// Goes through the SDO helper, which after 50 ms drains and discards the whole receive
        /// queue; its result is ignored.
        /// </summary>
        public void AbortSDO(uint id, int index, int subIndex)
        {
            // Not meant to be an expedited abort, but will probably work since it is 8 bits....
            sendDataBySDOExpedited(id, index, subIndex, 0x8, 0x80);
        }
    }
}
