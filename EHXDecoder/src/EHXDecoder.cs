/*
 * Reads an XML document in two passes: the outer document is deserialized as EhxEntity, and its
 * DecodedData string is then parsed again as EhexDataEntity, which is returned. Both overloads
 * close their source in a finally block, so it is closed whether parsing succeeds or throws.
 */
using BACDownloader;
using System.IO;
using System.Xml.Serialization;

namespace EHXDecoder
{
    public static class EHXDecoder
    {
        public static EhexDataEntity DecodeEHXFile(string path)
        {
            // FileShare.ReadWrite lets the file open even while another process holds it open for
            // writing.
            FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var encodedDataSerializer = new XmlSerializer(typeof(EhxEntity));
            var dataSerializer = new XmlSerializer(typeof(EhexDataEntity));
            try
            {
                var encodedData = (EhxEntity)encodedDataSerializer.Deserialize(fileStream);
                using (var stringReader = new StringReader(encodedData.DecodedData))
                {
                    return (EhexDataEntity)dataSerializer.Deserialize(stringReader);
                }
            }
            finally {
                fileStream.Close();
            }
            
        }

        /// <summary>
        /// Closes the caller's stream when done, so the stream can't be reused afterwards.
        /// </summary>
        public static EhexDataEntity DecodeEHXFile(Stream stream)
        {
            var encodedDataSerializer = new XmlSerializer(typeof(EhxEntity));
            var dataSerializer = new XmlSerializer(typeof(EhexDataEntity));
            try
            {
                var encodedData = (EhxEntity)encodedDataSerializer.Deserialize(stream);
                using (var stringReader = new StringReader(encodedData.DecodedData))
                {
                    return (EhexDataEntity)dataSerializer.Deserialize(stringReader);
                }
            }
            finally
            {
                stream.Close();
            }
        }
    }
}
