/*
 * Keep-alive message: a Document that serializes an empty alive element under the same root.
 */
using System.Xml.Serialization;

namespace TorraTra.Model.Servers.SBN.XML
{
    [XmlRoot("sbn_rd")]
    public class AliveDocument : Document
    {
        [XmlElement("alive")]
        public string alive;

        public AliveDocument()
        {
            alive = "";
        }
    }
}
