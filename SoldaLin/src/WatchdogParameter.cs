/*
 * Holds a watchdog's on and off values and an enabled flag that raises PropertyChanged only when
 * its value actually changes. The flag is excluded from XML serialization.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace SoldaLin
{
  public class WatchdogParameter : INotifyPropertyChanged
  {
    private bool enabled = false;

    public event PropertyChangedEventHandler PropertyChanged;

    [XmlIgnore]
    public bool Enabled
    {
      get { return enabled; }
      set
      {
        // Assigning the current value returns here, so no event fires.
        if (value == enabled)
        {
          return;
        }

        enabled = value;
        NotifyPropertyChanged("Enabled");
      }
    }

    public short OnValue { get; set; }

    public short OffValue { get; set; }

    private void NotifyPropertyChanged(string info)
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(info));
      }
    }
  }
}
