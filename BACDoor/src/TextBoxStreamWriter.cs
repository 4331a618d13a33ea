/*
 * Extends the PythonEngine writer so that each character goes both to the base writer and to a WPF
 * TextBox. Every TextBox access runs on the box's dispatcher: directly when already on that
 * thread, otherwise through a synchronous Invoke. GetText returns the box contents.
 */
using System.Text;
using System.Windows.Controls;

namespace BACDoor
{
    public class TextBoxStreamWriter:PythonEngine.TextBoxStreamWriter
    {
        public readonly TextBox Output;

        public TextBoxStreamWriter(TextBox output)
        {
            Output= output;
        }

        /// <summary>
        /// Off the UI thread, each character waits on its own Invoke.
        /// </summary>
        public override void Write(char value)
        {
            if (Output.Dispatcher.CheckAccess())
            {
                base.Write(value);
                Output.AppendText(value.ToString());
                return;
            }
            Output.Dispatcher.Invoke(() =>
            {
                base.Write(value);
                Output.AppendText(value.ToString());

            });
        }

        public override Encoding Encoding => System.Text.Encoding.UTF8;

        public override string GetText()
        {
            if (Output.Dispatcher.CheckAccess())
            {
                return Output.Text;
            }
            else return Output.Dispatcher.Invoke(() => Output.Text);
        }
        
        /// <summary>
        /// Empties the box and returns an empty string.
        /// </summary>
        public override string ClearText()
        {
            if (Output.Dispatcher.CheckAccess())
            {
                Output.Text = "";

            }
            Output.Dispatcher.Invoke(() => { Output.Text = ""; });
            return "";
        }
     }
}
