using System;
using System.IO;
using System.Linq;
using Xunit;
using Decoder = EHXDecoder.EHXDecoder;

namespace LibraryTests
{
    public class EHXDecoderTests
    {
        /// <summary>
        /// An extended-address record, one 16-byte data record and the end-of-file record.
        /// </summary>
        static readonly string[] Lines = { ":020000040000FA", ":10000000000102030405060708090A0B0C0D0E0F78", ":00000001FF" };

        [Fact]
        public void BothOverloadsDecodeTheSameTargetAndHexLines()
        {
            string path = EhxFiles.Write("BAC-7", Lines);
            var fromPath = Decoder.DecodeEHXFile(path);
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read);
            var fromStream = Decoder.DecodeEHXFile(stream);

            Assert.Equal("BAC-7", fromPath.target);
            // EhxFiles always writes the sector mask as FF.
            Assert.Equal("FF", fromPath.sectormask);
            Assert.Equal(Lines, fromPath.hex.DocumentNodes.Select(n => n.InnerText));
            Assert.Equal(fromPath.target, fromStream.target);
            Assert.Equal(Lines, fromStream.hex.DocumentNodes.Select(n => n.InnerText));
            // The stream overload closes the stream it was given.
            Assert.False(stream.CanRead);
            File.Delete(path);
        }

        [Fact]
        public void FileThatIsNotAnEhxRecordThrowsAndClosesTheStream()
        {
            string path = Path.GetTempFileName();
            // This is well-formed XML but not the outer ehx record, so both overloads must throw.
            File.WriteAllText(path, "<hex>:00000001FF</hex>");
            Assert.ThrowsAny<InvalidOperationException>(() => Decoder.DecodeEHXFile(path));
            var stream = new MemoryStream(File.ReadAllBytes(path));
            Assert.ThrowsAny<InvalidOperationException>(() => Decoder.DecodeEHXFile(stream));
            // The stream is closed even when decoding throws.
            Assert.False(stream.CanRead);
            File.Delete(path);
        }
    }
}
