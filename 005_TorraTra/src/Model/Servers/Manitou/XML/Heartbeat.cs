/*
 * Serializes a heartbeat message that has no fields of its own to XML bytes, carrying only the
 * default namespace declared by Message.
 */
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace TorraTra.Model.Servers.Manitou.XML
{
    [XmlRoot("Heartbeat")]
    public class Heartbeat:Message
    {
        public Heartbeat():base()
        {

        }

        public override byte[] serialize()
        {
            var serializer = new XmlSerializer(GetType());
            using (var stream = new MemoryStream())
            {
                // Uses the full-end-tag writer from Message, so the empty root is written as
                // <Heartbeat></Heartbeat>. A null encoding means UTF-8 output with no encoding
                // attribute in the declaration.
                using (var xtw = new ManitouXMLTextWriter(stream, null))
                {
                    serializer.Serialize(xtw, this, Namespaces);
                    return stream.ToArray();
                }
            }
        }

    }
}
