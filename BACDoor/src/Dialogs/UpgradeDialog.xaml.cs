/*
 * Modal dialog code-behind where the upgrade button sets DialogResult to true and cancel sets it
 * to false, which in WPF also closes a window opened with ShowDialog.
 */
using System.Windows;

namespace BACDoor.Dialogs {
    /// <summary>
    /// Interaction logic for UpgradeDialog.xaml
    /// </summary>
    public partial class UpgradeDialog : Window {
        public UpgradeDialog () {
            InitializeComponent();
        }

        void UpgradeButtonClick(object sender, RoutedEventArgs e) {
            DialogResult = true;
        }

        void CancelButtonClick(object sender, RoutedEventArgs e) {
            DialogResult = false;
        }
    }
}
