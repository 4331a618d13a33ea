using System.IO;
using System.Linq;
using System.Security;

namespace LibraryTests
{
    // Writes .ehx files in the form EHXDecoder reads: the outer record carrying the ehx-data text.
    static class EhxFiles
    {
        public static string Inner(string target, string[] hexLines)
        {
            return "<ehx-data><target>" + target + "</target><sector-mask>FF</sector-mask><targetconf/><keys/><hex>"
                + string.Concat(hexLines.Select(l => "<line>" + l + "</line>")) + "</hex></ehx-data>";
        }

        public static string Write(string target, string[] hexLines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<ehx><DecodedData>" + SecurityElement.Escape(Inner(target, hexLines)) + "</DecodedData></ehx>");
            return path;
        }
    }
}
