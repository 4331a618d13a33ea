using System.Collections.Generic;
using System.ComponentModel;

namespace BACDoor
{
    /// <summary>
    /// Top-level tab holding nested tabs; enabled by default.
    /// </summary>
    public class OuterTab
    {
        public string Name = "";
        public List<InnerTab> NestedTabs = new List<InnerTab>();

        public OuterTab()
        {
            Enabled = true;
        }
        public bool Enabled { get; set; }

        /// <summary>
        /// Takes the new name from a renamed NamedObservableCollection; other senders are ignored.
        /// </summary>
        public void ChangeTabNameHandler(object sender, PropertyChangedEventArgs e)
        {
            var parameterGroup = sender as NamedObservableCollection<ParameterGroup>;
            if (parameterGroup != null)
                Name = parameterGroup.Name;
        }
    }
}
