/*
 * Identifies the device a media item came from, written as the id and device_desc attributes of
 * its device element.
 */
using System.Xml.Serialization;

namespace TorraTra.Model.Servers.SBN.XML
{
    public class Device
    {
        [XmlAttribute("id")]
        public string id;

        [XmlAttribute("device_desc")]
        public string desc;

        public Device()
        {
        }

        public Device(string id, string desc)
        {
            this.id = id;
            this.desc = desc;
        }
    }
}
