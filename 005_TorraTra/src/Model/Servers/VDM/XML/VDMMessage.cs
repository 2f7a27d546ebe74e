/*
 * Serializes monitoring messages into XML bytes: either a keep-alive message or an event message
 * that wraps one Event, which names a Device and may carry a list of Media with base64 payloads.
 * Every Message subclass inherits the namespace set built in the base constructor. serialize()
 * builds a serializer for the runtime type, so subclass fields are written under the same message
 * root. An EventMessage must be built through a constructor that creates its Event before addMedia
 * is called, because addMedia forwards to that Event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace TorraTra.Model.Servers.VDM.XML
{
    [XmlRoot("message")]
    [XmlInclude(typeof(KeepAliveMessage))]
    [XmlInclude(typeof(Event))]
    public class Message
    {
        private static readonly string VDM_NAMESPACE = "http://www.draravo.example/schemas/vdm";

        [XmlAttribute("version")]
        public string version = "1.0";

        private readonly XmlSerializerNamespaces _namespaces;

        [XmlNamespaceDeclarations]
        public XmlSerializerNamespaces Namespaces
        {
            get { return _namespaces; }
        }

        public Message()
        {
            // The set is built in the base constructor, so every subclass instance gets it through
            // the implicit base call.
            _namespaces = new XmlSerializerNamespaces();

            // The empty prefix makes the schema namespace the default, so elements are written
            // without a prefix.
            _namespaces.Add(string.Empty, VDM_NAMESPACE);

        }

   

        public byte[] serialize()
        {
            byte[] response;

            // GetType() is used instead of the base type so the serializer sees the subclass's own
            // fields, such as the keepalive element of KeepAliveMessage. The second argument sets
            // the default namespace for those elements.
            var serializer = new XmlSerializer(GetType(), VDM_NAMESPACE);

            using (var ms = new MemoryStream())
            {
                // A null encoding makes the writer emit UTF-8.
                using (var xmlWriter = new XmlTextWriter(ms, null))
                {
  
                    serializer.Serialize(xmlWriter, this, Namespaces);
                    // ToArray copies every byte written to the stream so far into a new array.
                    response = ms.ToArray();
                }
            }

            return response;
        }
    }

    [XmlRoot("message")]
    public class KeepAliveMessage : Message
    {
        [XmlElement("keepalive")]
        public string keepalive;

        public KeepAliveMessage() : base()
        {
            // An empty string makes the serializer emit an empty keepalive element, whereas a null
            // field would leave the element out.
            keepalive = "";
        }
    }

    [XmlRoot("message")]
    public class EventMessage : Message
    {
        [XmlElement("event")]
        public Event eventElement;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor. It leaves eventElement null, so
        /// addMedia must not be called on an instance built this way.
        /// </summary>
        public EventMessage()
        {
        }

        public EventMessage(string type, string devID)
        {

            eventElement = new Event(type, devID);
        }

        public EventMessage(string type, string devID, string devEventSrc)
        {
            eventElement = new Event(type, devID, devEventSrc);
        }

        public EventMessage(string type, string devID, string devEventSrc, string alarmUniqueID)
        {
            eventElement = new Event(type, devID, devEventSrc, alarmUniqueID);
        }

        public void addMedia(Media newMedia)
        {
            eventElement.addMedia(newMedia);
        }

    }

    public class Event
    {
        [XmlAttribute("proto")]
        public string proto;

        [XmlElement("type")]
        public string type;

        [XmlElement("RawNo")]
        public string rawNo;

        [XmlElement("device")]
        public Device device;

        /// <summary>
        /// The list stays null until addMedia runs, so an event with no media writes no media
        /// elements.
        /// </summary>
        [XmlElement("media")]
        public List<Media> mediaElements { get; private set; }

        public static readonly string EVPROTO_BELTALIX = "BELTALIX";
        public static readonly string EVCODE_DEVICE_ONLINE = "ONLINE";
        public static readonly string EVCODE_DEVICE_OFFLINE = "OFFLINE";
        public static readonly string EVCODE_DEVICE_UNREC = "UNREC";
        public static readonly string EVCODE_DEVICE_WARN_ON = "WARN_ON";
        public static readonly string EVCODE_DEVICE_WARN_OFF = "WARN_OFF";
        public static readonly string EVCODE_ALARM_ON = "ALRM_ON";
        public static readonly string EVCODE_ALARM_OFF = "ALRM_OFF";
        public static readonly string EVCODE_HDD_ERROR_ON = "HDDERR_ON";
        public static readonly string EVCODE_HDD_ERROR_OFF = "HDDERR_OFF";
        public static readonly string EVCODE_VIDEO_LOSS_ON = "VLOSS_ON";
        public static readonly string EVCODE_VIDEO_LOSS_OFF = "VLOSS_OFF";
        public static readonly string EVCODE_VIDEO_MASK_ON = "VMASK_ON";
        public static readonly string EVCODE_VIDEO_MASK_OFF = "VMASK_OFF";
        public static readonly string EVCODE_MOVEMENT_DETECTED_ON = "MOVE_ON";
        public static readonly string EVCODE_LINE_CROSSING = "LINE_CROSS";
        public static readonly string EVCODE_INTRUSION = "INTRUSION";
        public static readonly string EVCODE_ENTER_REGION = "ENTER_REGION";
        public static readonly string EVCODE_EXIT_REGION = "EXIT_REGION";
        public static readonly string EVCODE_ARMED_ON = "ARMED_ON";
        public static readonly string EVCODE_ARMED_OFF = "ARMED_OFF";

        public Event()
        { }

        public Event(string type, string devID)
        {
            // Every event built through these constructors carries the EVPROTO_BELTALIX protocol
            // attribute.
            this.proto = EVPROTO_BELTALIX;
            this.type = type;
            device = new Device(devID);
        }

        public Event(string type, string devID, string devEventSrc)
        {
            this.proto = EVPROTO_BELTALIX;
            this.type = type;
            device = new Device(devID, devEventSrc);
        }

        /// <summary>
        /// When alarmUniqueID is omitted, rawNo stays null and no RawNo element is written.
        /// </summary>
        public Event(string type, string devID, string devEventSrc, string alarmUniqueID = null)
        {
            this.proto = EVPROTO_BELTALIX;
            this.type = type;
            device = new Device(devID, devEventSrc);
            rawNo = alarmUniqueID;
        }

        public void addMedia(Media newMedia)
        {
            // The list is created lazily on the first call, and later calls append to it in call
            // order.
            if (mediaElements == null)
                mediaElements = new List<Media>();
            mediaElements.Add(newMedia);
        }

    }

    public class Device
    {
        [XmlElement("id")]
        public string id;

        [XmlElement("eventSrc")]
        public string eventSrc;

        public Device() { }

        public Device(string id)
        {
            this.id = id;
        }

        /// <summary>
        /// Chains to the one-argument constructor to set id, then adds the event source.
        /// </summary>
        public Device(string id, string eventSrc) : this(id)
        {
            this.eventSrc = eventSrc;
        }
    }

    public class Media
    {
        public static readonly string TYPE_AUDIO = "audio";
        public static readonly string TYPE_VIDEO = "video";
        public static readonly string EXT_FENDATOR = "saf";
        public static readonly string EXT_XSECURITY = "xsec";

        [XmlAttribute("type")]
        public string type;

        [XmlAttribute("ext")]
        public string ext;

        [XmlElement("channel")]
        public string channel;

        //porqueria de casting que hay que hacer!!
        [XmlIgnore]
        string _data;

        /// <summary>
        /// The getter wraps the stored string in a fresh CDATA node so the serializer writes it as
        /// CDATA, and the setter keeps only the node's text. The throwaway XmlDocument serves only
        /// to create the node.
        /// </summary>
        [XmlElement("data")]
        public XmlCDataSection data
        {
            set { this._data = value.Value; }
            get
            {
                XmlDocument dummyDoc = new XmlDocument();
                return dummyDoc.CreateCDataSection(this._data);
            }
        }

        public Media() { }

        public Media(string ext, string channel, byte[] data)
        {
            // This constructor always marks the media as video; ext comes from the caller, for
            // example EXT_XSECURITY.
            this.type = Media.TYPE_VIDEO;
            this.ext = ext;
            this.channel = channel;
            // Base64 turns binary bytes into text that fits inside the CDATA section; for example,
            // the bytes 0x00 0x01 0x02 become "AAEC".
            this._data = Convert.ToBase64String(data);
        }
    }
}
