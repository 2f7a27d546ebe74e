/*
 * Describes one event inside a packet. Every constructor that takes an event code sets the same
 * event type constant, and the optional Zone and alarm identifier Tag become child elements. The
 * static fields hold the event codes, many of them in _ON and _OFF pairs that open and close a
 * condition.
 */
using System.Xml.Serialization;

namespace TorraTra.Model.Servers.Manitou.XML
{
    public class Signal
    {
        /// <summary>
        /// XmlSerializer needs this constructor; it leaves all four fields null.
        /// </summary>
        public Signal()
        {

        }

        public Signal(string eventCode)
        {
            EventType = EVTYPE_BELTALIX;
            Event = eventCode;
        }

        public Signal(string eventCode, string zone) : this(eventCode)
        {
            Zone = zone;
        }

        /// <summary>
        /// This constructor chains to the single-code one so EventType is set in one place, then
        /// fills Zone and Tag itself.
        /// </summary>
        public Signal(string eventCode, string zone, string alarmUniqueID) : this(eventCode)
        {
            Zone = zone;
            Tag = alarmUniqueID;
        }

        public static readonly string EVTYPE_BELTALIX = "BELTALIX";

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

        /// <summary>
        /// Movement has only an ON code, while line crossing, intrusion and test are single events
        /// with no closing code.
        /// </summary>
        public static readonly string EVCODE_MOVEMENT_DETECTED_ON = "MOVE_ON";

        public static readonly string EVCODE_LINE_CROSSING = "LINE_CROSS";

        public static readonly string EVCODE_INTRUSION = "INTRUSION";

        public static readonly string EVCODE_ENTER_REGION = "ENTER_REGION";
        public static readonly string EVCODE_EXIT_REGION = "EXIT_REGION";

        public static readonly string EVCODE_ARMED_ON = "ARMED_ON";
        public static readonly string EVCODE_ARMED_OFF = "ARMED_OFF";

        public static readonly string EVCODE_TEST = "TEST";

        [XmlAttribute("EvType")]
        public string EventType;
        [XmlAttribute("Event")]
        public string Event;
        /// <summary>
        /// Zone and Tag are elements rather than attributes, and XmlSerializer omits them when they
        /// are null, so a Signal built from an event code alone has just its two attributes.
        /// </summary>
        [XmlElement("Zone")]
        public string Zone;
        [XmlElement("Tag")]
        public string Tag;

    }

}
