using System.Xml.Serialization;

namespace BACDownloader
{
    /// <summary>
    /// The outer record of an .ehx file. DecodedData holds the text of the inner ehx-data
    /// document, which EHXDecoder parses in its second pass.
    /// </summary>
    [XmlRoot(ElementName = "ehx", Namespace = "", IsNullable = false)]
    public class EhxEntity
    {
        public string DecodedData { get; set; }
    }
}
