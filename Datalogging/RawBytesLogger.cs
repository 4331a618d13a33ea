using System;
using System.IO;
using System.Windows.Forms;

namespace BACDoor.Datalogging
{
    /// <summary>
    /// Writes every byte of the link, with its direction, to a log file beside the program.
    /// </summary>
    public class RawBytesLogger
    {
        private readonly StreamWriter writer;

        public RawBytesLogger()
        {
            writer = new StreamWriter(Path.GetDirectoryName(Application.ExecutablePath) + "\\RawBytes_" + DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss") + ".log", true) { AutoFlush = true };
        }

        public void HandleModbusCommEvent(object sender, EventArgs e)
        {
            if (e is CommunicationActivityEventArgs activity)
                writer.WriteLine((activity.txByte ? "TX " : "RX ") + activity.commByte.ToString("X2"));
        }
    }
}
