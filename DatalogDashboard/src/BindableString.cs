/*
 * Wraps one string in a settable property so XmlSerializer can fill it as a list item.
 */
namespace DatalogDashboard
{
    public class BindableString
    {
        public string Value { get; set; }
    }
}
