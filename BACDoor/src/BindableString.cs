namespace BACDoor
{
    /// <summary>
    /// Wraps a string in a reference type so it can be bound and edited by reference.
    /// </summary>
    public class BindableString
    {
        public string Value { get; set; }
    }
}
