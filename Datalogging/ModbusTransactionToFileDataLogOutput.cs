/*
 * Writes polled Modbus register values as semicolon-separated lines to a CSV file beside the
 * executable. OutputLogValues first collects incoming values in a backlog until it holds at least
 * 300 entries. On the next call SetupMailboxes turns that backlog into one mailbox per controller
 * and register, writes the header, and the backlog is set to null for good. Every call after that
 * adds new values to known mailboxes, and DumpMailBoxes writes one line, no more often than
 * scanRate allows, passing each written value to MailboxDelegate. The writer is static, so all
 * instances share one file handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BACDoor.Datalogging;

namespace Datalogging
{
    public class ModbusTransactionToFileDataLogOutput:IModbusTransactionDataLogOutput, IDisposable
    {
        /// <summary>
        /// Static, so a writer opened by one instance is seen, and may be closed, by every other
        /// instance.
        /// </summary>
        private static TextWriter tw;
        private FileInfo logFile;
        public Action<string, TextWriter> OutputDelegate { get; set; }
        /// <summary>
        /// Receives each value written to the log, named from the lookup.
        /// </summary>
        public Action<ModbusLogTriplet> MailboxDelegate { get; set; }
        private readonly double scanRate;
        private List<ModbusLogTriplet> backlog=new List<ModbusLogTriplet>();
        private readonly Dictionary<string, List<ModbusLogTriplet>> mailBoxes=new Dictionary<string, List<ModbusLogTriplet>>();
        private readonly List<ParameterDescriptionLookup> plookup;

        private DateTime BaseLogTime;
        private DateTime lastWrite;

        /// <summary>
        /// Leaves OutputDelegate null, so a file is created but no header or data lines are written
        /// to it.
        /// </summary>
        public ModbusTransactionToFileDataLogOutput() { }
        public ModbusTransactionToFileDataLogOutput(List<ParameterDescriptionLookup> lookup):this(lookup,0.0)
        {
             
        }

        public ModbusTransactionToFileDataLogOutput(List<ParameterDescriptionLookup> lookup, double scanrate)
        {
            plookup = lookup;
            scanRate = scanrate;
            OutputDelegate = DumpMailBoxLine;
        }


        public void Dispose()
        {
            if (tw != null)
                tw.Close();
        }

        public void Close()
        {
            if (tw == null)
                return;
            tw.Flush();
             tw.Close();
           
        }

        public void OutputLogValues(int modBusAddress, Dictionary<short, double> addressValueDict, DateTime dtNow)
        {
            // The first call, while the backlog is still empty, closes any writer left open and
            // starts a fresh file.
            if (tw != null)
                if (backlog != null)
                    if (backlog.Count == 0)
                    {
                        tw.Close();
                        tw = null;
                    }

            if (tw == null)
            {
                
                    // The name carries the time to the second, so a second start within the same
                    // second appends to the existing file.
                    logFile = new FileInfo(
                        Path.GetDirectoryName(Application.ExecutablePath)+"\\Ventrix_Datalog_" + DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss")+".csv");
                if (!logFile.Exists)
                    tw = logFile.CreateText();
                else
                    tw = logFile.AppendText();
            }

            // Column set discovery: only registers seen in the first 300 values get a column
            // later.
            if (backlog!=null&&backlog.Count < 300)
            {
                    foreach (var d in addressValueDict)
                    {
                        
                        backlog.Add(new ModbusLogTriplet()
                        {
                            Address = d.Key,
                            Value = GetScaledValue(d),
                            Modbus = modBusAddress,
                            DateTime = dtNow
                        });
                    }
            }
            else if (backlog!=null)
            {
                // The values passed on this call are not stored; they only trigger the switch to
                // mailbox mode.
                SetupMailboxes();
                backlog = null;
                // Keeps only the newest entry per mailbox, since SetupMailboxes sorted each list
                // by time.
                foreach (var kvp in mailBoxes)
                {
                    //burn off double backlog
                    while (kvp.Value.Count > 1)
                        kvp.Value.RemoveAt(0);
                }

            }
            else
            {
                foreach (var d in addressValueDict)
                {
                    // Registers that first appear after setup have no mailbox and are dropped.
                    if (mailBoxes.ContainsKey(modBusAddress + ";" + d.Key))
                    {
                        var value = GetScaledValue(d);
                        mailBoxes[modBusAddress + ";" + d.Key].Add(new ModbusLogTriplet() { Address = d.Key,DateTime = dtNow,Modbus = modBusAddress,Value = value});
                    }
                }
                DumpMailBoxes(dtNow);
            }
        }

        /// <summary>
        /// Divides by the Scale of the first lookup entry with the same register address, whatever
        /// the controller; for example a raw 250 with Scale 10 logs 25, and an address with no
        /// lookup entry is logged unchanged.
        /// </summary>
        private double GetScaledValue(KeyValuePair<short, double> d)
        {
            ParameterDescriptionLookup sel = null;
            if (plookup != null)
                sel = plookup.FirstOrDefault(g => g.Address == d.Key);

            double val;
                if (sel != null) 
                    val = d.Value/sel.Scale;
                else
                    val = d.Value;
            return val;
        }

        /// <summary>
        /// The lookup's name for the register, or the address as text where the lookup has none.
        /// </summary>
        private string GetName(int address)
        {
            var sel = plookup?.FirstOrDefault(g => g.Address == address);
            return string.IsNullOrEmpty(sel?.Name) ? address.ToString() : sel.Name;
        }

        private void DumpMailBoxLine(string line, TextWriter writer)
        {
            writer.WriteLine(line);
            writer.Flush();
        }

        /// <summary>
        /// Each mailbox holds its previous value plus any new ones, so Value[0] is the oldest; a
        /// register not updated on this call repeats its last value.
        /// </summary>
        void DumpMailBoxes(DateTime now)
        {
            StringBuilder sb=new StringBuilder();
            // Seconds since the header was written: 25,000,000 ticks gives 2.5.
            sb.Append((now-BaseLogTime).Ticks/10000000d);
            sb.Append(";");
            var logged = new List<ModbusLogTriplet>();
            // Same string order as the header, so values line up under their columns; "1;10" comes
            // before "1;2".
            foreach (var kvp in mailBoxes.OrderBy(g=>g.Key))
            {
                logged.Add(kvp.Value[0]);
                sb.Append(kvp.Value[0].Value);
                sb.Append(";");
                // Trimming runs even when the line below is skipped, so throttled calls drop
                // values instead of queuing them.
                while(kvp.Value.Count>1)
                    kvp.Value.RemoveAt(0);

            }
            if (OutputDelegate != null)
                if (DateTime.Now >= lastWrite + TimeSpan.FromMilliseconds(scanRate))
                {
                    // Drops the trailing separator so the line has exactly one field per header
                    // column.
                    OutputDelegate.Invoke(sb.ToString().TrimEnd(';'), tw);
                    foreach (var triplet in logged)
                    {
                        triplet.Name = GetName(triplet.Address);
                        MailboxDelegate?.Invoke(triplet);
                    }
                    lastWrite = DateTime.Now;
                }
                    
        }

        /// <summary>
        /// Builds a key of controller and register for each distinct pair in the backlog, copying
        /// that pair's entries in time order.
        /// </summary>
        void SetupMailboxes()
        {
            var modbuses = backlog.Select(g => g.Modbus).Distinct();
            foreach (var modbus in modbuses)
            {
                var addresses = backlog.Where(g => g.Modbus == modbus).Select(g => g.Address).Distinct();
                foreach (var addr in addresses)
                {
                    mailBoxes[modbus + ";" + addr] = new List<ModbusLogTriplet>();
                    mailBoxes[modbus + ";" + addr].AddRange(backlog.Where(g => g.Address == addr && g.Modbus == modbus).OrderBy(g => g.DateTime));
                }

            }
            backlog.Clear();
            //write file header
            {
                StringBuilder sb = new StringBuilder();
                // The column label reads C=> controller then R=> register name/units, with
                // semicolons in names or units replaced by underscores so they cannot split a
                // column.
                sb.Append("Time (s)");
                //key is modbus+";"+addr
                //columns are written in key order, the same order as the data lines
                foreach (var kvp in mailBoxes.OrderBy(g=>g.Key))
                {
                    sb.Append(";");
                    var keyParts = kvp.Key.Split(';');
                    sb.Append("C=>"); //Modbus Control Node Adress
                    sb.Append(keyParts[0] ?? "unknown");
                    sb.Append(" ");
                    sb.Append("R=>"); //Modbus register
                    if (plookup != null)
                    {
                        int address;
                        if (int.TryParse(keyParts[1], out address))
                        {
                            var pfind = plookup.FirstOrDefault(g => g.Address == address);
                            if (pfind != null)
                            {
                                {                                
                                    if (!string.IsNullOrEmpty(pfind.Name))
                                        sb.Append(pfind.Name.Replace(";","_"));
                                    else
                                        sb.Append(pfind.Address.ToString().Replace(";","_"));
                                    sb.Append("/");
                                    if (!string.IsNullOrEmpty(pfind.Units))
                                        sb.Append(pfind.Units.Replace(";","_"));
                                    else
                                        sb.Append("none");
                                }
                            }
                            else
                            {
                                sb.Append(keyParts[1]);
                            }
                        }
                        else
                        {
                            sb.Append(keyParts[1] ?? "unknown");
                        }
                    }
                    else
                    {
                        sb.Append(keyParts[1] ?? "unknown");
                    }

                }
                // The time column of every later line is measured from this moment.
                BaseLogTime=DateTime.Now;
                if (OutputDelegate != null)
                {
                    // A first line of sep=; tells Excel to split columns on semicolons.
                    OutputDelegate.Invoke("sep=;", tw);
                    OutputDelegate.Invoke(sb.ToString(), tw);
                }
                    

            }
                
        }


    }

    /// <summary>
    /// One sampled register value; Name is set only when the value is passed to MailboxDelegate.
    /// </summary>
    public class ModbusLogTriplet
    {
        public string Name { get; set; }
        public int Address { get; set; }
        public int Modbus { get; set; }
        public double Value { get; set; }
        public DateTime DateTime { get; set; }
    }
}
