/*
 * Runs the subclass's ThreadFunc over and over on its own thread until the volatile running flag
 * is cleared, either by Stop or by the subclass itself.
 */
namespace BACDoor
{
    using System.Threading;

    internal abstract class AbstractWorkerThread
    {
        protected volatile bool running;

        protected Thread thread;

        public void Start()
        {
            this.running = true;
            this.thread = new Thread(this.ThreadRunner);
            this.thread.Start();
        }

        private void ThreadRunner()
        {
            while (this.running)
            {
                this.ThreadFunc();
            }
        }

        public void Stop()
        {
            this.running = false;
            if (this.thread != null)
            {
                // Join waits at most 1000 ms, so Stop can return while a long ThreadFunc call is
                // still running.
                this.thread.Join(1000);
            }
        }

        protected abstract void ThreadFunc();
    }
}
