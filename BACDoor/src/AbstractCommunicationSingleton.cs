/*
 * Defines the shared base for device links. Derived classes supply opening, closing, register
 * reads and writes, and datalogging. The base keeps the open, locked and scan-rate state, which
 * raises change notifications for bound views. WriteParameterFile builds on the abstract Write: it
 * reads a serialized list of address/value pairs from XML and writes each pair as one register.
 * Open-status changes go through a static helper to CommunicationSingleton.OpenStatusChanged, so
 * listeners hear when any derived link opens or closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using SerializableParameter = BACDoor.ParameterController.SerializableParameter;
using System.Xml.Serialization;

namespace BACDoor {
    public abstract class AbstractCommunicationSingleton : INotifyPropertyChanged, global::Datalogging.ISniffable, Datalogging.IDataloggable {

        public Action<global::Datalogging.ModbusLogTriplet> DatalogOutputDelegate;

        public abstract void DisableDatalog();
        public abstract void EnableDatalog();
        public abstract void Open(string port, string baud, string address);
        public abstract void Close();
        public abstract void WriteOnce(ushort start, ushort register, short[] value);
        public abstract void Read(ushort start, ushort registers, short[] value);
        public abstract void Write(ushort start, ushort register, short[] value);
        public abstract void WriteAndBlock(ushort start, ushort register, short[] value, ushort millisec);
        
        public byte Address { get; set; }
        /// <summary>
        /// Static, so one set of handlers is shared by every link instance. The CAN link raises it
        /// for each traffic event reported by its library.
        /// </summary>
        public static EventHandler CommunicationActivityEvent { get; set; }
        public EventHandler CommunicationTransactionEvent { get; set; }
        public EventHandler CommunicationErrorEvent { get; set; }

        /// <summary>
        /// Stops at the first Write that throws, or at the first Address that fails to parse, and
        /// returns false. Parameters written before that point stay written. A missing file,
        /// unreadable XML or a Value outside short range throws instead, because those steps sit
        /// outside the try.
        /// </summary>
        public bool WriteParameterFile(string path) {
            var reader = new XmlSerializer(typeof(List<SerializableParameter>));
            List<SerializableParameter> parameters;
            using (var file = new StreamReader(path))
                parameters = (List<SerializableParameter>)reader.Deserialize(file);
            // One single-element buffer is reused for every parameter, since each write sends
            // exactly one register.
            var io = new short[1];
            foreach (var p in parameters) {
                io[0] = short.Parse(p.Value);
                try {
                    Write(ushort.Parse(p.Address), 1, io);
                } catch {
                    return false;
                }
            }
            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public bool IsDatalogActive { get; set; }
        public abstract void Sniff();
        public abstract void StopDataLog();
        public abstract void StartDataLog();

        private string _scanRate;
        public string ScanRate {
            get {
                return _scanRate;
            }
            set {
                // Each setter returns early on an equal value, so PropertyChanged fires only on a
                // real change and bindings are not refreshed needlessly.
                if (_scanRate == value)
                    return;
                _scanRate = value;
                notifyPropertyChanged("ScanRate");
            }
        }

        private bool _isLocked;
        public bool IsLocked {
            get {
                return _isLocked;
            }
            set {
                if (_isLocked == value)
                    return;
                _isLocked = value;
                notifyPropertyChanged("IsLocked");
            }
        }

        private bool _isOpen;
        public bool IsOpen {
            get {
                return _isOpen;
            }
            set {
                if (value == _isOpen)
                    return;
                _isOpen = value;
                notifyPropertyChanged("IsOpen");
            }
        }
        private void notifyPropertyChanged(string info) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }

        /// <summary>
        /// Static so derived classes can raise the shared open-status event. Callers pass the link
        /// itself as the sender.
        /// </summary>
        protected static void OnOpenStatusChanged(object sender, EventArgs e) {
            CommunicationSingleton.OpenStatusChanged?.Invoke(sender, e);
        }
    }
}
