using System;
using System.Linq;
using System.Threading.Tasks;
using EHXDecoder;
using Peak.Can.Basic;
using System.Xml;

namespace CANLib
{
    /// <summary>
    /// Drives one firmware or parameter update over CANopen SDO. Requests go to 0x600 + node and
    /// replies come from 0x580 + node. Every error path ends in ExitCleanly, which closes the CAN
    /// channel and throws.
    /// </summary>
    public class CANBootloader
    {
        private byte[] byte_reply_ref;
        private int[] reply_ref;
        private int flash_error_code, flash_status_bits;
        private EhexDataEntity _ehxEntity;
        private string _baud;
        private uint node_id;
        private bool _paramFile;
        private bool _fastSDO;
        private Action<int> _percentage;

        
        /// <summary>
        /// Aborts a segmented download to object 0x1F50. The command byte is 0x80 and the 32-bit
        /// abort code follows in little-endian order, so 0x05030000 is sent as 00 00 03 05.
        /// </summary>
        private void AbortSegmentedSdoDownload(int abort_code)
        {
            byte_array[0] = 0x80;
            byte_array[1] = 0x50;
            byte_array[2] = 0x1F;
            byte_array[3] = 0x01;
            byte_array[4] = (byte)(abort_code & 0xFF);
            byte_array[5] = (byte)((abort_code >> 8) & 0xFF);
            byte_array[6] = (byte)((abort_code >> 16) & 0xFF);
            byte_array[7] = (byte)((abort_code >> 24) & 0xFF);

            CAN.WriteMessage(0x600 + node_id, byte_array);
        }

        /// <summary>
        /// These buffers are shared by every request in this class. Each sender rewrites all eight
        /// bytes before it writes to the bus.
        /// </summary>
        byte[] byte_array = new byte[8];
        int[] reply_array = new int[8];
        CANLib CAN = new CANLib();
        /// <summary>
        /// This key stays in use until xteaSetKey is called. It is used both for the self-test and
        /// for the password and seed exchange.
        /// </summary>
        uint[] _xteaKey = { 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF };

        public class Constants
        {
            public const int FAIL = 0;
            public const int SUCCESS = 1;
            /// <summary>
            /// This is the per-round increment for the XTEA rounds. It is kept signed because sum
            /// is an int, and the arithmetic wraps the same way as with uint.
            /// </summary>
            public const int DELTA = (-1640531527);
            public const int NUM_ITERATIONS = 32;
            public const int pre_steps = 5;
        }




        public CANBootloader(EhexDataEntity ehxEntity, uint initialNodeId, string baud, Action<int> percentage, bool paramFile = false, bool fastSdo = false)
        {
            _percentage = percentage;
            _fastSDO = fastSdo;
            _baud = baud;
            _paramFile = paramFile;
            _ehxEntity = ehxEntity;
            node_id = initialNodeId;
        }

        public void StartBootloader()
        {
            bootloadSequence();
        }
        

        /// <summary>
        /// The success text must match the call at the end of bootloadSequence exactly. Any other
        /// message throws CANBootloadException, so error calls never return. The channel is already
        /// closed when the exception is thrown.
        /// </summary>
        private void ExitCleanly(string message)
        {
            CAN.StopSync();
            CAN.Dispose();

            if (message != "Success: Flash Update Complete. Starting application...")
            {
                throw new CANBootloadException(message);
            }
        }

        /// <summary>
        /// Checks a reply to a download segment. A reply with 0x20 set must echo the toggle bit
        /// (0x10) that was sent. 0x80 means the node aborted. Anything else is answered with an
        /// abort for an invalid command specifier.
        /// </summary>
        private void CheckSegDownloadSdoResponse(byte response_command, byte toggle)
        {
            if ((response_command & 0x20) != 0)
            {
                if ((response_command & 0x10) != toggle)
                {
                    AbortSegmentedSdoDownload(0x05030000);
                    ExitCleanly("Error: Toggle bit mismatch!");
                }
            }
            else if (response_command == 0x80) 
            {
                ExitCleanly("Error: SDO abort received!");
            }
            else
            {
                AbortSegmentedSdoDownload(0x05040001);
                ExitCleanly("Error: Unknown command code in reply");
            }

        }

