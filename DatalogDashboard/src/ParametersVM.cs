/*
 * Keeps a bindable list of logged parameters and folds each incoming Modbus triplet into it. A
 * triplet is matched on register address plus node address. A triplet with no match creates a new
 * entry, which is added on the UI dispatcher thread before its node and value are written.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Datalogging;

namespace DatalogDashboard
{
    class ParametersVM : INotifyPropertyChanged
    {
        private ObservableCollection<Parameter> dataloggedParameters = new ObservableCollection<Parameter>();
        public ObservableCollection<Parameter> DataloggedParameters
        {
            get { return dataloggedParameters; }
            set { dataloggedParameters = value; this.NotifyPropertyChanged("DataloggedParameters"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void UpdateParameterValues(ModbusLogTriplet triplet)
        {
            var param = DataloggedParameters.FirstOrDefault(g => g.Description.Address == triplet.Address && g.Value.NodeAddress == triplet.Modbus);
            if (param == null)
            {
                param = new Parameter()
                {
                    Description = new SoldaLin.ParameterDescription { Address = triplet.Address, Name = triplet.Name, Scale = "1"},
                    Value = new ParameterValue()
                };
                // Invoke blocks until the UI thread has added the entry, so the collection bound
                // to the view changes only on that thread.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate {
                    DataloggedParameters.Add(param);
                })); 
            }
            // Set after the add so that the new entry matches the same address and node on the
            // next triplet, rather than a duplicate being created.
            param.Value.NodeAddress = triplet.Modbus;
            param.Value.Value = (int)triplet.Value;
        }

        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }

    public enum AccessEnumeration
    {
        R, W, S
    }

}
