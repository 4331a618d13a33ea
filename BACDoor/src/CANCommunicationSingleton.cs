/*
 * Implements the device link over CAN. Each register number maps to an object index and sub-index,
 * and single values move with expedited SDO transfers through CANLib. Open binds the node id,
 * filters received frames to that node's responses, starts sync and subscribes to traffic events,
 * which are relayed as activity events. Close unsubscribes and disposes the library object. Reads
 * and writes share one static lock, so transfers from different threads never overlap.
 */
using System;
using System.Threading;
using CANLib;

namespace BACDoor {
    public sealed class CANCommunicationSingleton : AbstractCommunicationSingleton {
        /// <summary>
        /// Static, so calls on every instance of this class are serialized on the same lock, not
        /// just calls on one object.
        /// </summary>
        private static readonly object _locker = new object();
        private readonly CANLib.CANLib _can = new CANLib.CANLib();
        private uint _nodeId;

        public override void DisableDatalog() {
            throw new NotImplementedException();
        }

        public override void EnableDatalog() {
            throw new NotImplementedException();
        }

        public override void Open(string port, string baud, string address) {
            // A non-numeric address throws here, before the bus is initialized or IsOpen changes.
            _nodeId = uint.Parse(address);
            _can.Initialize(baud);
            // In CANopen, 0x580 plus the node id is the SDO response identifier for that node, so
            // only its replies pass the filter. For example, node 5 gives 0x585.
            _can.FilterMessageID(0x580 + _nodeId);
            _can.StartSync();
            _can.CANCommEvent += canCANCommEvent;
            IsOpen = true;
            OnOpenStatusChanged(this, new CommunicationStatusEventArgs {IsOpen = true});
        }

        private void canCANCommEvent(object sender, EventArgs e) {
            var args = e as CANLib.CANLib.CANCommEventArgs;
            if (args == null)
                return;
            CommunicationActivityEvent?.Invoke(this, new Datalogging.CommunicationActivityEventArgs {txByte = args.txByte, commByte = args.commByte});
        }

        public override void Close() {
            // Open subscribes again, so the handler is taken off here.
            _can.CANCommEvent -= canCANCommEvent;
            _can.Dispose();
            IsOpen = false;
            OnOpenStatusChanged(this, new CommunicationStatusEventArgs { IsOpen = false });
        }

        public override void WriteOnce(ushort start, ushort register, short[] value) {
            // Each object index holds 64 registers starting at 0x2000, and sub-indices start at 1.
            // For example, register 130 gives index 0x2002 and sub-index 3. Only value[0] is sent,
            // and this method takes no lock of its own.
            var MajorIndex = start / 64 + 0x2000;
            var MinorIndex = start % 64 + 1;

            if (!_can.SendDataBySDOExpedited(_nodeId, MajorIndex, MinorIndex, value[0])) 
                throw new CommunicationException("CAN.SendDataBySDOExpedited failed");
        }

        public override void Read(ushort start, ushort registers, short[] value) {
            lock (_locker) {
                var MajorIndex = start / 64 + 0x2000;
                var MinorIndex = start % 64 + 1;

                int[] NewValue;
                if (!_can.GetDataBySDOExpedited(_nodeId, MajorIndex, MinorIndex, out NewValue)) 
                    throw new CommunicationException("CAN.GetSDOData failed");

                // The reply is narrowed to short, so only its low 16 bits reach the caller's
                // buffer.
                value[0] = (short)NewValue[0];
            }
        }

        public override void Write(ushort start, ushort register, short[] value) {
            lock (_locker) {
                WriteOnce(start, register, value);
            }
        }

        /// <summary>
        /// Writes once, then tries up to ten reads and returns after the first one that succeeds.
        /// The read-back value overwrites value. Between failed reads it sleeps millisec / 10; for
        /// example, 500 gives 50 ms pauses. If all ten reads fail, it returns without throwing.
        /// </summary>
        public override void WriteAndBlock(ushort start, ushort register, short[] value, ushort millisec) {
            lock (_locker) {
                var count = 0;
                WriteOnce(start, register, value);
                while (count < 10) {
                    count++;

                    try {
                        // Read takes _locker again, which Monitor allows because the same thread
                        // already holds it.
                        Read(start, register, value);
                        return;
                    } catch {
                    }
                    Thread.Sleep(millisec / 10);
                }
            }
        }
        public override void Sniff() {
            throw new NotImplementedException();
        }

        public override void StopDataLog() {
            throw new NotImplementedException();
        }

        public override void StartDataLog() {
            throw new NotImplementedException();
        }
    }
}
