using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;

namespace PythonEngine
{
    /// <summary>
    /// Runs Python scripts one after another in one scope that they share, so a variable set by
    /// one script or by AddVariable is seen by the next.
    /// </summary>
    public class PythonEngine
    {
        private readonly ScriptEngine _engine = Python.CreateEngine();
        private readonly ScriptScope _scope;

        /// <summary>
        /// When set, the scripts' printed output is written to this stream.
        /// </summary>
        public static Stream OutputRedirect { get; set; }

        /// <summary>
        /// When set and OutputRedirect is not, the scripts' printed output is written here.
        /// </summary>
        public static TextBoxStreamWriter OutputTextWriterRedirect { get; set; }

        /// <summary>
        /// Raised with the engine after RunScripts has run every script.
        /// </summary>
        public static event Action<object> AllScriptsDone;

        public PythonEngine()
        {
            _scope = _engine.CreateScope();
        }

        public void AddVariable(string name, object value)
        {
            _scope.SetVariable(name, value);
        }

        public void RunScripts(IEnumerable<FileSystemScript> scripts)
        {
            Stream output = OutputRedirect ?? (OutputTextWriterRedirect != null ? new WriterStream(OutputTextWriterRedirect) : null);
            if (output != null)
                _engine.Runtime.IO.SetOutput(output, (TextWriter)OutputTextWriterRedirect ?? new StreamWriter(output));

            foreach (var script in scripts)
                _engine.Execute(script.TestScript ?? "", _scope);

            AllScriptsDone?.Invoke(this);
        }

        /// <summary>
        /// The variable as a number, or defaultValue when the scripts never set it or it is not a
        /// number.
        /// </summary>
        public double GetVariable(string name, double defaultValue)
        {
            return _scope.TryGetVariable(name, out object value) && _engine.Operations.TryConvertTo(value, out double number)
                ? number
                : defaultValue;
        }

        /// <summary>
        /// Hands the output bytes on to a TextWriter as UTF-8 text.
        /// </summary>
        private class WriterStream : MemoryStream
        {
            private readonly TextWriter _writer;

            public WriterStream(TextWriter writer)
            {
                _writer = writer;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                _writer.Write(Encoding.UTF8.GetString(buffer, offset, count));
            }
        }
    }
}
