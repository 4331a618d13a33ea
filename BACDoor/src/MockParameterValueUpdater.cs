using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.ComponentModel;

namespace BACDoor
{
    class MockParameterValueUpdater : IParameterValueUpdater
    {

        private TimeSpan _period = TimeSpan.FromSeconds(5);
        private Thread _pollingThread = null;
        private bool _threadRunning = false;

        private static void readThreadFunc(object obj)
        {
            foreach (var p in (ObservableCollection<Parameter>) obj)
            {
                p.Value.Value = 43605;
            }
        }


        private void pollThreadFunc(object obj)
        {
            //need to materialize the list to make sure that we don't get an exception about
            //accessing the list outside of it's calling threads context
            List<Parameter> objList = ((IEnumerable<Parameter>)obj).ToList();
            // Tick counter; the phase is 2π·(0.1 s·i)/5 s, so one full sine cycle takes 50 ticks,
            // values in -1000..1000. E.g. i = 25 gives sin(π) ≈ 0.
            int i = 0;
            do
            {
                try
                {
                    i++;
                    Thread.Sleep(TimeSpan.FromSeconds(.1));
                    foreach (var p in objList)
                    {
                        p.Value.Value = calculateNewParameterValue(2 * Math.PI * TimeSpan.FromSeconds(.1 * i).Ticks / _period.Ticks);
                    }
                }
                catch (ThreadAbortException)
                {
                    // Abort ends the loop; the abort is rethrown at the catch end anyway.
                    _threadRunning = false;
                }
                catch (Exception)
                {
                }
            } while (_threadRunning);
        }

        private static int calculateNewParameterValue(double i)
        {
            return Convert.ToInt32(Math.Sin(i) * 1000);
        }

        public void Read(ObservableCollection<Parameter> parameters)
        {
            // Runs off the caller's thread so Read returns at once.
            new Thread(readThreadFunc) { IsBackground = true }.Start(parameters);
        }

        public void StartPoll(ObservableCollection<Parameter> parameters)
        {
            // Only one poll thread at a time: an existing one is aborted and given up to a second
            // to finish before restarting.
            if (_threadRunning)
            {
                StopPoll();
                _pollingThread.Join(1000);
            }
            _threadRunning = true;
            _pollingThread = new Thread(pollThreadFunc) { IsBackground = true };
            _pollingThread.Start(parameters);
        }

        public void StopPoll()
        {
            try
            {
                 // Throws NullReferenceException if polling never started; it is swallowed and the
                 // flag still cleared.
                 _pollingThread.Abort();
            }
            catch (Exception)
            {
            }
            finally
            {
                _threadRunning = false;
            }
        }


        public void Write(ObservableCollection<Parameter> parameters)
        {
            foreach (var p in parameters)
            {
                p.Value.Value = 255;
                
            }
            // Overwrites the 255 shortly after on a background thread, mimicking a write followed
            // by a read-back.
            Read(parameters);
        }

        public void StartContinuousWrite(ObservableCollection<Parameter> parameters)
        {
        }

        public void StopContinuousWrite()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
