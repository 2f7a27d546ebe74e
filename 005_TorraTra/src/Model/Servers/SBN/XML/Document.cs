/*
 * Builds the sbn_rd root message and turns it into XML bytes. Events, references and objects are
 * appended through the add methods, which create each list on first use, so a list never added to
 * stays null and produces no elements. ClearMediaContent drops the payload text of every attached
 * media item. serialize writes the whole tree, including an AliveDocument's alive element, in the
 * receiver's default namespace.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace TorraTra.Model.Servers.SBN.XML
{
    [XmlRoot("sbn_rd"), XmlInclude(typeof(AliveDocument))]
    public class Document
    {
        private static readonly string SBN_NAMESPACE = "http://www.receiver.example/schemas/sbn_rd";
        private readonly XmlSerializerNamespaces _namespaces;

        [XmlNamespaceDeclarations]
        public XmlSerializerNamespaces Namespaces { get { return _namespaces; } }

        [XmlAttribute("version")]
        public int version = 1;

        [XmlElement("event")]
        public List<Event> Events { get; private set; }

        [XmlElement("reference")]
        public List<Media> References { get; private set; }

        [XmlElement("object")]
        public List<Media> Objects { get; private set; }

        public Document()
        {
            // An empty prefix makes the schema namespace the default, so elements carry no prefix;
            // supplying this set also stops the serializer adding its usual xsi and xsd
            // declarations.
            this._namespaces = new XmlSerializerNamespaces(new[]
            {
                new XmlQualifiedName(string.Empty, SBN_NAMESPACE)
            });
        }

        public void addEvent(Event newEvent)
        {
            if (Events == null)
            {
                Events = new List<Event>();
            }
            Events.Add(newEvent);
        }

        public void addReference(Media newReference)
        {
            if (References == null)
            {
                References = new List<Media>();
            }
            References.Add(newReference);
        }

        public void addObject(Media newObject)
        {
            if (Objects == null)
            {
                Objects = new List<Media>();
            }
            Objects.Add(newObject);
        }

        /// <summary>
        /// Null entries are skipped and both lists keep all their items; only each item's content
        /// text is dropped.
        /// </summary>
        public void ClearMediaContent()
        {
            if (Objects != null)
            {
                foreach (Media media in Objects)
                {
                    media?.ClearContent();
                }
            }

            if (References != null)
            {
                foreach (Media media in References)
                {
                    media?.ClearContent();
                }
            }
        }

        public byte[] serialize()
        {
            byte[] serializedData;

            // Using the runtime type lets an AliveDocument be written with its extra element, and
            // the namespace argument places every element in the schema namespace.
            var serializer = new XmlSerializer(this.GetType(), SBN_NAMESPACE);
            using (var ms = new MemoryStream())
            {
                // With a null encoding the writer emits UTF-8 and leaves the encoding attribute
                // out of the XML declaration.
                using (var xtw = new XmlTextWriter(ms, null))
                {
                    serializer.Serialize(xtw, this, Namespaces);
                    serializedData = ms.ToArray();
                }
            }

            return serializedData;
        }
    }
}
