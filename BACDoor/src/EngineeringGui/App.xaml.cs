#region

using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BACDoor;


#endregion

namespace EngineeringGui
{
    public partial class App
    {
        /// <summary>
        /// Logs exceptions that reach the dispatcher; the handler leaves e.Handled unset, so WPF's
        /// default handling still runs after logging.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Logging failures are swallowed so the handler itself never throws a second
            // exception.
            try
            {
                LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType)
                    .Error("Exception: " + e.Exception + " has originated from dispatcher: " + e.Dispatcher);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Paired with EnableEditing through the two App styles: losing focus swaps the box back to
        /// the double-click style and stops it taking focus.
        /// </summary>
        public void DisableEditing(object sender, EventArgs e)
        {
            var sourceBox = (TextBox) sender;
            if (sourceBox == null)
            {
                return;
            }
            sourceBox.Focusable = false;
            sourceBox.Style = (Style) FindResource("HiddenTextBoxDisabled");
        }

        /// <summary>
        /// Double-clicking swaps in the style whose LostFocus handler turns editing off again, then
        /// gives the box focus.
        /// </summary>
        public void EnableEditing(object sender, EventArgs e)
        {
            
            var sourceBox = (TextBox) sender;
            if (sourceBox == null)
            {
                return;
            }
            // The style is swapped before Focus() so the LostFocus setter is attached when focus
            // later leaves.
            sourceBox.Style = (Style)FindResource("HiddenTextBoxEnabled");
            sourceBox.Focusable = true;
            sourceBox.Focus();
        }
    }
}
