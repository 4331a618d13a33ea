namespace Datalogging
{
    /// <summary>
    /// What the log needs to know of one register: its name, the scale its raw value is divided
    /// by, and its units.
    /// </summary>
    public class ParameterDescriptionLookup
    {
        public int Address { get; set; }
        public string Name { get; set; }
        public double Scale { get; set; }
        public string Units { get; set; }
    }
}
