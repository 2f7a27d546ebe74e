/*
 * Models the binary attachment that a packet can carry in the alarm-centre XML. The two-argument
 * constructor fills the attributes and wraps the raw bytes in a nested Data element that holds
 * their Base64 text.
 */
using System.Xml.Serialization;

namespace TorraTra.Model.Servers.Manitou.XML
{
    public class Binary
    {
        /// <summary>
        /// XmlSerializer needs a parameterless constructor to create instances; this one leaves
        /// every field null or zero.
        /// </summary>
        public Binary()
        {
                
        }

        private static readonly string TYPE_AVI = "1005";
        private static readonly string TYPE_OTHER = "9999";

        public static readonly string EXT_FENDATOR = "saf";
        public static readonly string EXT_XSECURITY = "xsec";
        private static readonly string DATATYPE_VIDEO = "V";

        [XmlAttribute("Type")]
        public string Type;
        [XmlAttribute("Ext")]
        public string Ext;
        [XmlAttribute("DataType")]
        public string DataType;
        [XmlAttribute("Length")]
        public int Length;
        
        [XmlElement("Data")]
        public Data DataElement;

        public class Data
        {
            public Data()
            {
                
            }

            public Data(byte[] data)
            {
                Base64Data = System.Convert.ToBase64String(data);
                // This Length counts Base64 characters, not bytes: 3 raw bytes become 4 characters
                // and 10 bytes become 16.
                Length = Base64Data.Length;
            }

            [XmlAttribute("Length")]
            public int Length;
            [XmlText]
            public string Base64Data;
            
        }

        public Binary(string Ext, byte[] data)
        {
            Type = TYPE_OTHER;
            this.Ext = Ext;
            DataType = DATATYPE_VIDEO;
            // The outer Length keeps the raw byte count, so for 10 bytes the Binary says 10 while
            // its Data says 16.
            Length = data.Length;
            DataElement = new Data(data);
        }

    }

}
