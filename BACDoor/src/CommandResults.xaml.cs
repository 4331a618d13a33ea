/*
 * Results window closed by its OK button, which reports a true dialog result.
 */
using System.Windows;

namespace BACDoor
{
    public partial class CommandResults : Window
    {
        public CommandResults ()
        {
            InitializeComponent ();
        }

        private void OkButtonClick (object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close ();
        }
    }
}