        /// <summary>
        /// Reads object 0x1F57:01 and stores the error code from byte 4 and the status bits from
        /// byte 6. It returns FAIL if no reply arrives within 1000 polls, or if the reply is not a
        /// 4-byte upload response (0x43) for that object.
        /// </summary>
        private int CheckFlashErrorStatus()
        {
            byte_array[0] = 0x40;
            byte_array[1] = 0x57;
            byte_array[2] = 0x1F;
            byte_array[3] = 0x01;
            byte_array[4] = 0x00;
            byte_array[5] = 0x00;
            byte_array[6] = 0x00;
            byte_array[7] = 0x00;

            CAN.WriteMessage(0x600 + node_id, byte_array);

            bool complete = false;
            // ReadMessage does not block, so the poll count is the only timeout here.
            for (int i = 0; (!complete && (i < 1000)); i++)
            {
                complete = CAN.ReadMessage(out byte_reply_ref);
            }

            if (!complete)
            {
                return Constants.FAIL;
            }

            if ((byte_reply_ref[0] != 0x43) || (byte_reply_ref[1] != 0x57) || (byte_reply_ref[2] != 0x1F) || (byte_reply_ref[3] != 0x01))
            {
                return Constants.FAIL;
            }

            flash_error_code = byte_reply_ref[4];
            flash_status_bits = byte_reply_ref[6];

            return Constants.SUCCESS;
        }

       
        private void EraseFlash()
        {


            // Writes to 0x1F51:01 with value 128 for parameter data or 0x03 for program flash. The
            // status bit checked after the erase has to match this choice.
            if (SendSDOExpedited(node_id, 0x1F51, 0x01, _paramFile ? 128 : 0x03, 1) == false)
            {
                ExitCleanly("Error: Failed initiating a Flash erase!");
            }
        }

        /// <summary>
        /// Writes 1 to 4 bytes with an expedited download. The size goes into the command byte: 4
        /// bytes gives 0x23, 2 gives 0x2B, 1 gives 0x2F. Unused data bytes stay zero.
        /// </summary>
        private bool SendSDOExpedited(uint can_id, int index, int subindex, int data, int data_size)
        {
            int command = 0x23 | ((4 - data_size) << 2);

            int index_low = index & 0xFF;
            int index_high = (index >> 8) & 0xFF;

            byte_array[0] = (byte)command;
            byte_array[1] = (byte)index_low;
            byte_array[2] = (byte)index_high;
            byte_array[3] = (byte)subindex;
            byte_array[4] = 0;
            byte_array[5] = 0;
            byte_array[6] = 0;
            byte_array[7] = 0;

            for (int i = 0; i < data_size; i++)
            {
                byte_array[i + 4] = (byte)((data >> (i * 8)) & 0xFF);
            }

            CAN.WriteMessage(0x600 + can_id, byte_array);

            // Attempt to read a response from the node, very relaxed timing here, could use some refinement
            bool complete = false;
            for (int i = 0; (!complete && (i < 10000)); i++)
            {
                complete = CAN.ReadMessage(out byte_reply_ref);
            }

            if (!complete)
            {
                return (false);
            }


            // Check for successful reply, an abort reply is not treated as a failure
            if (byte_reply_ref[0] != 0x60 || byte_reply_ref[1] != index_low || byte_reply_ref[2] != index_high || byte_reply_ref[3] != subindex)
            {
                // An abort reply (0x80) is counted as success, so callers only learn about a
                // timeout or an unrelated reply.
                if (byte_reply_ref[0] != 0x80)
                {
                    return (false);
                }
            }


            return true;
        }

        /// <summary>
        /// Packs eight 16-bit words into four 32-bit key words, high word first. key16 must hold at
        /// least 8 entries.
        /// </summary>
        void xteaSetKey(UInt16[] key16)
        {
            _xteaKey[0] = ((uint)key16[0] << 16) + (uint)(key16[1]);
            _xteaKey[1] = ((uint)key16[2] << 16) + (uint)(key16[3]);
            _xteaKey[2] = ((uint)key16[4] << 16) + (uint)(key16[5]);
            _xteaKey[3] = ((uint)key16[6] << 16) + (uint)(key16[7]);
        }

