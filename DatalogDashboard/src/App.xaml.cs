/*
 * Code-behind for the application. It holds shared handlers that switch a TextBox between a
 * display style and an editable one by swapping named styles from application resources.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DatalogDashboard
{
    public partial class App : Application
    {
        private void Application_DispatcherUnhandledException(object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
        }

        public void DisableEditing(object sender, EventArgs e)
        {
            TextBox sourceBox = (TextBox) sender;
            if (sourceBox == null)
            {
                return;
            }

            sourceBox.Focusable = false;
            sourceBox.Style = (Style) FindResource("HiddenTextBoxDisabled");
        }

        public void EnableEditing(object sender, EventArgs e)
        {
            TextBox sourceBox = (TextBox) sender;
            if (sourceBox == null)
            {
                return;
            }

            // The style is swapped first. Focusable is set before Focus is called, because WPF
            // gives keyboard focus only to focusable elements.
            sourceBox.Style = (Style) FindResource("HiddenTextBoxEnabled");
            sourceBox.Focusable = true;
            sourceBox.Focus();
        }
    }
}
