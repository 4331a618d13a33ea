using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using PythonEngine;
using SoldaLin;
using Xunit;
using Engine = PythonEngine.PythonEngine;

namespace LibraryTests
{
    public class PythonEngineTests
    {
        [Fact]
        public void ConversionScriptsRunInOrderInOneScope()
        {
            // Two descriptions for the same address, with different firmware versions. Their
            // scripts must run in list order.
            var descriptions = (List<ParameterDescription>)new XmlSerializer(typeof(List<ParameterDescription>)).Deserialize(new StringReader(
                "<ArrayOfParameterDescription>" +
                "<ParameterDescription FirmwareVersion='2'><Address>3</Address><Convert><Up>value = value * 2</Up></Convert></ParameterDescription>" +
                "<ParameterDescription FirmwareVersion='3'><Address>3</Address><Convert><Up>value = value + 1</Up></Convert></ParameterDescription>" +
                "</ArrayOfParameterDescription>"));
            var engine = new Engine();
            var done = new List<object>();
            Action<object> onDone = done.Add;
            // AllScriptsDone is static, so it is removed in finally and this list hears no other
            // test's engine.
            Engine.AllScriptsDone += onDone;
            try
            {
                engine.AddVariable("value", (short)20);
                // Both scripts share one scope: 20 × 2 = 40, then 40 + 1 = 41. The reverse order
                // would give (20 + 1) × 2 = 42.
                engine.RunScripts(descriptions.Select(p => new FileSystemScript { TestScript = p.Convert.Up }));
            }
            finally
            {
                Engine.AllScriptsDone -= onDone;
            }

            Assert.Same(engine, done.Single());
            Assert.Equal(41, engine.GetVariable("value", double.NaN));
            // A variable the scripts never set gives the default.
            Assert.Equal(-1, engine.GetVariable("never_set", -1));
        }

        [Fact]
        public void PrintOutputReachesTheWriterAndTextVariablesGiveTheDefault()
        {
            var writer = new TextBoxStreamWriter();
            // The redirect is static, so it is reset in finally.
            Engine.OutputTextWriterRedirect = writer;
            try
            {
                var engine = new Engine();
                engine.RunScripts(new[] { new FileSystemScript { TestScript = "name = 'volts'\nprint('converted', 3 * 4)" } });
                // print joins its arguments with a space, so 3 * 4 shows as "converted 12".
                Assert.Equal("converted 12", writer.GetText().Trim());
                // name holds text, which does not convert to int, so the default 7 comes back.
                Assert.Equal(7, engine.GetVariable("name", 7));
            }
            finally
            {
                Engine.OutputTextWriterRedirect = null;
            }
        }
    }
}
