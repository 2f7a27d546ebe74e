/*
 * Describes one image or video payload attached to the message. Each item is tagged with a numeric
 * type code, a file extension, the id of its event, the account, the source device and,
 * optionally, its place in a sequence. The payload is kept as a private string and exposed only
 * through a CDATA property, so the serializer writes it inside a CDATA section and ClearContent
 * can drop it. Byte-array constructors Base64-encode the data. Only the isImage constructor
 * derives an image type code; every other constructor uses the generic video code.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using BRAVANIA;

namespace TorraTra.Model.Servers.SBN.XML
{
    public class Media
    {
        public static readonly string TYPE_IMAGE_JPG = "201";
        public static readonly string TYPE_IMAGE_PNG = "202";
        public static readonly string TYPE_IMAGE_OTHER = "299";
        private static readonly string TYPE_VIDEO_AVI = "300";
        private static readonly string TYPE_VIDEO_OTHER = "399";
        public static readonly string EXT_FENDATOR = "saf";
        public static readonly string EXT_XSECURITY = "xsec";

        [XmlAttribute("id")]
        public uint id;

        [XmlAttribute("type")]
        public string type;

        [XmlAttribute("ext")]
        public string ext;

        [XmlAttribute("event_id")]
        public uint eventId;

        [XmlElement("account")]
        public string account;

        [XmlElement("device")]
        public Device device;

        [XmlElement("sequence")]
        public Sequence sequence;

        [XmlIgnore] // Mantenemos _content cruda para poder limpiarla
        private string _content;

        /// <summary>
        /// Each read builds a CDATA node from the raw string in a throwaway XmlDocument; the
        /// setter, used when deserializing, keeps only the node's text.
        /// </summary>
        [XmlElement("content")]
        public XmlCDataSection content
        {
            get { return new XmlDocument().CreateCDataSection(_content); }
            set { _content = value.Value; }
        }

        /// <summary>
        /// Needed by XmlSerializer; leaves content and every other field at its default.
        /// </summary>
        public Media()
        {
        }

        /// <summary>
        /// Stores the content string unchanged, without Base64 encoding.
        /// </summary>
        public Media(uint id, string ext, uint eventId, string account,
            string deviceId, string deviceDesc, string content)
        {
            this.id = id;
            this.type = TYPE_VIDEO_OTHER;
            this.ext = ext;
            this.eventId = eventId;
            this.account = account;
            this.device = new Device(deviceId, deviceDesc);
            this._content = content;
        }

        public Media(uint id, string ext, uint eventId, string account,
            string deviceId, string deviceDesc, byte[] content)
        {
            this.id = id;
            this.type = TYPE_VIDEO_OTHER;
            this.ext = ext;
            this.eventId = eventId;
            this.account = account;
            this.device = new Device(deviceId, deviceDesc);
            // Base64 turns every 3 bytes into 4 characters, so {1, 2, 3} becomes AQID; a null
            // array throws ArgumentNullException, which is not caught here.
            try
            {
                this._content = Convert.ToBase64String(content);
            }
            catch (OutOfMemoryException e)
            {
                // After an OutOfMemoryException the failure is logged and content becomes empty,
                // so the Media is still built but carries no payload.
                BRAVANIALogger.Error("Media | Convert.ToBase64String",
                "No hay suficiente memoria para codificar el contenido en Base64.", e);
                this._content = string.Empty;
            }
        }

        public Media(uint id, string ext, uint eventId, string account,
            string deviceId, string deviceDesc, byte[] content, bool isImage)
        {
            this.id = id;
            if (isImage)
            {
                // For example, ext "JPEG" lowercases to "jpeg" and maps to 201, and "png" maps to
                // 202. "bmp" maps to 299, and a null ext falls through to the default and also
                // gets 299.
                switch (ext?.ToLowerInvariant())
                {
                    case "jpg":
                    case "jpeg":
                        type = TYPE_IMAGE_JPG;
                        break;
                    case "png":
                        type = TYPE_IMAGE_PNG;
                        break;
                    default:
                        type = TYPE_IMAGE_OTHER;
                        break;
                }
            }
            else
            {
                // Non-image content gets the generic video code, whatever its extension.
                type = TYPE_VIDEO_OTHER;
            }
            this.ext = ext;
            this.eventId = eventId;
            this.account = account;
            this.device = new Device(deviceId, deviceDesc);
            try
            {
                this._content = Convert.ToBase64String(content);
            }
            catch (OutOfMemoryException e)
            {
                BRAVANIALogger.Error("Media | Convert.ToBase64String",
                "No hay suficiente memoria para codificar el contenido de imagen en Base64.", e);
                this._content = string.Empty;
            }
        }

        public Media(uint id, string ext, uint eventId, string account,
            string deviceId, string deviceDesc, uint sequenceActual, uint sequenceTotal, string content)
        {
            this.id = id;
            this.type = TYPE_VIDEO_OTHER;
            this.ext = ext;
            this.eventId = eventId;
            this.account = account;
            this.device = new Device(deviceId, deviceDesc);
            // Adds a sequence element holding the given actual and total numbers, stored as
            // passed.
            this.sequence = new Sequence(sequenceActual, sequenceTotal);
            this._content = content;
        }

        public Media(uint id, string ext, uint eventId, string account,
            string deviceId, string deviceDesc, uint sequenceActual, uint sequenceTotal, byte[] content)
        {
            this.id = id;
            this.type = TYPE_VIDEO_OTHER;
            this.ext = ext;
            this.eventId = eventId;
            this.account = account;
            this.device = new Device(deviceId, deviceDesc);
            this.sequence = new Sequence(sequenceActual, sequenceTotal);
            // Unlike the other byte-array constructors, a failed encoding here is not caught and
            // reaches the caller.
            this._content = Convert.ToBase64String(content);
        }

        public void ClearContent()
        {
            // Sets the payload string to null, while the Media object stays in its document's
            // lists.
            _content = null;
        }
    }
}
