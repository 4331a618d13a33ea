/*
 * Describes one parameter: its address, access rights, name, scale, units, description, bit
 * labels, conversion strings and optional watchdog values, with firmware version and fault
 * indicator written as XML attributes. Two getters shape their values on read: Description expands
 * stored markers into line breaks, and Convert never returns null.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace SoldaLin
{
  public class ParameterDescription
  {
    private String description = null;

    public BitField BitField;
    private ParameterConversion convert = null;  

    [XmlAttribute("FirmwareVersion")]
    public double FirmwareVersion { get; set; }

    [XmlAttribute("FaultIndicator")]
    public bool FaultIndicator { get; set; }

    public WatchdogParameter WatchdogValues { get; set; }

    public int AccessLevel { get; set; }

    public int Address { get; set; }

    public bool Read { get; set; }

    public bool Write { get; set; }

    public String Name { get; set; }

    public String Scale { get; set; }

    public String Units { get; set; }

    public String Website { get; set; }

    public String Description
    {
      get
      {
        // The stored text keeps the "__n__" marker and only this getter expands it, so "a__n__b"
        // reads back as "a", a newline, then "b". A null description stays null.
        return null != description ? description.Replace("__n__", Environment.NewLine) : null;
      }

      set
      {
        description = value;
      }
    }

    public ParameterConversion Convert
    {
      get
      {

        ParameterConversion conversion = convert;

        // With nothing assigned, a new conversion with empty Up and Down is built on every read
        // and is not stored. Changes made to it are kept only if it is assigned back through the
        // setter.
        if (null == conversion)
        {
          conversion = new ParameterConversion();
          conversion.Down = "";
          conversion.Up = "";
        }

        return conversion;
      }

      set
      {
        convert = value;
      }
    }
  }

  public class ParameterConversion
  {
    public string Up
    {
      get;
      set;
    }

    public string Down
    {
      get;
      set;
    }
  }

  public class BitField : System.Collections.Generic.List<string>
  {
    public BitField()
     : base()
    {
    }
  }
}
