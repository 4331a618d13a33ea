#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;

#endregion

namespace BACDoor
{
    /// <summary>
    /// Reads and writes each parameter as one Modbus register through the shared communication
    /// object, with separate poll and watchdog threads.
    /// </summary>
    internal class NetworkParameterValueUpdater : IParameterValueUpdater
    {
        public NetworkParameterValueUpdater()
        {
            // Default poll interval of one second between full read passes.
            UpdateRateInMs = 1000;
        }

        private bool _updating;
        private Thread _updatingThread;
        private Thread _watchDogWriteThread;
        private bool _updateThreadRunning;
        private bool _watchdogWriteThreadRunning;

        public int UpdateRateInMs { get; set; }

        private void notifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(info));
        }


        public bool Updating
        {
            get { return _updating; }
            set
            {
                _updating = value;
                notifyPropertyChanged("Updating");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;




        private void watchdogWriteAction(object obj)
        {
            //need to materialize the list to make sure that we don't get an exception about
            //accessing the list outside of it's calling threads context
            List<Parameter> objList = ((IEnumerable<Parameter>)obj).ToList();
            try
            {
                // Writes every parameter once per 100 ms until StopContinuousWrite clears the
                // flag.
                while (_watchdogWriteThreadRunning)
                {
                    Thread.Sleep(TimeSpan.FromMilliseconds(100));
                    runWatchdogWriteEngine(objList);
                }
            }
            catch (ThreadAbortException)
            {
                _watchdogWriteThreadRunning = false;
            }
            catch (Exception)
            {
            }
        }

        private void runWatchdogWriteEngine(IEnumerable<Parameter> parameters)
        {
            try
            {
                foreach (var p in parameters)
                {
                    modBusWriteParameter(p);
                    // Adds 256 to each value after writing so the next write differs; the cast to
                    // short in the write keeps only 16 bits, wrapping past 32767.
                    p.Value.Value += 256;
                }

            }
            catch (Exception e)
            {
                // Failures are logged and the pass abandoned; the loop tries again on the next
                // tick.
                LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("RunUpdateEngine Failed: " + e);
            }
        }



        private void updateAction(object obj)
        {
            //need to materialize the list to make sure that we don't get an exception about
            //accessing the list outside of it's calling threads context
            List<Parameter> objList = ((IEnumerable<Parameter>) obj).ToList();
            try
            {
                // A thread that is no longer the poll thread (StartPoll ran again) ends, so two
                // threads never poll side by side.
                while (_updateThreadRunning && _updatingThread == Thread.CurrentThread)
                {
                    // Sleeps before the first read, so the first poll result arrives after
                    // UpdateRateInMs.
                    Thread.Sleep(TimeSpan.FromMilliseconds(UpdateRateInMs));
                    if (_updatingThread == Thread.CurrentThread)
                        runUpdateEngine(objList);
                }
            }
            catch (ThreadAbortException)
            {
                _updateThreadRunning = false;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Any failure, including a closed port, stops the rest of this pass; later parameters wait
        /// for the next pass.
        /// </summary>
        private static void runUpdateEngine(IEnumerable<Parameter> parameters)
        {
            try
            {
                foreach (var p in parameters)
                {
                    modBusReadParameter(p);
                }
            }
            catch (Exception e)
            {
                LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("RunUpdateEngine Failed: " + e);
                return;
            }
        }

        private static void modBusWriteParameter(Parameter p)
        {
            var writevalue = new short[1];
            var communication = CommunicationSingleton.Object();
            if (!communication.IsOpen)
            {
                throw new Exception("Communication Port is Not Open");
            }

            // Read-only parameters are read back instead of written, so the watchdog and Write
            // still refresh them.
            if (!p.Description.Write)
            {
                modBusReadParameter(p);
                return;
            }
            // Value is truncated to 16 bits for the single register.
            writevalue[0] = (short)p.Value.Value;
            communication.Write((ushort)p.Description.Address, 1, writevalue);
            
            
        }

        private static void modBusReadParameter(Parameter p)
        {
            var readvalue = new short[1];
            var communication = CommunicationSingleton.Object();
            if (!communication.IsOpen)
            {
                throw new Exception("Communication Port is Not Open");
            }
            communication.Read((ushort)p.Description.Address, 1, readvalue);
            p.Value.Value = readvalue[0];
            
        }

        public void Read(ObservableCollection<Parameter> parameters)
        {
            foreach (var p in parameters)
            {
                modBusReadParameter(p);
            }
        }

        public void StartPoll(ObservableCollection<Parameter> parameters)
        {
            // The flag must be set before Start so the loop runs at least its first check.
            _updateThreadRunning = true;
            Updating = true;
            _updatingThread = new Thread(updateAction) { IsBackground = true };
            _updatingThread.Start(parameters);
        }

        public void StopPoll()
        {
            try
            {
                Updating = false;
                _updateThreadRunning = false;
                // Waits up to one second, one sleep may be longer, so the thread can still be
                // running when this returns.
                _updatingThread?.Join(1000);
            }
            catch (Exception)
            {
            }
            finally
            {
                _updateThreadRunning = false;
            }
        }

        public void Write(ObservableCollection<Parameter> parameters)
        {
            foreach (var p in parameters)
            {
                modBusWriteParameter(p);
                modBusReadParameter(p);
            }
        }

        public void StartContinuousWrite(ObservableCollection<Parameter> parameters)
        {
            _watchdogWriteThreadRunning = true;
            // A running watchdog thread is reused, keeping its original parameter list; only a new
            // or dead thread takes the given one.
            if (_watchDogWriteThread == null || !_watchDogWriteThread.IsAlive)
            {
                _watchDogWriteThread = new Thread(watchdogWriteAction) { IsBackground = true };
                _watchDogWriteThread.Start(parameters);
            }
        }

        public void StopContinuousWrite()
        {
            try
            {
                _watchdogWriteThreadRunning = false;
                // Throws if continuous write was never started; it is swallowed.
                _watchDogWriteThread.Join(1000);
            }
            catch (Exception)
            {
            }
            finally
            {
                _watchdogWriteThreadRunning = false;
            }
        }
    }
}
