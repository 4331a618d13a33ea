/*
 * Serves register reads and writes from an XML file of serialized parameters instead of a live
 * link. Open deserializes the file into an in-memory list and raises the open status event. Read
 * and Write find entries by their Address text and convert values to and from strings. Close
 * optionally serializes the list back to the same file. Open must run before any read or write,
 * since the list is null until then, and activity events are raised per value so listeners see
 * traffic.
 */
using System;
using System.Linq;
using System.Windows;
using BACDoor.Datalogging;

namespace BACDoor
{
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Serialization;

    using SerializableParameter = BACDoor.ParameterController.SerializableParameter;

    /// <summary>
    /// Not the full communication singleton; used for parameter read/write from a file
    /// </summary>
    internal class ParameterFileCommunicationSingleton : AbstractCommunicationSingleton
    {
        /// <summary>
        /// Entries loaded by Open; each entry holds Address and Value as strings, which are parsed
        /// again on every access.
        /// </summary>
        List<SerializableParameter> analysisList;

        /// <summary>
        /// Kept from Open so that Close saves back to the same file.
        /// </summary>
        private string Filename;

        public override void DisableDatalog()
        {
        }

        public override void EnableDatalog()
        {
        }

        /// <summary>
        /// The second and third arguments are ignored. A missing file or invalid XML throws before
        /// IsOpen is set, so no open event is raised.
        /// </summary>
        public override void Open(string filename, string notUsed, string notused)
        {
            this.Filename = filename;
            // read it in
            XmlSerializer serializer = new XmlSerializer(typeof(List<SerializableParameter>));
            using (StreamReader stream = new StreamReader(filename))
            {
                this.analysisList = (List<SerializableParameter>)serializer.Deserialize(stream);
            }

            this.IsOpen = true;
            OnOpenStatusChanged(this, new CommunicationStatusEventArgs { IsOpen = true });
        }

        public override void Close()
        {
            // save the options file
            if (MessageBox.Show(
                "Do you want to save your changes to this file?",
                "Question",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<SerializableParameter>));

                if (string.IsNullOrEmpty(this.Filename))
                {
                    return;
                }

                using (StreamWriter stream = new StreamWriter(this.Filename))
                {
                    serializer.Serialize(stream, this.analysisList);
                }
            }

            // Reached after a No answer or after saving; IsOpen is cleared and listeners are told
            // the link closed.
            this.IsOpen = false;
            OnOpenStatusChanged(this, new CommunicationStatusEventArgs { IsOpen = false });
        }

        /// <summary>
        /// For a file, a single write is the same as Write.
        /// </summary>
        public override void WriteOnce(ushort start, ushort register, short[] value)
        {
            this.Write(start, register, value);
        }

        /// <summary>
        /// Read from the list
        /// </summary>
        /// <param name="start">Starting address</param>
        /// <param name="registers">Number of registers to read.</param>
        /// <param name="value">Read values</param>
        public override void Read(ushort start, ushort registers, short[] value)
        {
            // Addresses are parsed as numbers for every entry, so one unparsable address throws.
            // Each match goes to the slot of its address; a slot with no entry reads 0.
            Array.Clear(value, 0, value.Length);
            foreach (var f in this.analysisList.Where(
                g => double.Parse(g.Address) >= start && double.Parse(g.Address) < start + registers))
            {
                // E.g. with start 100 and registers 3, an entry at address 101 with value 7 sets
                // value[1] = 7. short.Parse throws if the Value text is not a 16-bit integer.
                value[(int)double.Parse(f.Address) - start] = short.Parse(f.Value);
            }

            // Two events are raised per slot, receive then transmit, and each carries the low byte
            // of the value.
            if (CommunicationActivityEvent != null)
            {
                foreach (var v in value)
                {
                    CommunicationActivityEvent(this, new CommunicationActivityEventArgs { commByte = (byte)v, txByte = false });
                    CommunicationActivityEvent(this, new CommunicationActivityEventArgs { commByte = (byte)v, txByte = true });
                }
            }
        }

        /// <summary>
        /// Write values
        /// </summary>
        /// <param name="start">Starting address</param>
        /// <param name="register">Number of registers to write</param>
        /// <param name="value">Values to write</param>
        public override void Write(ushort start, ushort register, short[] value)
        {
            // register is always 1
            foreach (var val in value)
            {
                // Each value is looked up at start itself, not at start plus its index. Addresses
                // must parse as short here, so a decimal text that Read accepts throws.
                // SingleOrDefault throws if two entries share the address.
                var p = this.analysisList.SingleOrDefault(g => short.Parse(g.Address) == start);
                // An address not in the file is skipped, but the activity events below still fire.
                if (p != null)
                {
                    p.Value = val.ToString();
                }

                if (CommunicationActivityEvent != null)
                {
                    // Write reports transmit before receive, the reverse of Read's order.
                    CommunicationActivityEvent(this, new CommunicationActivityEventArgs { commByte = (byte)val, txByte = true });
                    CommunicationActivityEvent(this, new CommunicationActivityEventArgs { commByte = (byte)val, txByte = false });
                }
            }
        }

        /// <summary>
        /// The wait time is ignored, since the file list is updated within the call.
        /// </summary>
        public override void WriteAndBlock(ushort start, ushort register, short[] value, ushort millisec)
        {
            this.Write(start, register, value);
        }

        public override void Sniff()
        {
        }

        public override void StopDataLog()
        {
        }

        public override void StartDataLog()
        {
        }
    }
}