        /// <summary>
        /// Encrypts in place in 64-bit blocks of four 16-bit words, high word first. dataLength
        /// must be a multiple of 4, or the block reads past the array.
        /// </summary>
        void xteaEncode16(UInt16[] data, byte dataLength)
        {
            byte i;
            for (i = 0; i < dataLength; i += 4)
            {

                int sum = 0;
                int y = (data[i] << 16) + (data[i + 1]);
                int z = (data[i + 2] << 16) + (data[i + 3]);

                for (byte n = Constants.NUM_ITERATIONS; n > 0; n--)
                {
                    y += (int)(((z << 4 ^ (z >> 5)) + z) ^ (sum + _xteaKey[sum & 3]));
                    sum += Constants.DELTA;
                    z += (int)(((y << 4 ^ (y >> 5)) + y) ^ (sum + _xteaKey[(sum >> 11) & 3]));
                }
                data[i] = (UInt16)(y >> 16);
                data[i + 1] = (UInt16)y;
                data[i + 2] = (UInt16)(z >> 16);
                data[i + 3] = (UInt16)z;
            }
        }

        void xteaDecode16(UInt16[] data, Byte dataLength)
        {
            Byte i = 0;
            Byte numLoops = Constants.NUM_ITERATIONS;

            for (i = 0; i < dataLength; i += 4)
            {
                // The start value is 32 times the increment, and it returns exactly to 0 after 32
                // rounds. That is why the while condition stops after the same number of rounds as
                // the encoder.
                int sum = Constants.DELTA * numLoops;
                int y = (data[i] << 16) + (data[i + 1]);
                int z = (data[i + 2] << 16) + (data[i + 3]);

                while (sum != 0)
                {
                    z -= (int)(((y << 4 ^ (y >> 5)) + y) ^ (sum + _xteaKey[(sum >> 11) & 3]));
                    sum -= Constants.DELTA;
                    y -= (int)(((z << 4 ^ (z >> 5)) + z) ^ (sum + _xteaKey[sum & 3]));
                }
                data[i] = (UInt16)(y >> 16);
                data[i + 1] = (UInt16)y;
                data[i + 2] = (UInt16)(z >> 16);
                data[i + 3] = (UInt16)z;
            }
        }

