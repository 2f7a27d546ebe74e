/*
 * Holds one event record for the sbn_rd message: the reporting account, the event code, zone and
 * area, and an optional timestamp and descriptive text. Every constructor except the parameterless
 * one fixes the protocol to the single protocol constant. The overloads differ only in which
 * optional elements they fill, and string fields left null are not written. The code field takes
 * any string; the static code strings are not enforced anywhere in this class.
 */
using System;
using System.Xml.Serialization;

namespace TorraTra.Model.Servers.SBN.XML
{
    public class Event
    {
        /// <summary>
        /// Each parameterized constructor writes this into the protocol attribute; an event built
        /// with the parameterless constructor has no protocol attribute unless one is set.
        /// </summary>
        public static readonly string EVPROTO_VISIOTCH = "VISIOTCH";

        // Device state
        public static readonly string EVCODE_DEVICE_ONLINE = "ONLINE";
        public static readonly string EVCODE_DEVICE_OFFLINE = "OFFLINE";
        public static readonly string EVCODE_DEVICE_UNREC = "UNREC";
        public static readonly string EVCODE_DEVICE_WARN_ON = "WARN_ON";
        public static readonly string EVCODE_DEVICE_WARN_OFF = "WARN_OFF";

        // Alarm state
        public static readonly string EVCODE_ALARM_ON = "ALRM_ON";
        public static readonly string EVCODE_ALARM_OFF = "ALRM_OFF";

        // Device video state
        public static readonly string EVCODE_HDD_ERROR_ON = "HDDERR_ON";
        public static readonly string EVCODE_HDD_ERROR_OFF = "HDDERR_OFF";
        public static readonly string EVCODE_VIDEO_LOSS_ON = "VLOSS_ON";
        public static readonly string EVCODE_VIDEO_LOSS_OFF = "VLOSS_OFF";
        public static readonly string EVCODE_VIDEO_MASK_ON = "VMASK_ON";
        public static readonly string EVCODE_VIDEO_MASK_OFF = "VMASK_OFF";

        // Analytics
        public static readonly string EVCODE_MOVEMENT_DETECTED_ON = "MOVE_ON";
        public static readonly string EVCODE_LINE_CROSSING = "LINE_CROSS";
        public static readonly string EVCODE_INTRUSION = "INTRUSION";
        public static readonly string EVCODE_ENTER_REGION = "ENTER_REGION";
        public static readonly string EVCODE_EXIT_REGION = "EXIT_REGION";
        
        // Partitions
        public static readonly string EVCODE_ARMED_ON = "ARMED_ON";
        public static readonly string EVCODE_ARMED_OFF = "ARMED_OFF";

        /// <summary>
        /// Written as the id attribute; 0 is written like any other value because a uint field is
        /// always serialized.
        /// </summary>
        [XmlAttribute("id")]
        public uint id;

        [XmlAttribute("protocol")]
        public string protocol;

        [XmlElement("account")]
        public string account;

        [XmlElement("code")]
        public string code;

        [XmlElement("zone")]
        public string zone;

        [XmlElement("area")]
        public string area;

        /// <summary>
        /// Nullable so the element can be left out; a set value is written in xs:dateTime form,
        /// with an offset, a trailing Z or neither depending on its DateTimeKind.
        /// </summary>
        [XmlElement("datetime")]
        public DateTime? dateTime;

        [XmlElement("zone_desc")]
        public string zoneDesc;

        [XmlElement("area_desc")]
        public string areaDesc;

        [XmlElement("user_desc")]
        public string userDesc;

        [XmlElement("eventMsg")]
        public string message;

        /// <summary>
        /// XmlSerializer finds this by naming convention for the dateTime field; returning false
        /// omits the datetime element instead of writing an xsi:nil element.
        /// </summary>
        public bool ShouldSerializedateTime()
        {
            return dateTime.HasValue;
        }

        /// <summary>
        /// Needed by XmlSerializer; leaves every field at its default, so protocol and all text
        /// elements are omitted.
        /// </summary>
        public Event()
        {
        }

        /// <summary>
        /// Minimal event: only the identifying elements are written, with no datetime or
        /// descriptive text.
        /// </summary>
        public Event(uint id, string account, string code, string zone, string area)
        {
            this.id = id;
            this.protocol = EVPROTO_VISIOTCH;
            this.account = account;
            this.code = code;
            this.zone = zone;
            this.area = area;
        }

        /// <summary>
        /// The DateTime is stored in the nullable field, so ShouldSerializedateTime returns true
        /// and the datetime element is written.
        /// </summary>
        public Event(uint id, string account, string code, string zone, string area, DateTime dateTime)
        {
            this.id = id;
            this.protocol = EVPROTO_VISIOTCH;
            this.account = account;
            this.code = code;
            this.zone = zone;
            this.area = area;
            this.dateTime = dateTime;
        }

        /// <summary>
        /// Adds zone, area and user descriptions but no timestamp, so the datetime element is
        /// omitted.
        /// </summary>
        public Event(uint id, string account, string code, string zone, string area, string zoneDesc, string areaDesc, string userDesc)
        {
            this.id = id;
            this.protocol = EVPROTO_VISIOTCH;
            this.account = account;
            this.code = code;
            this.zone = zone;
            this.area = area;
            this.zoneDesc = zoneDesc;
            this.areaDesc = areaDesc;
            this.userDesc = userDesc;
        }

        /// <summary>
        /// Carries free text in eventMsg and no timestamp.
        /// </summary>
        public Event(uint id, string account, string code, string zone, string area, string message)
        {
            this.id = id;
            this.protocol = EVPROTO_VISIOTCH;
            this.account = account;
            this.code = code;
            this.zone = zone;
            this.area = area;
            this.message = message;
        }

        /// <summary>
        /// Fills every field; any string argument may still be null, in which case its element is
        /// omitted.
        /// </summary>
        public Event(uint id, string account, string code, string zone, string area, DateTime dateTime, string zoneDesc, string areaDesc, string userDesc, string message)
        {
            this.id = id;
            this.protocol = EVPROTO_VISIOTCH;
            this.account = account;
            this.code = code;
            this.zone = zone;
            this.area = area;
            this.dateTime = dateTime;
            this.zoneDesc = zoneDesc;
            this.areaDesc = areaDesc;
            this.userDesc = userDesc;
            this.message = message;
        }
    }
}
