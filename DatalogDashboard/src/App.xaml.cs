using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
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
            TextBox feedbackText = (TextBox) sender;
            if (feedbackText == null)
            {
                return;
            }

            feedbackText.Focusable = false;
            feedbackText.Style = (Style) FindResource("HiddenTextBoxDisabled");
        }

        public void EnableEditing(object sender, EventArgs e)
        {
            TextBox feedbackText = (TextBox) sender;
            if (feedbackText == null)
            {
                return;
            }

            feedbackText.Style = (Style) FindResource("HiddenTextBoxEnabled");
            feedbackText.Focusable = true;
            feedbackText.Focus();
        }
    }
}