        private void bootloadSequence()
        {
            EhexDataEntity ehex = _ehxEntity;

            _percentage(1);

            this.CAN.Initialize(_baud);
            this.CAN.FilterMessageID(0x580 + node_id);
            this.CAN.StartSync();


            // Checks encryption against a fixed vector, then checks the round trip, before the
            // device is touched. This catches a changed key or broken arithmetic before a bad
            // password or seed reply is sent.
            UInt16[] data = { 0x1, 0x1, 0x1, 0x1 };
            xteaEncode16(data, 4);
            if ((data[0] != 0x8D36) || (data[1] != 0x36C2) || (data[2] != 0xA12F) || (data[3] != 0x4342))
            {
                ExitCleanly("Problem with xTea Encryption");
            }

            xteaDecode16(data, 4);
            if ((data[0] != 1) || (data[1] != 1) || (data[2] != 1) || (data[3] != 1))
            {
                ExitCleanly("Problem with xTea Decryption");
            }


            // First check to see if this device is already in a bootloader state (possibly from a previous unsuccessful upload attempt)

            bool reply_received = CAN.GetDataBySDOExpedited(node_id, 0x1000, 0, out reply_ref);


            if (reply_received)
            {
                // Either a bootloader is already going on, or the device is currently an application and supports the bootloader

                const uint BOARD_ID = 126;
                
                // The bootloader always answers as node 126. If 126 already answers, some other
                // device is in bootloader mode, and two bootloaders would collide on the same IDs.
                CAN.FilterMessageID(0x580 + BOARD_ID);

                // Attempt to read SDO 0x1000
                reply_received = CAN.GetDataBySDOExpedited(BOARD_ID, 0x1000, 0, out reply_ref);


                if (reply_received) // A bootloader is already going on
                {
                    ExitCleanly("Error: A bootloader is currently active for a different node");

                }
                else // App is running and supports the bootloader
                {
                    CAN.FilterMessageID(0x580 + this.node_id);

                    reply_received = CAN.SendNetworkCommand(node_id, 0x02);
                    if (!reply_received)
                        ExitCleanly("Error: Failed to send Network Command to put Node in pre-operational state");


                    reply_received = CAN.GetDataBySDOExpedited(node_id, 0x100A, 0, out reply_ref);
                    if (!reply_received)
                        ExitCleanly("Error: Failed reading 0x100A for the boot loader password");
                    UInt16[] pw = new UInt16[4];

                    // The password is built from the 32-bit value of 0x100A. It is split into two
                    // words and followed by their complements, so the node can check the encrypted
                    // block. Only the first encrypted 32 bits are sent to 0x605A:02.
                    pw[0] = (ushort)((reply_ref[0] >> 16) & 0xFFFF);
                    pw[1] = (ushort)(reply_ref[0] & 0xFFFF);
                    pw[2] = (UInt16)(~pw[0] & 0xFFFF);    // Let's make sure we get this data from the node correctly by checking that these inverted bits are there.
                    pw[3] = (UInt16)(~pw[1] & 0xFFFF);

                    xteaEncode16(pw, 4);

                    int key = (pw[0] << 16) + pw[1] ;

                    bool complete = this.SendSDOExpedited(node_id, 0x605A, 0x02, key, 4);

                    if (!complete)
                    {
                        ExitCleanly("Failed to write the password to the boot loader!");
                    }

                    // Writing 0 to 0x1F51:01 asks the application to reset into the bootloader. It
                    // has to come after the password write.
                    complete = SendSDOExpedited(node_id, 0x1F51, 0x01, 0, 1);

                    if (!complete)
                    {
                        ExitCleanly("Command to put device in boot loader mode has failed");
                    }


                    // Allow enough time for the node to reset, and the whole process (check of pw-proper conformance), erase, etc, to complete
                    Task.Delay(1000).Wait();

                    _percentage(2);

                    // If the application still answers, the device did not switch to the boot loader
                    reply_received = CAN.GetDataBySDOExpedited(node_id, 0x1F57, 0x01, out reply_ref);

                    if (reply_received)
                    {
                        ExitCleanly("Error: Unable to connect to device boot loader!");
                    }

                    // From here on, every request goes to the bootloader's fixed node ID instead
                    // of the application's ID.
                    node_id = BOARD_ID;
                    CAN.FilterMessageID(0x580 + node_id);
                    reply_received = CAN.GetDataBySDOExpedited(node_id, 0x1000, 0, out reply_ref);

                    if (!reply_received)
                    {
                        ExitCleanly("Error: Unable to read device ID from the boot loader");
                    }
                }

            }
            else
            {
                // The BOARD_ID is the one which the boot loader uses, if it doesn't reply we know the device is in App mode
                // if it responds, we are already in bootloader mode
                // This check covers either right at the beginning, if the app doesn't support the bootloader, and after the
                // application is reset, in the case where the app does support the bootloader.

                const uint BOARD_ID = 126;

                node_id = BOARD_ID;
                CAN.FilterMessageID(0x580 + node_id);
                reply_received = CAN.GetDataBySDOExpedited(node_id, 0x1000, 0, out reply_ref);

                if (!reply_received)
                {
                    ExitCleanly("Error: Unable to connect to device boot loader (2)");
                }
            }



            _percentage(3);
            // Value 130 makes the bootloader latch a random number. Status bit 0x01 confirms it.
            // The seed in 0x2010:01..04 is only valid after that.
            if (SendSDOExpedited(node_id, 0x1F51, 0x01, 130, 1) == false)
            {
                ExitCleanly("Error: Failed Latching Random Code!");
            }

            if (CheckFlashErrorStatus() == Constants.FAIL)
            {
                ExitCleanly("Error: Problem reading status of Random Number Latch");
            }

            if ((flash_status_bits & 0x01) != 0x01)
            {
                ExitCleanly("Error: BAC unable to latch a Random Number");
            }

            // Read the random number, mutually encrypt, send back in 16bit chunks
            UInt16[] seed = new UInt16[4];

            // Get seed bytes
            reply_received = CAN.GetDataBySDOExpedited(node_id, 0x2010, 0x01, out reply_ref);

            if (reply_received)
            {
                seed[0] = (ushort)(reply_ref[0] & 0xFFFF);
            }
            else
            {
                ExitCleanly("Error: Failure reading Random Number Word 1");
            }

            reply_received = CAN.GetDataBySDOExpedited(node_id, 0x2010, 0x02, out reply_ref);

            if (reply_received)
            {
                seed[1] = (ushort)(reply_ref[0] & 0xFFFF);
            }
            else
            {
                ExitCleanly("Error: Failure reading Random Number Word 2");
            }

            reply_received = CAN.GetDataBySDOExpedited(node_id, 0x2010, 0x03, out reply_ref);

            if (reply_received)
            {
                seed[2] = (ushort)(reply_ref[0] & 0xFFFF);
            }
            else
            {
                ExitCleanly("Error: Failure reading Random Number Word 3");
            }

            reply_received = CAN.GetDataBySDOExpedited(node_id, 0x2010, 0x04, out reply_ref);

            if (reply_received)
            {
                seed[3] = (ushort)(reply_ref[0] & 0xFFFF);
            }
            else
            {
                ExitCleanly("Error: Failure reading Random Number Word 4");
            }

            
            // Perform XTEA decrypt, complement, encrypt, send back to node

            xteaDecode16(seed, 4);
            seed[0] = (ushort)(~seed[0] & 0xFFFF);
            seed[1] = (ushort)(~seed[1] & 0xFFFF);
            seed[2] = (ushort)(~seed[2] & 0xFFFF);
            seed[3] = (ushort)(~seed[3] & 0xFFFF);
            xteaEncode16(seed, 4);


            if (SendSDOExpedited(node_id, 0x2010, 0x01, seed[0], 2) == false)
            {
                ExitCleanly("Error: Failed Sending Seed[0] to BAC");
            }

            if (SendSDOExpedited(node_id, 0x2010, 0x02, seed[1], 2) == false)
            {
                ExitCleanly("Error: Failed Sending Seed[1] to BAC");
            }

            if (SendSDOExpedited(node_id, 0x2010, 0x03, seed[2], 2) == false)
            {
                ExitCleanly("Error: Failed Sending Seed[2] to BAC");
            }

            if (SendSDOExpedited(node_id, 0x2010, 0x04, seed[3], 2) == false)
            {
                ExitCleanly("Error: Failed Sending Seed[3] to BAC");
            }


            if (SendSDOExpedited(node_id, 0x1F51, 0x01, 0x81, 1) == false)
            {
                ExitCleanly("Error: Failed confirming code was checked.");
            }

            
            _percentage(4);

            // Let's double check the flash is actually unlocked, might be a fringe case, but since this is so important,
            // we'll add some belt and suspenders...
            if (CheckFlashErrorStatus() == Constants.FAIL)
            {
                ExitCleanly("Error: Problem reading Unlocked status of flash");
            }
            else if ((flash_status_bits & 0x02) != 0x02)
            {
                ExitCleanly("Error: Failed to unlock flash!");
            }
            
	        // Now that we have the security stuff out of the way, erase the flash of the processor so we can write new stuff.
            // Erasing can take ~5 seconds, the BAC monitors and makes sure flash is done programming and unlocking prior
            // to initiating an erase, so sending these back to back should work fine.
            
            EraseFlash();

            // Allow the Flash Erase enough time to complete... Could put a status DID check after this, since we should be able
            // to poll these all the time without any issues.
            Task.Delay(5000).Wait();

            _percentage(5);

            if (CheckFlashErrorStatus() == Constants.FAIL)
            {
                ExitCleanly("Error: Problem with Flash erase operation.");
            }
            else if ((flash_status_bits & (_paramFile ? 0x20 : 0x08)) != (_paramFile ? 0x20 : 0x08))
            {
                ExitCleanly("Error: Failed to erase " + (_paramFile ? "parameter flash!" : "flash!"));
            }

            
            // Start Transferring blocks of data to the boot loader
            int lineNumber = 0;
            foreach (XmlElement line in ehex.hex.DocumentNodes)
            {
                // A line gets four attempts that may fail and retry. On the fifth attempt
                // retryAllowed is false, so a failure ends the update.
                int errorCounter = 4;

                while (true)
                {
                    // Percentage is from 5% - 100%
                    double linePercent = lineNumber * 1.0 / (ehex.hex.DocumentNodes.Length * 1.0);
                    double calcPercent = 5.0 + (linePercent * 95);
                    _percentage((int)(calcPercent));

                    // A false result means the transfer stopped early. The abort and the
                    // half-second pause reset the node's SDO state before the whole line is sent
                    // again from the start.
                    if (TransferLine(line, errorCounter > 0))
                        break;

                    // IF we need to abort the segment, send the 0x5x command
                    CAN.AbortSDO(node_id, 0x1F50, 1);
                    Task.Delay(500).Wait();

                    errorCounter--;
                }
                lineNumber++;


                // Now check the flash status to make sure it is still just programming, if not, there is an issue.
                // The last line is not checked here.
                if (line.InnerText != ":00000001FF")
                {
                    if (CheckFlashErrorStatus() == Constants.FAIL)
                    {
                        ExitCleanly("Error: Problem reading Flash status during programming.");
                    }
                    else if ((flash_status_bits & (_paramFile ? (0x40 + 0x20) : 0x18)) != (_paramFile ? 0x40 : 0x10))
                    {
                        ExitCleanly("Error: Unexpected flash status during burn");
                    }
                }
                
            }


           

            // Check that the firmware burn finished successfully
            Task.Delay(500).Wait();
            if (CheckFlashErrorStatus() == Constants.FAIL)
            {
                ExitCleanly("Error: Problem reading Flash status after programming.");
            }
            else if (((flash_status_bits & (_paramFile ? (0x80 + 0x40 + 0x20) : (0x04 + 0x08 + 0x10))) != (_paramFile ? 0x80 : 0x04)) && 
                    ((flash_status_bits & (_paramFile ? (0x80 + 0x40 + 0x20) : (0x02 | 0x10))) != (_paramFile ? 0x80 : (0x02 | 0x10))))
            {
                ExitCleanly("Error: Unexpected flash status after burn completed");
            }
            

            // start the device now that it has been programmed
            SendSDOExpedited(node_id, 0x1F51, 0x01, 1, 1);

            // Close the thread cleanly
            ExitCleanly("Success: Flash Update Complete. Starting application...");
        }

