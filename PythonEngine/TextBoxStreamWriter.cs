using System.IO;
using System.Text;

namespace PythonEngine
{
    /// <summary>
    /// A writer that keeps the scripts' output as text. Programs derive from it to show the text
    /// in their own box.
    /// </summary>
    public class TextBoxStreamWriter : TextWriter
    {
        private readonly StringBuilder _text = new StringBuilder();

        public override void Write(char value)
        {
            _text.Append(value);
        }

        public override Encoding Encoding => Encoding.UTF8;

        public virtual string GetText()
        {
            return _text.ToString();
        }

        public virtual string ClearText()
        {
            _text.Clear();
            return "";
        }
    }
}
