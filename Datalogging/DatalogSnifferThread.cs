using System.Threading;
using Datalogging;

namespace BACDoor.Datalogging
{
    /// <summary>
    /// Calls Sniff on a background thread, over and over, from Start until Stop. It may be started
    /// again after a stop.
    /// </summary>
    public class DatalogSnifferThread
    {
        private readonly ISniffable sniffable;
        private volatile bool running;
        private Thread thread;

        public DatalogSnifferThread(ISniffable sniffable)
        {
            this.sniffable = sniffable;
        }

        public void Start()
        {
            if (running)
                return;

            running = true;
            thread = new Thread(() =>
            {
                while (running)
                    sniffable.Sniff();
            }) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            running = false;
            thread?.Join();
        }
    }
}
