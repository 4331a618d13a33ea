/*
 * Runs the assigned ThreadWork action once on a worker thread and logs any exception it throws. It
 * then clears running, so the base loop ends after a single pass.
 */
namespace BACDoor
{
    using System;
    using System.Reflection;

    internal class FileOperationsWorkerThread : AbstractWorkerThread
    {
        public Action ThreadWork { get; set; }

        protected override void ThreadFunc()
        {
            try
            {
                // A null action lets the thread finish without doing any work.
                if (this.ThreadWork != null)
                {
                    this.ThreadWork();
                }
            }
            catch (Exception ex)
            {
                LoggerFactory
                    .GetLogger(MethodBase.GetCurrentMethod().DeclaringType)
                    .Error(ex.ToString());
            }

            this.running = false;
        }
    }
}
