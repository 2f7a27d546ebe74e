/*
 * Models one event packet with ID and Line attributes, its signals written as repeated sibling
 * Signal elements with no wrapper, and an optional Binary attachment, all serialized through
 * Message.
 */
using System.Xml.Serialization;

namespace TorraTra.Model.Servers.Manitou.XML
{
    [XmlRoot("Packet")]
    public class Packet : Message
    {
        /// <summary>
        /// Signals stays null here because this constructor exists for XmlSerializer, so addSignal
        /// only works on packets built with the id and line constructor.
        /// </summary>
        public Packet() : base()
        {

        }

        public Packet(string id, int lineNumber) : this()
        {
            ID = id;
            Line = lineNumber;
            Signals = new System.Collections.Generic.List<Signal>();
            
        }
        
        [XmlAttribute("ID")]
        public string ID;
        [XmlAttribute("Line")]
        public int Line;
        [XmlElement("Signal")]
        public System.Collections.Generic.List<Signal> Signals;
        [XmlElement("Binary")]
        public Binary Binary;

        public void addSignal(Signal newSignal)
        {
            Signals.Add(newSignal);
        }

        public void addBinaryData(Binary data)
        {
            // A second call replaces the previous attachment, and a null Binary is left out of the
            // XML.
            Binary = data;
        }

    }
}
