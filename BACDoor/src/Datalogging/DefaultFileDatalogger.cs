using System;
using System.Collections.Generic;

namespace BACDoor.Datalogging
{
    /// <summary>
    /// From StartDataLog to StopDataLog, logs every read transaction of the communication object to
    /// the datalog CSV file, and hands each logged value to the object's DatalogOutputDelegate.
    /// </summary>
    internal class DefaultFileDatalogger : IDataloggable
    {
        private AbstractCommunicationSingleton link;
        private global::Datalogging.ModbusTransactionToFileDataLogOutput output;

        public bool IsLocked { get; set; }
        public bool IsDatalogActive { get; set; }

        public void StartDataLog()
        {
            link = CommunicationSingleton.Object();
            output = CommunicationSingleton.CreateFileDataLogOutput(link);
            link.CommunicationTransactionEvent += logTransaction;
            IsLocked = true;
        }

        public void StopDataLog()
        {
            if (link != null)
                link.CommunicationTransactionEvent -= logTransaction;
            output?.Close();
            IsLocked = false;
        }

        private void logTransaction(object sender, EventArgs e)
        {
            if (!(e is CommunicationTransactionEventArgs transaction) || transaction.IsPacketSetter)
                return;

            var values = new Dictionary<short, double>();
            for (int i = 0; i < transaction.Registers; i++)
                values[(short)(transaction.Start + i)] = transaction.Values[i];
            output.OutputLogValues(transaction.Address, values, DateTime.Now);
        }
    }
}
