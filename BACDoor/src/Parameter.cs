/*
 * Parameter pairs a description with a live value, and XmlIgnore keeps the value out of XML
 * serialization. ParameterValue stores a raw integer and a scale parsed at construction, 1.0 when
 * it does not parse. It exposes ScaledValue as raw divided by scale and raises change
 * notifications for ScaledValue, Value and Bits on every raw set.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using SoldaLin;

namespace BACDoor
{
	public class Parameter
	{
		[XmlIgnore]
		public ParameterValue Value { get; set; }

		public ParameterDescription Description { get; set; }
	}

	public class ParameterValue : INotifyPropertyChanged
	{
        public ParameterValue()
            : this("1")
        { }

        public ParameterValue(string scale)
        {
            try
            {
                this.scale = double.TryParse(scale, out var myScale) ? myScale : 1.0;
            }
            catch
            {
                this.scale = 1.0;
            }
        }
        
        public double ScaledValue
        {
            get => Value / scale;
            // With scale 10, setting 2.57 stores (int)25.7 = 25, and reading back gives 2.5; the
            // cast truncates toward zero.
            set => Value = (int) (scale * value);
        }

        public int Value {
            get => rawValue;
            set {
                this.rawValue = value;
                NotifyPropertyChanged("ScaledValue");
                NotifyPropertyChanged("Value");
                NotifyPropertyChanged("Bits");
            }
        }

        private readonly double scale;
		private int rawValue;

        private void NotifyPropertyChanged(string info)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

}
