using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Xml;
using System.Diagnostics;
using System;

namespace EHXDecoder
{
    [GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType=true)]
    [XmlRootAttribute(ElementName="ehx-data", Namespace="", IsNullable=false)]
    public class EhexDataEntity {
        public string author {
            get;
            set;
        }

        public string date {
            get;
            set;
        }

        public string c2progver {
            get;
            set;
        }

        public string target {
            get;
            set;
        }

        [XmlElementAttribute(ElementName="sector-mask")]
        public string sectormask {
            get;
            set;
        }

        public string crc {
            get;
            set;
        }

        public string branch {
            get;
            set;
        }

        public string TA {
            get;
            set;
        }

        public string SA {
            get;
            set;
        }

        public string SID {
            get;
            set;
        }

        public string baud {
            get;
            set;
        }

        public ehxdataTargetconf targetconf {
            get;
            set;
        }

        public ehxdataKeys keys {
            get;
            set;
        }

        public ehxdataHex hex {
            get;
            set;
        }
    }

    [GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType=true)]
    public class ehxdataHex {
        [XmlAnyElementAttribute()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public XmlElement[] DocumentNodes {
            get;
            set;
        }
    }

    [GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType=true)]
    public class ehxdataTargetconf {
    }

    [GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType=true)]
    public class ehxdataKeys {
    }
}
