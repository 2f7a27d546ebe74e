/*
 * Collects constants and small types shared by device classes: login-handle markers, an event wait
 * time, file extensions, service host addresses, alarm timing and retry counts from global
 * configuration, an alphanumeric pattern check, connectivity and status enums, and a struct of
 * hardware counts. The three configuration values are read once, when the class is first used, so
 * later configuration changes do not reach them. Device keeps a DeviceInfo copy, exposes its
 * counts, and starts its connection status at ConnectivityLevel.LAST.
 */
using System;
using System.Text.RegularExpressions;

namespace BRAVANIA.DeviceLib
{
    public partial class DeviceDataStructure
    {
        /// <summary>
        /// Marks an int login handle that has no session; DeviceX32 sets and tests against it, and
        /// the 64-bit value below does the same for DeviceX64.
        /// </summary>
        public const int UNINITIALIZED = -1;
        public const long UNINITIALIZEDx64 = -1;

        public const int EVENT_OFF_WAIT = 2000;

        public const string DEF_FILE_EXT_MP4 = ".mp4";
        public const string EZ_CLOUD_URL = "http://eu.ezcloud.uniview.com";

        /// <summary>
        /// Convert.ToInt32 throws on text that is not an integer, and because this runs as a static
        /// initializer the failure surfaces as a TypeInitializationException on first use of the
        /// class.
        /// </summary>
        public static int DOWNLOAD_ASYNC_TRIES =
            Convert.ToInt32(Global.GetGlobalConfig("Max_VideoQueueDownload"));

        public static int PRE_ALARM_SECS =
            Convert.ToInt32(Global.GetGlobalConfig("Pre_Alarm_Seconds"));

        public static int POST_ALARM_SECS =
            Convert.ToInt32(Global.GetGlobalConfig("Post_Alarm_Seconds"));

        public const int       P2PFailed     = -1;
        public const int       ConnectionError  = -2;

        public const string FENDATOR_SMART_FILE_EXT = ".avi.sasm";
        public const string DEF_FILE_EXT_AVI = ".avi";
        public const  string DEF_P2P_SERVER_NAT2 = "c2020.autonat.com";

        /// <summary>
        /// Matches only strings of one or more ASCII letters or digits, so an empty string, or one
        /// with spaces, dashes or dots, fails.
        /// </summary>
        public static Regex theP2PRegex = P2PRegex();

        /// <summary>
        /// The regex source generator supplies the body of this partial method.
        /// </summary>
        [GeneratedRegex("^[a-zA-Z0-9]+$")]
        private static partial Regex P2PRegex();

        /// <summary>
        /// URL of the EZViz OpenAuthorise server
        /// </summary>
        public const string AUTH_ADDRESS = "https://openauth.ezvizlife.com";
        /// <summary>
        /// URL of the EZViz Platform server
        /// </summary>
        public const string PLATFORM_ADDRESS = "https://open.ezvizlife.com";
        /// <summary>
        /// Joined from PLATFORM_ADDRESS as a constant, so it follows any change to that value.
        /// </summary>
        public const string GET_ACCESS_TOKEN = PLATFORM_ADDRESS + "/api/lapp/token/get";

        /// <summary>
        /// URL of the EZViz OpenAuthorise server
        /// </summary>
        public static readonly string IEU_AUTH_ADDRESS = "https://ieuopenauth.ezvizlife.com";
        /// <summary>
        /// URL of the EZViz Platform server
        /// </summary>
        public static readonly string IEU_PLATFORM_ADDRESS = "https://ieuopen.ezvizlife.com";
        /// <summary>
        /// POST CONTENT
        /// </summary>
        public static readonly string APP_ID = "YOUR_APP_ID";

        /// <summary>
        /// UNKNOWN is the default value 0; LAST is the starting value Device gives
        /// theConnectionStatus before any real level is set.
        /// </summary>
        public enum ConnectivityLevel
        {
            UNKNOWN, ONLINE, OFFLINE, LAST,
            // Added after LAST so the first four keep the positions DeviceViewModel.ConnectivityLevels matches.
            Cloud, None,
            // Other names that the device libraries and the program give the same levels.
            Normal = ONLINE, SDKAndPingChannel = ONLINE, CheckDevice = ONLINE, Connected = ONLINE,
            TRY_CONNECTION_OK = ONLINE, CONNECTIVITY_PING_OK = ONLINE, EVERYTHING_OK = ONLINE, PING_OK = OFFLINE, SEARCHING_ARC = UNKNOWN
        }

        public enum DeviceStatus
        {
            EVERYTHING_OK, WRONG_CREDENTIALS, ACCOUNT_BLOCKED, DEVICE_OFFLINE, MAX_USERS, UNKNOWN_DEVICE,
            VendorNotSupported, Unreachable,
            // Other names that the device libraries and the program give the same statuses.
            EverythingOk = EVERYTHING_OK, Ok = EVERYTHING_OK, Online = EVERYTHING_OK, ONLINE = EVERYTHING_OK,
            WrongCredentials = WRONG_CREDENTIALS, Fail = WRONG_CREDENTIALS, AuthFailed = WRONG_CREDENTIALS,
            AccountBlocked = ACCOUNT_BLOCKED, DeviceOffline = DEVICE_OFFLINE, Offline = DEVICE_OFFLINE,
            Timeout = DEVICE_OFFLINE, MaximumUsers = MAX_USERS, UnknownDevice = UNKNOWN_DEVICE
        }

        /// <summary>
        /// Being a struct, a DeviceInfo is copied on assignment, so changing a field of a copy does
        /// not reach Device.theDeviceInfo.
        /// </summary>
        public struct DeviceInfo
        {
            public int NumAlarmInputs;
            public int NumIpAlarmInputs;
            public int NumDisks;
            public int NumAnalogChannels;
            public int NumIPChannels;
            public int NumAlarmOutputs;

            public DeviceInfo(int numAlarmInputs, int numIpAlarmImputs, int numDisks, int numAnalogChannels,
                int numIPChannels, int numAlarmOutputs)
            {
                NumAlarmInputs = numAlarmInputs;
                NumIpAlarmInputs = numIpAlarmImputs;
                NumDisks = numDisks;
                NumAnalogChannels = numAnalogChannels;
                NumIPChannels = numIPChannels;
                NumAlarmOutputs = numAlarmOutputs;
            }
        }
    }
}
