/*
 * Selects and hands out the communication backend for the current protocol, and implements that
 * backend over a Modbus library for the Modbus case. The protocol comes from app settings at type
 * initialization: Mock, then CAN, then Modbus. AnalysisMode can swap it for Analysis and later
 * restore it. Object() returns the instance for the current protocol and moves the transaction and
 * error handlers and the node address from the previous instance to it. Bus reads and writes share
 * one static lock and retry up to three times, raising CommunicationTransactionEvent when one
 * succeeds. Datalogging routes the activity and error events into a transaction tracker and
 * logger, and StartDataLog and StopDataLog start and stop a sniffer thread around them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO.Ports;
using System.Threading;
using BACDoor.Datalogging;

namespace BACDoor
{
    /// <summary>
    /// Implements the communication singleton (CAN and Modbus).
    /// </summary>
    public class CommunicationSingleton : AbstractCommunicationSingleton, IDisposable
    {
        /// <summary>
        /// Static, so Object() and every read and write helper of every instance take the same
        /// lock, and protocol switches and bus transactions cannot overlap.
        /// </summary>
        private static readonly object _locker = new object();

        /// <summary>
        /// Evaluated once when the type initializes, matching "true" in any case. Mock wins when
        /// both settings are true, and anything else gives Modbus. The field is public and
        /// writable, and Object() reads it on every call.
        /// </summary>
        public static CommunicationProtocolEnum CommunicationProtocol = string.Compare(
            ConfigurationManager.AppSettings[@"EnableMockCommunicationObject"], @"true",
            StringComparison.OrdinalIgnoreCase) == 0
            ? CommunicationProtocolEnum.Mock
            : string.Compare(ConfigurationManager.AppSettings[@"EnableCANCommunicationObject"], @"true",
                StringComparison.OrdinalIgnoreCase) == 0
                ? CommunicationProtocolEnum.CAN
                : CommunicationProtocolEnum.Modbus;

        /// <summary>
        /// One instance per protocol, created when the type initializes. The Modbus entry runs this
        /// class's constructor, which creates the bus and subscribes to it. Object() reuses these
        /// instances, so each keeps its own state across protocol switches.
        /// </summary>
        private static readonly
            Dictionary<CommunicationProtocolEnum, AbstractCommunicationSingleton>
            _singletons = new Dictionary<CommunicationProtocolEnum,
                AbstractCommunicationSingleton>
            {
                {CommunicationProtocolEnum.Analysis, new ParameterFileCommunicationSingleton()},
                {CommunicationProtocolEnum.Mock, new MockCommunicationSingleton()},
                {CommunicationProtocolEnum.CAN, new CANCommunicationSingleton()},
                {CommunicationProtocolEnum.Modbus, new CommunicationSingleton()}
            };

        /// <summary>
        /// Backing _analysisMode variable.
        /// </summary>
        private static bool _analysisMode;

        /// <summary>
        /// The protocol in use before analysis mode was turned on.
        /// </summary>
        private static CommunicationProtocolEnum _configuredProtocol;

        /// <summary>
        /// Protected, so only this class and its subclasses can construct it; the Modbus entry in
        /// _singletons is where it is created.
        /// </summary>
        protected CommunicationSingleton()
        {
            // _modBus is static, so every construction replaces the bus that all instances of this
            // class use.
            _modBus = new ModBusLib.ModBus();
            _modBus.OpenStatusChanged += modBusOpenStatusChanged;
            _modBus.ModbusCommEvent += modBusModbusCommEvent;
            _modBus.ModbusErrorEvent += modBusModbusErrorEvent;
            // The instance listens to its own lock event, which updateLockStatus raises for the
            // tracker, so IsLocked follows the tracker's sniffer lock state.
            SnifferLockChanged += modBusSnifferLockedChanged;
        }

        public static EventHandler OpenStatusChanged { get; set; }

        /// <summary>
        /// Filled by enableTransactionDatalog; DisableDatalog closes every entry and empties the
        /// list.
        /// </summary>
        private readonly List<IModbusTransactionDataLogOutput> _datalogOutputs =
            new List<IModbusTransactionDataLogOutput>();

        /// <summary>
        /// The instance last returned by Object(). Leaving analysis mode sets it to null, so the
        /// next Object() call moves no handlers or address from the analysis object.
        /// </summary>
        private static AbstractCommunicationSingleton _theObject;

        private static ModBusLib.ModBus _modBus;

        private ModbusCompletedTransactionLogger _logger;

        private RawBytesLogger _rawLogger;

        private DatalogSnifferThread _snifferThread;

        private ModbusTransactionTracker _tracker;

        /// <summary>
        /// Turning it on switches the protocol to Analysis and keeps the configured one. Turning it
        /// off closes and drops the current object and gives the configured protocol back. Setting
        /// it to what it already is changes nothing.
        /// </summary>
        public static bool AnalysisMode
        {
            get => _analysisMode;
            set
            {
                if (!value && _analysisMode)
                {
                    // Closes whatever Object() last returned, which in analysis mode is the
                    // Analysis instance.
                    _theObject?.Close();
                    _theObject = null;
                    CommunicationProtocol = _configuredProtocol;
                }
                else if (value && !_analysisMode)
                {
                    // The else-if only runs on a real off-to-on change, so a repeated true cannot
                    // overwrite the saved protocol with Analysis itself.
                    _configuredProtocol = CommunicationProtocol;
                    CommunicationProtocol = CommunicationProtocolEnum.Analysis;
                }

                _analysisMode = value;
            }
        }

        /// <summary>
        /// Closes only while IsOpen, which the bus open-status event and Close keep current.
        /// </summary>
        public void Dispose()
        {
            if (IsOpen)
                Close();
        }

        private event EventHandler SnifferLockChanged;

        /// <summary>
        /// Forwards the tracker's lock events to SnifferLockChanged, which the constructor routes
        /// to modBusSnifferLockedChanged.
        /// </summary>
        private void updateLockStatus(object sender, EventArgs e)
        {
            SnifferLockChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Transaction logging always starts; raw packet logging is added only when
        /// EnableRawPacketLogging is "true" in any case. Each call adds new subscriptions, and
        /// DisableDatalog is what removes them.
        /// </summary>
        public override void EnableDatalog()
        {
            enableTransactionDatalog();
            if (string.Compare(ConfigurationManager.AppSettings[@"EnableRawPacketLogging"], @"true",
                    StringComparison.OrdinalIgnoreCase) == 0)
                enableRawPacketDatalog();
        }

        private void enableRawPacketDatalog()
        {
            _rawLogger = new RawBytesLogger();
            CommunicationActivityEvent += _rawLogger.HandleModbusCommEvent;
        }

        private void enableTransactionDatalog()
        {
            // The file output is built from the parameter dictionary before the tracker exists and
            // is then shared by the logger and _datalogOutputs.
            var toFileDataLogOutput = CreateFileDataLogOutput(this);

            _tracker = new ModbusTransactionTracker();
            _logger  = new ModbusCompletedTransactionLogger();
            _tracker.SnifferLockChanged += updateLockStatus;
            // Bus activity and errors feed the tracker. The tracker raises
            // ModbusTransactionCompleted for each finished transaction, and the logger writes it
            // through the file output.
            CommunicationActivityEvent  += _tracker.HandleModbusCommEvent;
            CommunicationErrorEvent     += _tracker.HandleModbusErrorEvent;
            _tracker.ModbusTransactionCompleted += _logger
               .HandleModbusTransactionEvent;

            _datalogOutputs.Add(toFileDataLogOutput);

            _logger.AddDataLogger(toFileDataLogOutput);
        }

        /// <summary>
        /// The CSV file output with the dictionary's names, scales and units, handing each logged
        /// value to the link's DatalogOutputDelegate.
        /// </summary>
        internal static global::Datalogging.ModbusTransactionToFileDataLogOutput CreateFileDataLogOutput(
            AbstractCommunicationSingleton link)
        {
            var parameterList =
                new List<global::Datalogging.ParameterDescriptionLookup>();

            foreach (var p in ParameterController.PModel.ParameterDescriptions)
            {
                global::Datalogging.ParameterDescriptionLookup parameter;
                // A scale that does not parse as double falls back to 1, so that parameter is
                // logged unscaled; a Scale of "0.5" gives 0.5.
                if (!double.TryParse(p.Scale, out var scale))
                    parameter = new global::Datalogging.ParameterDescriptionLookup
                    {
                        Address = p.Address,
                        Name    = p.Name,
                        Scale   = 1,
                        Units   = p.Units
                    };
                else
                    parameter = new global::Datalogging.ParameterDescriptionLookup
                    {
                        Address = p.Address,
                        Name    = p.Name,
                        Scale   = scale,
                        Units   = p.Units
                    };

                parameterList.Add(parameter);
            }

            // Object() takes the shared lock and may switch the current instance if the protocol
            // has changed. A numeric ScanRate on that instance becomes the polling rate; otherwise
            // the output is built without one.
            var toFileDataLogOutput = double.TryParse(Object().ScanRate, out var pollingRate)
                ? new global::Datalogging.ModbusTransactionToFileDataLogOutput(parameterList, pollingRate)
                : new global::Datalogging.ModbusTransactionToFileDataLogOutput(parameterList);

            if (link.DatalogOutputDelegate != null)
                toFileDataLogOutput.MailboxDelegate += link.DatalogOutputDelegate;

            return toFileDataLogOutput;
        }

        /// <summary>
        /// Unhooks the tracker and raw logger using the same instances that were subscribed, then
        /// closes and drops every file output. Nulling _tracker and _logger drops the
        /// tracker-to-logger chain with them.
        /// </summary>
        public override void DisableDatalog()
        {
            if (_tracker != null)
            {
                CommunicationErrorEvent    -= _tracker.HandleModbusErrorEvent;
                CommunicationActivityEvent -= _tracker.HandleModbusCommEvent;
            }

            if (_rawLogger != null)
                CommunicationActivityEvent -= _rawLogger.HandleModbusCommEvent;

            _datalogOutputs.ForEach(g => { g.Close(); });

            _datalogOutputs.Clear();

            _tracker = null;
            _logger  = null;
        }

        /// <summary>
        /// Only a CRC failure or a timeout is forwarded, and CRC takes precedence when both are
        /// set. Other error args, or args of another type, raise nothing.
        /// </summary>
        private void modBusModbusErrorEvent(object sender, EventArgs e)
        {
            if (!(e is ModBusLib.ModBusCommErrorArgs ee))
                return;

            if (ee.CRCFail)
                onCommunicationErrorEvent(this, new CommunicationErrorEventArgs
                {
                    Checksum = true
                });
            else if (ee.Timeout)
                onCommunicationErrorEvent(this, new CommunicationErrorEventArgs
                {
                    Timeout = true
                });
        }

        private void onCommunicationErrorEvent(CommunicationSingleton communicationSingleton,
            CommunicationErrorEventArgs communicationErrorEventArgs)
        {
            CommunicationErrorEvent?.Invoke(communicationSingleton, communicationErrorEventArgs);
        }

        private void modBusModbusCommEvent(object sender, EventArgs e)
        {
            // Args of any other type are ignored. The bytes are repackaged as
            // CommunicationActivityEventArgs, the event the tracker and raw logger subscribe to.
            if (!(e is ModBusLib.ModBusCommEventArgs ee))
                return;

            CommunicationActivityEvent?.Invoke(this, new CommunicationActivityEventArgs
            {
                txByte   = ee.txByte,
                commByte = ee.commByte
            });
        }

        private void modBusSnifferLockedChanged(object source, EventArgs e)
        {
            if (e is SnifferLockEventArgs ee)
                IsLocked = ee.IsLocked;
        }

        private void modBusOpenStatusChanged(object source, EventArgs e)
        {
            // A direct cast, so args of any other type throw InvalidCastException. IsOpen is set
            // before the notification, so handlers see the new state.
            var ee = (ModBusLib.ModBusStatusEventArgs) e;

            IsOpen = ee.IsOpen;
            OnOpenStatusChanged(this, new CommunicationStatusEventArgs
            {
                IsOpen = ee.IsOpen
            });
        }

        public override void StopDataLog()
        {
            // Null-safe when StartDataLog never created a thread; the loggers are unhooked after
            // the sniffer stops.
            _snifferThread?.Stop();
            DisableDatalog();
        }

        public override void StartDataLog()
        {
            // A thread is created only while IsDatalogActive is false. It is given the current
            // Object() instance, which need not be this one.
            if (!IsDatalogActive)
            {
                _snifferThread = new DatalogSnifferThread(Object());
                _snifferThread.Start();
            }
        }

        /// <summary>
        /// Frame format is fixed at 8 data bits, no parity, one stop bit. The address argument is
        /// the node address of every later read and write; a non-numeric baud or address throws
        /// FormatException.
        /// </summary>
        public override void Open(string port, string baud, string address)
        {
            // Set before the port opens; an address above 255 throws OverflowException from
            // Convert.ToByte.
            Address = Convert.ToByte(address);
            _modBus.Open(port, Convert.ToInt32(baud), 8, Parity.None,
                StopBits.One);
        }


        /// <summary>
        /// Looks up the instance for CommunicationProtocol and throws ArgumentOutOfRangeException
        /// if the table lacks it. If an instance was handed out before, its transaction and error
        /// handlers and its Address are moved onto the new one. For example, after AnalysisMode
        /// turns on, the next call returns the ParameterFileCommunicationSingleton carrying the
        /// Modbus instance's subscribers and node address.
        /// </summary>
        public static AbstractCommunicationSingleton Object()
        {
            lock (_locker)
            {
                var communicationSingleton = _singletons.ContainsKey(CommunicationProtocol)
                    ? _singletons[CommunicationProtocol]
                    : throw new ArgumentOutOfRangeException();

                if (communicationSingleton == null)
                    return _theObject;

                if (_theObject != null)
                {
                    // When the protocol has not changed, both sides are the same object, so each
                    // handler is removed and re-added there and the subscription set ends up the
                    // same.
                    foreach (var l in _theObject.CommunicationTransactionEvent?.GetInvocationList() ??
                                      new Delegate[0])
                    {
                        _theObject.CommunicationTransactionEvent -= l as EventHandler;
                        communicationSingleton.CommunicationTransactionEvent += l as EventHandler;
                    }

                    foreach (var l in _theObject.CommunicationErrorEvent?.GetInvocationList() ??
                                      new Delegate[0])
                    {
                        _theObject.CommunicationErrorEvent -= l as EventHandler;
                        communicationSingleton.CommunicationErrorEvent += l as EventHandler;
                    }

                    communicationSingleton.Address = _theObject.Address;
                }

                _theObject = communicationSingleton;

                return _theObject;
            }
        }

        /// <summary>
        /// When DisableBlockCommunicationObject is "true", each register is read in its own
        /// transaction. For example, start 100 with registers 3 reads 100, 101 and 102 into
        /// value[0..2]. While the link is closed, a slot gets 0 without bus traffic. value must
        /// hold at least registers entries.
        /// </summary>
        public override void Read(ushort start, ushort registers, short[] value)
        {
            if (string.Compare(ConfigurationManager.AppSettings[@"DisableBlockCommunicationObject"],
                    @"true",
                    StringComparison.OrdinalIgnoreCase) == 0)
            {
                for (var i = 0; i < registers; i++)
                {
                    var t = new short[1];
                    if (IsOpen)
                        readHelper((ushort) (i + start), 1, t);
                    value[i] = t[0];
                }

                return;
            }

            readHelper(start, registers, value);
        }

        /// <summary>
        /// Sends up to three FC3 requests under the shared lock, and the first success raises the
        /// transaction event and returns. After three false results it closes the link outside the
        /// lock and throws CommunicationException naming the start address. Exceptions from SendFc3
        /// are not caught here.
        /// </summary>
        private void readHelper(ushort start, ushort registers, short[] value)
        {
            var retry = 0;

            lock (_locker)
            {
                while (retry < 3)
                {
                    retry++;
                    if (_modBus.SendFc3(Address, start, registers, ref value))
                    {
                        CommunicationTransactionEvent?.Invoke(this,
                            new CommunicationTransactionEventArgs
                            {
                                Address = Address,
                                Start   = start,
                                Registers = registers,
                                Values  = value,
                                IsPacketSetter = false
                            });
                        return;
                    }
                }
            }

            Close();
            throw new CommunicationException("Failed to read parameter at address " + start);
        }

        /// <summary>
        /// One FC16 write of a single register with no retry. The transaction event is raised
        /// whatever SendFc16 returns, and register only appears in that event.
        /// </summary>
        public override void WriteOnce(ushort start, ushort register, short[] value)
        {
            lock (_locker)
            {
                _modBus.SendFc16(Address, start, 1, value);
                CommunicationTransactionEvent?.Invoke(this,
                    new CommunicationTransactionEventArgs
                    {
                        Address = Address,
                        Start   = start,
                        Registers = register,
                        Values  = value,
                        IsPacketSetter = true
                    });
            }
        }

        /// <summary>
        /// Writes a value to a parameter, then reads back the parameter.
        ///
        /// MAY BLOCK the calling thread!
        /// </summary>
        /// <param name="start">First parameter to read/write.</param>
        /// <param name="register">Register count reported with the transaction event.</param>
        /// <param name="value">Value to write.</param>
        /// <param name="millisec">Maximum time to block while reading back.</param>
        /// <exception cref="CommunicationException">thrown if we cannot read
        /// the parameter back in time.</exception>
        public override void WriteAndBlock(ushort start, ushort register, short[] value,
            ushort millisec)
        {
            // The write phase tries up to 3 times; when every write failed it throws instead of
            // reading back.
            var retry = 0;
            var written = false;

            lock (_locker)
            {
                // The write phase tries up to three times and throws, without reading back, when
                // every write failed.
                while (retry < 3)
                {
                    retry++;
                    if (_modBus.SendFc16(Address, start, 1, value))
                    {
                        written = true;
                        CommunicationTransactionEvent?.Invoke(this,
                            new CommunicationTransactionEventArgs
                            {
                                Address = Address,
                                Start   = start,
                                Registers = register,
                                Values  = value,
                                IsPacketSetter = true
                            });
                        break;
                    }
                }

                if (!written)
                    throw new CommunicationException("Failed to write parameter at address " + start);
                retry = 0;

                // The read-back phase tries up to ten times, swallowing exceptions and sleeping
                // millisec / 10 after each failure. For example, 500 gives 50 ms waits, about 500
                // ms in total, and values below 10 give no wait. The lock is held through the
                // sleeps, so other transactions wait, and the read-back raises no transaction
                // event.
                while (retry < 10)
                {
                    retry++;
                    try
                    {
                        if (_modBus.SendFc3(Address, start, 1, ref value))
                            return;
                    }
                    catch
                    {
                    }

                    Thread.Sleep(millisec / 10);
                }

                throw new CommunicationException("Failed to read parameter at address after blocking" +
                                                 start);
            }
        }

        /// <summary>
        /// Same per-register mode as Read. For example, start 10 with register 2 writes value[0] to
        /// 10 and value[1] to 11. While the link is closed, nothing is sent and no error is raised.
        /// </summary>
        public override void Write(ushort start, ushort register, short[] value)
        {
            if (string.Compare(ConfigurationManager.AppSettings[@"DisableBlockCommunicationObject"],
                    @"true",
                    StringComparison.OrdinalIgnoreCase) == 0)
            {
                for (var i = 0; i < register; i++)
                    if (IsOpen)
                        writeHelper((ushort) (i + start), 1, new[] {value[i]});

                return;
            }

            writeHelper(start, register, value);
        }

        /// <summary>
        /// Same three-attempt pattern as readHelper, writing register registers in one FC16
        /// request. After three failures it closes the link and throws.
        /// </summary>
        private void writeHelper(ushort start, ushort register, short[] value)
        {
            var retry = 0;

            lock (_locker)
            {
                while (retry < 3)
                {
                    retry++;
                    if (_modBus.SendFc16(Address, start, register, value))
                    {
                        CommunicationTransactionEvent?.Invoke(this,
                            new CommunicationTransactionEventArgs
                            {
                                Address = Address,
                                Start   = start,
                                Registers = register,
                                Values  = value,
                                IsPacketSetter = true
                            });
                        return;
                    }
                }
            }

            Close();
            throw new CommunicationException("Failed to write parameter at address " + start);
        }


        public override void Close()
        {
            // IsOpen is cleared right away, without waiting for the bus open-status event.
            _modBus.Close();
            IsOpen = false;
        }

        public override void Sniff()
        {
            _modBus.DataSniff();
        }

        /// <summary>
        /// Keys of _singletons; Object() throws for any value not in that table.
        /// </summary>
        public enum CommunicationProtocolEnum
        {
            Analysis,
            Mock,
            CAN,
            Modbus
        }
    }
}
