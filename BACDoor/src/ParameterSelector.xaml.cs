using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace BACDoor
{
    /// <summary>
    /// Interaction logic for ParameterSelector.xaml
    /// </summary>
    public partial class ParameterSelector : Window
    {
        /// <summary>
        /// Gets the selected parameters
        /// </summary>
        public List<SoldaLin.ParameterDescription> SelectedParameters { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ParameterSelector()
        {
            this.InitializeComponent();
            // The list starts empty, so a caller reading it after the dialog closes without a
            // choice gets an empty list rather than null.
            this.SelectedParameters = new List<SoldaLin.ParameterDescription>();
        }

        /// <summary>
        /// Handle the address label double click event
        /// </summary>
        private void Address_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var label = sender as Label;
            if (label == null)
            {
                return;
            }

            // The label's Content binding is the only route back to the row's data object, so an
            // unbound label is ignored.
            var binding = BindingOperations.GetBindingExpression(label, Label.ContentProperty);
            if (binding == null)
            {
                return;
            }

            // The cast assumes the row item is a ParameterDescription and throws
            // InvalidCastException for any other bound type.
            var item = (SoldaLin.ParameterDescription)binding.DataItem;

            // Add the param and close
            this.SelectedParameters.Clear();
            // A double-click replaces any earlier selection with exactly this one parameter.
            this.SelectedParameters.Add(item);
            // Setting DialogResult to true closes a window opened with ShowDialog and makes that
            // call return true.
            this.DialogResult = true;
        }

        /// <summary>
        /// Find the entry that starts with the pressed letter
        /// </summary>
        private void GridView_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var gridView = sender as ListView;
            if (gridView == null)
            {
                return;
            }

            // Only a-z
            if (System.Windows.Input.Key.A > e.Key || System.Windows.Input.Key.Z < e.Key)
            {
                return;
            }

            // Get data
            var listData = this.DataContext as IOrderedEnumerable<SoldaLin.ParameterDescription>;
            // Only an ordered sequence set as DataContext is searched, so any other DataContext
            // makes the key press do nothing.
            if (listData == null)
            {
                return;
            }

            // Search
            var selected = listData.FirstOrDefault(d => d.Name.ToLower()[0] == e.Key.ToString().ToLower()[0]);
            // Matching is on the lowercased first character, so Key.B gives "B", then 'b', and
            // matches a name such as "bias". The match is only scrolled into view, and the
            // selection does not change.
            if (selected == null)
            {
                return;
            }

            // Set index
            gridView.ScrollIntoView(selected);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.SelectedParameters.Clear();
            // The items are copied in the order the ListView reports them. The `as` cast adds null
            // for any item that is not a ParameterDescription.
            foreach (var item in this.listView.SelectedItems)
            {
                this.SelectedParameters.Add(item as SoldaLin.ParameterDescription);
            }

            // The dialog is confirmed even when nothing is selected, which leaves
            // SelectedParameters empty.
            this.DialogResult = true;
        }
    }
}