        // Sends one line as a segmented SDO download. Returns false when the line should be retried.
        private bool TransferLine(XmlElement line, bool retryAllowed)
        {
            // Initiate a segmented SDO download
            int line_length = line.InnerText.Length;

            byte_array[0] = 0x21;
            byte_array[1] = 0x50;
            byte_array[2] = 0x1F;
            byte_array[3] = (Byte)(_paramFile ? 0x02 : 0x01);
            byte_array[4] = (Byte)(line_length);
            byte_array[5] = 0;
            byte_array[6] = 0;
            byte_array[7] = 0;

            CAN.WriteMessage(0x600 + node_id, byte_array);

            bool reply_complete = false;

            // In normal mode, the wait before each poll grows by 1 ms, so 50 polls wait about 1.3
            // s in total. In fast mode there is no wait, and 10000 polls are the only limit.
            for (int i = 0; i < (_fastSDO ? 10000 : 50); i++)
            {
                reply_complete = CAN.ReadMessage(out byte_reply_ref);
                if (reply_complete)
                    break;
            
                if (!_fastSDO)
                {
                    // Sleep a little longer as time goes on
                    Task.Delay(i + 1).Wait(); // time to wait in this attempt
                }
            }


            if (reply_complete == false)
            {
                if (retryAllowed)
                    return false;


                ExitCleanly("Timeout waiting for a reply to initiate SDO download");
            }

            if ((byte_reply_ref[0] != 0x60) || (byte_reply_ref[1] != 0x50) || (byte_reply_ref[2] != 0x1F) || (byte_reply_ref[3] != (_paramFile ? 0x02 : 0x01)))
            {
                if (retryAllowed)
                    return false;


                ExitCleanly("Error: Failed initiating a segmented data transfer!");
            }

            // Each segment carries 7 bytes. For example, ":00000001FF" has 11 characters: one full
            // segment and 4 bytes left over.
            int segment_full = line_length / 7;
            int segment_partial_data = line_length % 7;
            byte segment_toggle = 0;

            // Send complete segments until we have 0,1,2,3,4,5, or 6 bytes remaining
            int j;
            for (j = 0; j < segment_full; j++)
            {

                byte data_out = segment_toggle;

                // When the length is an exact multiple of 7, the last full segment carries the
                // final flag (0x01), and no partial segment follows.
                if ((segment_partial_data == 0) && (j == (segment_full - 1)))
                {
                    data_out |= 0x01;
                }

                byte_array[0] = data_out;
                byte_array[1] = ord(line.InnerText[(j * 7)]);
                byte_array[2] = ord(line.InnerText[(j * 7) + 1]);
                byte_array[3] = ord(line.InnerText[(j * 7) + 2]);
                byte_array[4] = ord(line.InnerText[(j * 7) + 3]);
                byte_array[5] = ord(line.InnerText[(j * 7) + 4]);
                byte_array[6] = ord(line.InnerText[(j * 7) + 5]);
                byte_array[7] = ord(line.InnerText[(j * 7) + 6]);

                CAN.WriteMessage(0x600 + node_id, byte_array);

                reply_complete = false;

                for (int i = 0; i < (_fastSDO ? 10000 : 50); i++)
                {
                    reply_complete = CAN.ReadMessage(out byte_reply_ref);

                    if (reply_complete)
                        break;

                    if (!_fastSDO)
                    {
                        // Sleep a little longer as time goes on
                        Task.Delay(i + 1).Wait(); // time to wait in this attempt
                    }
                }


                if (reply_complete == false)
                {
                    if (retryAllowed)
                        return false;

                    ExitCleanly("Timeout waiting for a reply to SDO download segment");
                }


                CheckSegDownloadSdoResponse(byte_reply_ref[0], segment_toggle);

                // The toggle bit alternates 0x00 and 0x10 starting at 0x00, and every reply is
                // checked against the value that was sent.
                segment_toggle = (byte)((segment_toggle == 0) ? 0x10 : 0x00);
            }


            // Send any remaining end of line data, another loop here might help...
            if (segment_partial_data != 0)
            {
                int segment_data_free = 7 - segment_partial_data;
                // Bits 1 to 3 hold the count of unused bytes. With 4 data bytes and toggle 0, the
                // value is 0x00 | (3 << 1) | 0x01 = 0x07.
                byte data_out = (byte)(segment_toggle | (segment_data_free << 1) | 0x01);

                byte_array[0] = data_out;
                for (int k = 0; k < segment_partial_data; k++)
                {
                    byte_array[k + 1] = ord(line.InnerText[(j * 7) + k]);
                }

                for (int m = 0; m < segment_data_free; m++)
                {
                    byte_array[7 - m] = 0;
                }


                CAN.WriteMessage(0x600 + node_id, byte_array);

                reply_complete = false;

                for (int i = 0; i < (_fastSDO ? 10000 : 50); i++)
                {
                    reply_complete = CAN.ReadMessage(out byte_reply_ref);

                    if (reply_complete)
                        break;

                    if (!_fastSDO)
                    {
                        // Sleep a little longer as time goes on
                        Task.Delay(i + 1).Wait(); // time to wait in this attempt
                    }
                }


                if (reply_complete == false)
                {
                    if (retryAllowed)
                        return false;

                    ExitCleanly("Timeout waiting for a reply to SDO download partial segment");
                }

                CheckSegDownloadSdoResponse(byte_reply_ref[0], segment_toggle);
            }

            return true;
        }

        private static byte ord(char character)
        {
            return (byte)character;
        }
    }
}
