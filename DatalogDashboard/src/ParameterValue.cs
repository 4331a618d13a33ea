/*
 * Holds one parameter's raw integer reading and node address, with change notification. It also
 * exposes the reading divided by a scale factor parsed once at construction.
 */
using System.ComponentModel;

namespace DatalogDashboard
{
    public class ParameterValue : INotifyPropertyChanged
    {
        private int rawValue;

        public ParameterValue()
            : this("1")
        {
        }

        /// <summary>
        /// Scale text that is not a number falls back to 1.0, and the parameterless constructor
        /// passes "1".
        /// </summary>
        public ParameterValue(string scale)
        {
            try
            {
                this.scale = double.TryParse(scale, out var s) ? s : 1.0;
            }
            catch
            {
                this.scale = 1.0;
            }
        }

        /// <summary>
        /// Reading divides the raw value by the scale, and writing multiplies and truncates toward
        /// zero. With scale 10, a raw 250 reads as 25.0, and writing 2.57 stores (int)25.7 = 25.
        /// </summary>
        public double ScaledValue
        {
            get { return Value / scale; }
            set { Value = (int) (scale * value); }
        }

        private readonly double scale;

        private int nodeAddress;

        public int NodeAddress
        {
            get => nodeAddress;

            set
            {
                if (nodeAddress == value)
                {
                    return;
                }

                nodeAddress = value;
                NotifyPropertyChanged("NodeAddress");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public int Value
        {
            get => rawValue;

            // Setting the same value raises nothing. A change notifies every name derived from the
            // raw value, so ScaledValue bindings refresh too.
            set
            {
                if (rawValue == value)
                {
                    return;
                }

                rawValue = value;
                NotifyPropertyChanged("ScaledValue");
                NotifyPropertyChanged("Value");
                NotifyPropertyChanged("Bits");
            }
        }

        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
