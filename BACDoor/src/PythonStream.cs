/*
 * Decodes each written byte range as UTF-8 and appends it to a TextBox, on the box's dispatcher
 * thread.
 */
using System.IO;
using System.Text;
using System.Windows.Controls;

namespace BACDoor
{
    class PythonStream : MemoryStream
    {
        private readonly TextBox _output;
        public PythonStream(TextBox textbox)
        {
            this._output = textbox;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // A character split across two writes decodes to replacement characters.
            var line = Encoding.UTF8.GetString(buffer, offset, count);
			if (_output.Dispatcher.CheckAccess())
			{
				_output.AppendText(line);
				return;
			}
			_output.Dispatcher.Invoke(() =>
			{
				_output.AppendText(line);

			});
		}

    }
}
