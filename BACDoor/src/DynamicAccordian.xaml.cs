/*
 * Code-behind for a tabbed parameter view. When the inner tab control loads, it selects the first
 * tab. Each time a ParameterGroup tab is newly selected while the link is open, the group's
 * read-only, saved and temporary parameters are read from the device through a
 * NetworkParameterValueUpdater. Read errors are logged, not rethrown, so a failed refresh leaves
 * the view usable.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace BACDoor {
    /// <summary>
    /// Interaction logic for DynamicAccordian.xaml
    /// </summary>
    public partial class DynamicAccordian  {
        private readonly NetworkParameterValueUpdater Updater = new NetworkParameterValueUpdater();
        public DynamicAccordian() {
            InitializeComponent();
        }

        private void innerTabControl_Loaded(object sender, RoutedEventArgs e) {
            if (innerTabControl.Items.Count > 0)
                innerTabControl.SelectedIndex = 0;
        }
        private void innerTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (!CommunicationSingleton.Object().IsOpen)
                return;
            try {
                foreach (var g in e.AddedItems.OfType<ParameterGroup>()) {
                    Updater.Read(g.ReadOnlyParameters);
                    Updater.Read(g.SaveParameters);
                    Updater.Read(g.TemporaryParameters);
                }
            } catch (Exception ex) {
                LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error(ex.ToString());
            }
        }
    }
}
