using System;
using System.Collections.Generic;

namespace BACDoor.Datalogging
{
    /// <summary>
    /// Hands each completed transaction to every output added.
    /// </summary>
    public class ModbusCompletedTransactionLogger
    {
        private readonly List<IModbusTransactionDataLogOutput> outputs = new List<IModbusTransactionDataLogOutput>();

        public void AddDataLogger(IModbusTransactionDataLogOutput output)
        {
            outputs.Add(output);
        }

        /// <summary>
        /// Events with any other args type are ignored.
        /// </summary>
        public void HandleModbusTransactionEvent(object sender, EventArgs e)
        {
            if (!(e is ModbusTransactionEventArgs transaction))
                return;

            // Outputs run in the order they were added, on the raising thread; one that throws
            // keeps the rest from this transaction.
            foreach (var output in outputs)
                output.OutputLogValues(transaction.ModbusAddress, transaction.Values, transaction.DateTime);
        }

        public void CloseChannels()
        {
            outputs.ForEach(output => output.Close());
        }
    }
}
