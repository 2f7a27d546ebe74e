/*
 * Provides the base for outgoing alarm-centre XML messages, each of which serializes itself into a
 * byte array. The root element comes from the runtime type, and the writer always emits separate
 * end tags. The namespace set built in the constructor is passed to every Serialize call, so
 * elements carry one unprefixed default namespace.
 */
using System.Xml.Serialization;
using System.IO;
using System.Xml;

namespace TorraTra.Model.Servers.Manitou.XML
{
    // El XML de Manitou necesita estos tags tipo '<Heartbeat></Heartbeat>' o '<Packet ...></Packet>' y los objetos mediante el serializador automático de .Net
    // sólo nos generan tags tipo auotocierre como '<Heartbeat />' o '<Packet ... />' por ello creamos esta clase para instruir al serializador sobre como
    // debe de formular los tags de cierre.
    // Indicamos al serializador cerrar todos los tags correctamente.
    public class ManitouXMLTextWriter : XmlTextWriter
    {
        public ManitouXMLTextWriter(Stream stream, System.Text.Encoding enc) : base(stream, enc)
        {

        }

        /// <summary>
        /// Every close, even of an element with no content, becomes a full end tag, e.g. &lt;Signal
        /// EvType="..." Event="TEST"&gt;&lt;/Signal&gt; instead of the self-closing form.
        /// </summary>
        public override void WriteEndElement()
        {
            base.WriteFullEndElement();
        }

    }

    /// <summary>
    /// XmlInclude registers the derived message types so that a serializer for Message recognises
    /// them.
    /// </summary>
    [XmlInclude(typeof(Heartbeat))]
    [XmlInclude(typeof(Packet))]
    public class Message
    {
        private readonly XmlSerializerNamespaces _namespaces;

        [XmlNamespaceDeclarations]
        public XmlSerializerNamespaces Namespaces => _namespaces;

        protected Message()
        {
            // The empty prefix makes this URN the default namespace, so no element is written with
            // a prefix.
            _namespaces = new XmlSerializerNamespaces(new[] { new XmlQualifiedName(string.Empty, "urn:ManitouXML") });
        }

        public virtual byte[] serialize()
        {
            // GetType() builds the serializer for the derived class, so the root element comes
            // from its XmlRoot, e.g. Packet.
            var serializer = new XmlSerializer(GetType());
            using (var stream = new MemoryStream())
            {
                using (var xtw = new ManitouXMLTextWriter(stream, null))
                {
                    serializer.Serialize(xtw, this, Namespaces);
                    return stream.ToArray();
                }
            }
        }

    }
}
