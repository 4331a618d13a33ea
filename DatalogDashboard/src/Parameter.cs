/*
 * Pairs a live value with its description; Value is excluded from XML, so only the description is
 * serialized.
 */
using SoldaLin;
using System.Xml.Serialization;

namespace DatalogDashboard
{
    public class Parameter
    {
        [XmlIgnore]
        public ParameterValue Value
        {
            get;
            set;
        }

        public ParameterDescription Description
        {
            get;
            set;
        }
    }
}
