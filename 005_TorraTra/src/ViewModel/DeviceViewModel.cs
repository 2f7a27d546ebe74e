/*
 * Wraps one recorder or camera for the WPF views: bindable settings and state, protobuf-net
 * persisted fields, and device events that are re-raised only when their subscription flag is set
 * and the device is online. A timer started by SetSelfMonitoring calls CheckConnectivity. That
 * method holds a per-instance lock and a slot of a process-wide semaphore, then calls BuildDevice
 * to create or reconnect the device service, count reconnect attempts, attach handlers and pass
 * the SDK level to HandleConnectivityLevelChange. Alarm and analytics handlers download clips
 * around the device time before re-raising. Connectivity changes are applied on the WPF dispatcher
 * through RunConnectivityUi.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DeviceLib.Ezviz;
using DeviceLib.Uniview;
using BRAVANIA.Common.Database;
using BRAVANIA.Common.Extensions;
using BRAVANIA.Common.Utils;
using ProtoBuf;
using BRAVANIA;
using TorraTra.Properties;
using BRAVANIA.Services.Interfaces;
using BRAVANIA.Common;
using DeviceLib;
using DeviceLib.Interfaces;
using DeviceLib.Events;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TorraTra;
using BRAVANIA.SqsContracts;
using BRAVANIA.DeviceLib;
using TorraTra.Model.Periods;

namespace TorraTra.ViewModel
{
    /// <summary>
    /// protobuf-net matches members by the numbers in the ProtoMember attributes, not by name, so
    /// the existing numbers must stay as they are for saved data to load. A new member needs a
    /// number not yet used in this class. Members without the attribute, such as status, serial
    /// number and connectivity, are not saved and start at their defaults after loading.
    /// </summary>
    [ProtoContract]
    public class DeviceViewModel: INotifyPropertyChanged, IEditableObject, IDisposable
    {
        // ******************************** TYPES ********************************

        public enum ConnectivityLevels
        {
            /// <summary>
            /// The numbers are 0 to 3 in declaration order. The class casts the SDK's
            /// ConnectivityLevel to this enum and back, and compares them as ints, so these
            /// positions are what gets matched with the SDK values.
            /// </summary>
            UNKNOWN = 0,
            ONLINE,
            OFFLINE,
            LAST
        }

        /// <summary>
        /// Records which video channels belong to each alarm input. Channel lists have one more
        /// slot than there are channels: index 0 is the extra "zero" channel, then the analog
        /// channels, then the IP channels. For 2 analog and 1 IP channel, ChannelNames is zero,
        /// analog 1, analog 2, IP 1, and every input's ChannelsSelected has 4 entries at the same
        /// positions.
        /// </summary>
        [ProtoContract]
        public class AlarmInVideoMatrix
        {
            // ******************** CLASS ********************

            private static readonly string ANALOG_CHANNEL_PREFIX = Properties.Resources.AlarmVideoChannel;
            private static readonly string IP_CHANNEL_PREFIX = "IP";
            private static readonly string ZERO_CHANNEL_NAME = Properties.Resources.AlarmVideoZero;

            // ******************** TYPES ********************

            [ProtoContract]
            public class AlarmInVideo
            {
                // ******************** CLASS ********************

                private static readonly string ALARM_INPUT_NAME_PREFIX = Properties.Resources.AlarmVideoInput;

                // ******************** PUBLIC ********************

                [ProtoMember(1)]
                private int theAlarmInNum;

                public int AlarmInNum { get; private set; }

                /// <summary>
                /// The only per-input data that is serialized. Index n lines up with
                /// ChannelNames[n], and index 0 is the zero-channel slot.
                /// </summary>
                [ProtoMember(2)]
                public List<bool> ChannelsSelected { get; private set; }

                /// <summary>
                /// Not serialized. The constructor and the after-deserialization hook both rebuild
                /// it from the stored input number.
                /// </summary>
                public string AlarmInName { get; private set; }

                // ******************** CONSTRUCTORS ********************

                // ProtoMember binding
                private AlarmInVideo() { }

                /// <summary>
                /// anAlarmInNum is 1-based because the matrix passes its loop index plus one.
                /// aNumChannels is the analog plus IP count, and the list ends up one longer than
                /// that.
                /// </summary>
                public AlarmInVideo(int anAlarmInNum, int aNumChannels)
                {
                    theAlarmInNum = anAlarmInNum;
                    AlarmInName = $"{ALARM_INPUT_NAME_PREFIX} {theAlarmInNum}";

                    ChannelsSelected = new List<bool>(aNumChannels);
                    // Reserves index 0 so that device channel n sits at index n. With aNumChannels
                    // 3, the list has 4 false entries.
                    ChannelsSelected.Add(false); // Channel number 0
                    for (int aChannelNum = 0; aChannelNum < aNumChannels; aChannelNum++)
                    {
                        ChannelsSelected.Add(false);
                    }
                }

                // ******************** PROTOBUF ********************

                [ProtoAfterDeserialization]
                private void afterDeserialization()
                {
                    // The name is not in the wire format, so it is rebuilt here in the same way as
                    // in the constructor.
                    AlarmInName = $"{ALARM_INPUT_NAME_PREFIX} {theAlarmInNum}";
                }
            }

            // ******************** PUBLIC ********************

            [ProtoMember(1)]
            private int numAnalogChannels;
            [ProtoMember(2)]
            private int numIPChannels;
            /// <summary>
            /// One entry per alarm input, in input order. GetAlarmInVideo depends on input n being
            /// at position n-1.
            /// </summary>
            [ProtoMember(3)]
            public List<AlarmInVideo> Items { get; private set; }
            /// <summary>
            /// Not serialized. It holds analog + IP + 1 names and is rebuilt from the two stored
            /// counts after loading.
            /// </summary>
            public List<string> ChannelNames { get; private set; }

            // ******************** CONSTRUCTORS ********************

            // ProtoMember binding
            private AlarmInVideoMatrix() { }

            /// <summary>
            /// Builds the channel names and an all-false selection row for each input. Example: (2,
            /// 4, 0) gives 5 channel names and two inputs, numbered 1 and 2, each with 5 false
            /// entries.
            /// </summary>
            public AlarmInVideoMatrix(int aNumAlarmInputs, int aNumAnalogChannels, int aNumIPChannels)
            {
                numAnalogChannels = aNumAnalogChannels;
                numIPChannels = aNumIPChannels;

                ChannelNames = new List<string>(numAnalogChannels + numIPChannels);
                ChannelNames.Add($"{ANALOG_CHANNEL_PREFIX} {ZERO_CHANNEL_NAME}"); // Channel number 0. It is always added.
                for (int aAnalogChannel = 0; aAnalogChannel < numAnalogChannels; aAnalogChannel++)
                {
                    ChannelNames.Add($"{ANALOG_CHANNEL_PREFIX} {aAnalogChannel + 1}");
                }
                for (int aIPChannel = 0; aIPChannel < numIPChannels; aIPChannel++)
                {
                    ChannelNames.Add($"{IP_CHANNEL_PREFIX} {aIPChannel + 1}");
                }

                Items = new List<AlarmInVideo>(aNumAlarmInputs);
                for (int anAlarmInputIter = 0; anAlarmInputIter < aNumAlarmInputs; anAlarmInputIter++)
                {
                    // Every input gets the combined channel count, so each row is as long as
                    // ChannelNames.
                    Items.Add(new AlarmInVideo(anAlarmInputIter + 1, aNumAnalogChannels + aNumIPChannels));
                }
            }

            /// <summary>
            /// Looks up an input by its 1-based number. With 3 inputs, numbers 1 to 3 return
            /// entries, while 0, negative numbers and 4 or more return null. The default empty
            /// matrix returns null for every number.
            /// </summary>
            public AlarmInVideo? GetAlarmInVideo(int alarmInNumber)
            {
                if (alarmInNumber <= 0 || alarmInNumber - 1 >= Items.Count)
                {
                    return null;
                }
                else
                {
                    return Items[alarmInNumber - 1];
                }
            }

            // ******************** PROTOBUF ********************

            [ProtoAfterDeserialization]
            private void afterDeserialization()
            {
                // Repeats the constructor's naming loops from the two serialized counts. Both
                // places must be changed together or the names will no longer line up with
                // ChannelsSelected.
                ChannelNames = new List<string>(numAnalogChannels + numIPChannels);
                ChannelNames.Add($"{ANALOG_CHANNEL_PREFIX} {ZERO_CHANNEL_NAME}"); // Channel number 0. It is always added.
                for (int aAnalogChannel = 0; aAnalogChannel < numAnalogChannels; aAnalogChannel++)
                {
                    ChannelNames.Add($"{ANALOG_CHANNEL_PREFIX} {aAnalogChannel + 1}");
                }
                for (int aIPChannel = 0; aIPChannel < numIPChannels; aIPChannel++)
                {
                    ChannelNames.Add($"{IP_CHANNEL_PREFIX} {aIPChannel + 1}");
                }
            }
        }

        // ******************************** EVENTS ********************************

        public event DeviceLib.Device.ConnectionEventHandler? ConnectionEvent;

        /// <summary>
        /// Raised from the device's UnrecEvent through UnrecEventHandler, and by RaiseUnrecEvent
        /// when BuildDevice runs out of reconnect attempts.
        /// </summary>
        public event DeviceLib.Device.UnrecEventHandler? UnrecEvent;

        /// <summary>
        /// Raised once for each triggered input, after its clips have been downloaded, and by
        /// RaisePushApiAlarm, which skips all filtering.
        /// </summary>
        public event DeviceLib.Device.AlarmEventHandler? AlarmEvent;

        public event DeviceLib.Device.HardDiskEventHandler? HardDiskEvent;

        /// <summary>
        /// Carries both video loss and video recovery. RaisePushApiVideoLoss and
        /// RaisePushApiVideoRecovered both raise it, so subscribers tell the two apart from the
        /// arguments.
        /// </summary>
        public event DeviceLib.Device.VideoLossEventHandler? VideoLossEvent;

        /// <summary>
        /// Raised after the queued clip download finishes. Unlike AlarmEvent, it is raised even
        /// when the device is not armed.
        /// </summary>
        public event DeviceLib.Device.VideoMaskingEventHandler? VideoMaskingEvent;

        public event DeviceLib.Device.MotionDetectionEventHandler? MotionDetectionEvent;

        public event DeviceLib.Device.ExitRegionEventHandler? ExitRegionEvent;

        public event DeviceLib.Device.EnterRegionEventHandler? EnterRegionEvent;

        public event DeviceLib.Device.LineCrossingEventHandler? LineCrossingEvent;

        public event DeviceLib.Device.IntrusionEventHandler? IntrusionEvent;

        /// <summary>
        /// OnPropertyChanged raises this on whatever thread made the change, so background tasks
        /// and timer callbacks can raise it off the UI thread. Connectivity updates go through
        /// RunConnectivityUi first.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        // ******************************** MEMBERS ********************************

        private async Task<GenericEventArgs> SaveTriggeredVideosToDiskAsync(GenericEventArgs args)
        {
            // Keeps only the changeset entries whose flag is true. When any exist and the device
            // is armed, it downloads clips for each entry separately, giving each download its own
            // one-entry argument object.
            List<Tuple<int, bool, int>> collection = args.Changeset.Where(c => c.Item2).ToList<Tuple<int, bool, int>>();
            if (collection.Count > 0 && IsArmed)
            {
                foreach (Tuple<int, bool, int> c in collection)
                {
                    Tuple<int, bool, int> singleCouple = new Tuple<int, bool, int>(c.Item1, c.Item2, c.Item3);
                    // Reassigning args does not affect the loop, because the loop walks the list
                    // filtered above.
                    args = new GenericEventArgs([singleCouple], args.Vendor, args.LoginId, args.AlarmUniqueId);
                    await SaveVideoToDiskAsync(args);
                }
            }

            // Returns the original args when nothing was triggered or the device is disarmed, and
            // otherwise the last one-entry args. Example: entries for channels 1 and 3 both true →
            // two downloads, and the caller receives args holding only channel 3.
            return args;
        }

        /// <summary>
        /// An instance field, so it is initialised only when an object is built. By then the static
        /// max_threads has already been read from the config, even though it is declared further
        /// down. The analytics handlers send their clip downloads through this queue, keyed by the
        /// alarm's unique id.
        /// </summary>
        private readonly DeviceLib.Utils.AsyncTaskQueue _eventQueue = new DeviceLib.Utils.AsyncTaskQueue(max_threads);

        private bool theIsDestroyed = false;
        /// <summary>
        /// Created by the app-key constructor or by BuildDevice, and disposed and set to null in
        /// Dispose. Almost every member checks it and its Device for null before use, because both
        /// can be missing at any time.
        /// </summary>
        public BRAVANIA.Services.Interfaces.IDeviceLibServiceBase? deviceLibService;
        /// <summary>
        /// BuildDevice calls this after each connect or reconnect, except for Ezviz and SQS-based
        /// Uniview devices. Its bool result is not read.
        /// </summary>
        public Func<DeviceViewModel, bool>? ManageCallbacksDelegate { get; set; } = null;
        /// <summary>
        /// Taken with Monitor.TryEnter in CheckConnectivity, SetOnline and SetOffline. On one
        /// instance those never overlap, and a second caller gives up at once instead of waiting.
        /// </summary>
        private readonly object theConnectivityCheckLock = new object();
        /// <summary>
        /// Stored by SetSelfMonitoring so the timer callback and ForceReconnect can pass the same
        /// keys to CheckConnectivity.
        /// </summary>
        private string? _appKey;
        private string? _secretKey;

        /// <summary>
        /// Created at most once by SetSelfMonitoring. StopSelfMonitoring disposes it and sets it to
        /// null, which lets monitoring be started again.
        /// </summary>
        private Timer? checkConnectivityTimer = null;
        /// <summary>
        /// Runs when a CheckConnectivity pass ends ONLINE after starting in another level, and
        /// after a successful SetOnline.
        /// </summary>
        private Action<DeviceViewModel>? _postConnectAction;
        /// <summary>
        /// Runs at the end of every CheckConnectivity pass that got a slot in the shared semaphore,
        /// whatever the outcome.
        /// </summary>
        private Action<DeviceViewModel>? _onConnectivityAttemptCompleted;
        /// <summary>
        /// Últim nivell de connectivitat notificat cap a la CRA (només actualitzat en cridar
        /// <see cref="HandleConnectivityLevelChange"/> amb <c>forceNotification</c> = true).
        /// Serveix per decidir quan cal enviar una alarma "recuperat" quan el nivell SDK torna a ONLINE
        /// després de qualsevol sequela OFFLINE (curta o llarga, prèviament notificada o no).
        /// </summary>
        private ConnectivityLevels lastNotifiedConnectivityToArc = ConnectivityLevels.UNKNOWN;
        /// <summary>
        /// These delegates are created once in the parameterless constructor. Every += and -= uses
        /// the same delegate object, so unsubscribing removes exactly what was subscribed.
        /// </summary>
        private readonly DeviceLib.Device.ConnectionEventHandler connectionEventHandler;
        private readonly DeviceLib.Device.UnrecEventHandler unrecEventHandler;
        private readonly DeviceLib.Device.AlarmEventHandler alarmEventHandler;
        private readonly DeviceLib.Device.HardDiskEventHandler hardDiskEventHandler;
        private readonly DeviceLib.Device.VideoLossEventHandler videoLossEventHandler;
        private readonly DeviceLib.Device.VideoMaskingEventHandler videoMaskingEventHandler;
        private readonly DeviceLib.Device.MotionDetectionEventHandler motionDetectionEventHandler;
        private readonly DeviceLib.Device.ExitRegionEventHandler exitRegionEventHandler;
        private readonly DeviceLib.Device.EnterRegionEventHandler enterRegionEventHandler;
        private readonly DeviceLib.Device.LineCrossingEventHandler lineCrossingEventHandler;
        private readonly DeviceLib.Device.IntrusionEventHandler intrusionEventHandler;

        // ******************************** FIELDS ********************************

        private int IDdevice;

        [ProtoMember(1)]
        private string? friendlyName;

        [ProtoMember(2)]
        private string? deviceID;

        /// <summary>
        /// For Ezviz cloud devices the constructor stores the device serial here instead of an
        /// address, and GetSubEzvizDevices removes duplicates by comparing this value.
        /// </summary>
        [ProtoMember(3)]
        private string? ipaddress = string.Empty;

        [ProtoMember(4)]
        private int port;

        [ProtoMember(5)]
        private string? username = string.Empty;

        [ProtoMember(6)]
        private string? password = string.Empty;

        /// <summary>
        /// Stored exactly as set. The Vendor getter normalises the unknown spellings, but LogPrefix
        /// reads this raw field.
        /// </summary>
        [ProtoMember(7)]
        private string? vendor = BRAVANIA.Global.UNKNOWN_STRING;

        /// <summary>
        /// Not serialized. It is filled after connecting from the device's DevVendor, and setting
        /// it also updates Vendor.
        /// </summary>
        private DeviceLib.DeviceVendor? theDeviceVendor = null;

        /// <summary>
        /// Starts as the "&lt;no group&gt;" placeholder, and the Group setter turns null or empty
        /// input back into that placeholder.
        /// </summary>
        [ProtoMember(8)]
        private string? group = DEFAULT_GROUP;

        [ProtoMember(22)]
        private string? notes;

        /// <summary>
        /// Set by a manual disconnect. While true, BuildDevice does nothing unless forced, and
        /// CheckConnectivity, SetOnline, SetOffline and ReconcileConnectivityLevel do nothing at
        /// all.
        /// </summary>
        [ProtoMember(23)]
        private bool isDisconnected;

        [ProtoMember(24)]
        private int rtspPort;

        /// <summary>
        /// Passed to the device service as its stream key before each time query in
        /// CheckDeviceTime.
        /// </summary>
        [ProtoMember(25)]
        private string secretKey = string.Empty;

        /// <summary>
        /// Not serialized. BuildDevice replaces it with any non-empty serial the device reports and
        /// writes the new value to t_devices.
        /// </summary>
        private string serialNumber = string.Empty;

        private bool isCloud = false;
        /// <summary>
        /// Null means not decided yet. On the first online connect, BuildDevice copies IsCloud into
        /// it and saves it. EndEdit sets it back to null when the address, port or user changes, so
        /// it is decided again.
        /// </summary>
        private bool? isP2P = null;
        private bool isShared = false;

        private DeviceStatus status = DeviceStatus.UNKNOWN_DEVICE;

        /// <summary>
        /// Holds text, not a DateTime. It starts with the "never" resource and is set to local now
        /// whenever ConnectivityLevel moves to anything other than ONLINE.
        /// </summary>
        private string theLastUpdateDatetime = Properties.Resources.DeviceLastTimeOfflineNever;
        private DateTime theDeviceDate = DateTime.MinValue;
        private string theDeviceTime = DateTime.MinValue.ToShortTimeString();

        /// <summary>
        /// Set for the length of a BuildDevice pass. BuildDevice, CheckConnectivity, SetOnline and
        /// SetOffline all back off while it is true.
        /// </summary>
        private bool isConnectingValue = false;
        
        /// <summary>
        /// Set true after a successful online connect and false in ResetDefaults. Downloads for
        /// alarm and analytics events only happen while it is true.
        /// </summary>
        private bool isArmed = false;

        private ConnectivityLevels connectivityLevel = ConnectivityLevels.UNKNOWN;

        // page : Alarm Signals _ GROUP SIGNAL TYPES
        [ProtoMember(9)]
        private bool subscribeToConnectionStatus; //Analog Alarm 

        // page : Alarm Signals _ GROUP TRIGGERED ALARMS
        [ProtoMember(10)]
        private bool subscribeToAlarmIn; //in SDK Named as "Alarm message input"

        [ProtoMember(11)]
        private bool subscribeToHDDEvent;

        [ProtoMember(12)]
        private bool subscribeToVideoLoss;

        [ProtoMember(13)]
        private bool subscribeToVideoMasking;

        /// <summary>
        /// Starts empty, with no inputs and no channels, so AlarmEventHandler finds no input until
        /// SetAlarmInVideoMatrix has run.
        /// </summary>
        [ProtoMember(14)]
        private AlarmInVideoMatrix videoMatrix = new AlarmInVideoMatrix(0, 0, 0);

        [ProtoMember(17)]
        private bool subscribeToMotionDetection;

        [ProtoMember(18)]
        private bool subscribeToLineCrossing;

        [ProtoMember(21)]
        private bool subscribeToExitRegion;

        [ProtoMember(19)]
        private bool subscribeToEnterRegion;

        [ProtoMember(20)]
        private bool subscribeToIntrusion;

        [ProtoMember(15)]
        private PeriodViewModel assignedPeriod = new PeriodViewModel(0, PeriodType.Always);

        // ******************************** METHODS ********************************

        // Call it from your static test to override the AppServices-based resolution.
        public static void SetUnitTestDeviceManager(BRAVANIA.Services.Interfaces.IDeviceManager deviceManager)
        {
            // The value is held in an AsyncLocal. The override is therefore seen only by the
            // current async flow and the flows it starts, so tests running in parallel keep
            // separate managers.
            UnitTestDeviceManager.Value = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        }

        public static void ClearUnitTestDeviceManager()
        {
            UnitTestDeviceManager.Value = null;
        }

        /// <summary>
        /// Order of lookup: the test override first, then the application's service provider. With
        /// neither in place it throws rather than returning null.
        /// </summary>
        private static BRAVANIA.Services.Interfaces.IDeviceManager ResolveDeviceManager()
        {
            if (UnitTestDeviceManager.Value is not null)
            {
                return UnitTestDeviceManager.Value;
            }

            return ResolveAppDeviceManager();
        }

        // Kept apart so the test override above works where the WPF App type cannot load.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static BRAVANIA.Services.Interfaces.IDeviceManager ResolveAppDeviceManager()
        {
            if (App.Services is null)
            {
                throw new InvalidOperationException("Application service provider is not initialized. For unit tests, call DeviceViewModel.SetUnitTestDeviceManager first.");
            }

            return App.Services.GetRequiredService<BRAVANIA.Services.Interfaces.IDeviceManager>();
        }

        /// <summary>
        /// Wires all handler delegates, turns on connection-status subscription and sets the
        /// default Always period. It leaves IsConnecting true, and since BuildDevice and
        /// CheckConnectivity return early while it is true, something must clear it before a
        /// connect can start.
        /// </summary>
        private DeviceViewModel()
        {
            this.IsConnecting = true;

            this.alarmEventHandler = AlarmEventHandler;
            this.hardDiskEventHandler = HardDiskErrorEventHandler;
            this.videoLossEventHandler = VideoLossEventHandler;
            this.videoMaskingEventHandler = VideoMaskingEventHandler;
            this.motionDetectionEventHandler = MotionDetectionEventHandler;
            this.exitRegionEventHandler = ExitRegionEventHandler;
            this.enterRegionEventHandler = EnterRegionEventHandler;
            this.lineCrossingEventHandler = LineCrossingEventHandler;
            this.intrusionEventHandler = IntrusionEventHandler;
            this.connectionEventHandler = ConnectionEventHandler;
            this.unrecEventHandler = UnrecEventHandler;

            this.subscribeToConnectionStatus = true;
            this.assignedPeriod = new PeriodViewModel(0, PeriodType.Always);
            // No service exists yet at this point, so this call changes nothing. The constructors
            // that set up a service call it again.
            this.AttachUnrecHandler();
        }

        /// <summary>
        /// Ezviz devices keep only connection-status subscription, which the base constructor
        /// already turned on. All other devices also subscribe to alarm inputs.
        /// </summary>
        private DeviceViewModel(bool isEzviz) : this()
        {
            if (isEzviz)
            {
                this.subscribeToConnectionStatus = true;
            }
            else
            {
                this.subscribeToAlarmIn = true;
            }
        }

        /// <summary>
        /// Builds an Ezviz cloud camera from an account listing. The serial fills both DeviceID and
        /// IPAddr, the device has no port or credentials, and IsConnecting is cleared at the end.
        /// </summary>
        public DeviceViewModel(string anAccessTokenStr, string aFriendlyName, string deviceId, string aSerial, int aShared, string aSessionIdStr, string aNotes) : this(true)
        {
            FriendlyName = aFriendlyName;
            DeviceID = aSerial;
            IPAddr = aSerial;
            Port = 0;
            Username = string.Empty;
            Password = string.Empty;
            IsCloud = true;
            IsShared = (aShared != 0);
            Notes = string.Empty;
            AssignedPeriod = new PeriodViewModel(0, PeriodType.Always);
            Group = BRAVANIA.Global.EZVIZ_STRING;
            this.DeviceVendor = DeviceLib.DeviceVendor.EZVIZ;
            Vendor = BRAVANIA.Global.EZVIZ_STRING;
            LastUpdateDatetime = DateTime.Now.ToString();
            IsConnecting = false;

            this.AttachUnrecHandler();
        }

        /// <summary>
        /// Creates the device service at once through the device manager, using the app and secret
        /// keys, and copies its status. This constructor does not call the parameterless one.
        /// </summary>
        public DeviceViewModel(string anAppKey, string aSecretKey)
        {
            this.IsConnecting = true;
            Group = BRAVANIA.Global.EZVIZ_STRING;
            this.DeviceVendor = DeviceLib.DeviceVendor.EZVIZ;
            Vendor = BRAVANIA.Global.EZVIZ_STRING;

            deviceLibService = ResolveDeviceManager().CreateDevice(anAppKey, aSecretKey);

            // Reads the status object from the shared DeviceStatus table at the position given by
            // the SDK status's numeric value. UpdateConnectedDevicesLedger depends on status
            // objects coming from that table, because it compares them by reference.
            Status = DeviceStatus.Statuses[(int)deviceLibService.Device!.Status];

            IsConnecting = false;
            this.AttachUnrecHandler();
        }

        /// <summary>
        /// Builds a device from its individual saved settings. Alarm-input subscription is on from
        /// the chained constructor, and IsConnecting is still true from the base constructor.
        /// </summary>
        public DeviceViewModel(string aFriendlyName, string deviceId, string anIpAddress, int aPort, string anUsername, string aPassword, string aGroup, string aNotes, int anRTSPPort, string aSecretKey, bool isDisconnected, int aIDDevice) : this(false)
        {
            this.IDdevice = aIDDevice;
            FriendlyName = aFriendlyName;
            DeviceID = deviceId;
            IPAddr = anIpAddress;
            Username = anUsername;
            Password = aPassword;
            SecretKey = aSecretKey;
            Group = aGroup;
            Notes = aNotes;
            Port = aPort;
            this.RTSPPort = anRTSPPort;
            this.isDisconnected = isDisconnected;
            AssignedPeriod = new PeriodViewModel(0, PeriodType.Always);
        }

        /// <summary>
        /// Like the other simple properties below, the setter raises PropertyChanged only when the
        /// value really changes. Assigning the same value again is silent.
        /// </summary>
        public int IDDevice
        {
            get => IDdevice;
            set
            {
                if (value != IDdevice)
                {
                    IDdevice = value;
                    OnPropertyChanged("IDDevice");
                }
            }
        }

        public string? FriendlyName
        {
            get { return friendlyName; }
            set
            {
                if (value != friendlyName)
                {
                    friendlyName = value;
                    OnPropertyChanged("FriendlyName");
                }
            }
        }

        public string? DeviceID
        {
            get { return deviceID; }
            set
            {
                if (value != deviceID)
                {
                    deviceID = value;
                    OnPropertyChanged("DeviceID");
                }
            }
        }

        public string? IPAddr
        {
            get { return ipaddress; }
            set
            {
                if (value != ipaddress)
                {
                    ipaddress = value;
                    OnPropertyChanged("IPAddr");
                }
            }
        }

        public int Port
        {
            get { return port; }
            set
            {
                if (value != port)
                {
                    port = value;
                    OnPropertyChanged("Port");
                }
            }
        }

        public string? Username
        {
            get { return username; }
            set
            {
                if (value != username)
                {
                    username = value;
                    OnPropertyChanged("Username");
                }
            }
        }

        public string? Password
        {
            get { return password; }
            set
            {
                if (value != password)
                {
                    password = value;
                    OnPropertyChanged("Password");
                }
            }
        }

        public string? Vendor
        {
            get
            {
                // Treats null, empty, the UNKNOWN_STRING constant, the literal spellings listed
                // and the localised "unknown" resource all as unknown, and returns UNKNOWN_STRING
                // for each. Any other stored text is returned unchanged.
                if (string.IsNullOrEmpty(vendor) || vendor == null || vendor.Equals(BRAVANIA.Global.UNKNOWN_STRING, StringComparison.OrdinalIgnoreCase) || vendor.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ||
                vendor.Equals("Autodetectar", StringComparison.OrdinalIgnoreCase) || vendor.Equals("Desconocido", StringComparison.OrdinalIgnoreCase) || vendor.Equals(Properties.Resources.ListItemsUnknown, StringComparison.OrdinalIgnoreCase))
                {
                    return BRAVANIA.Global.UNKNOWN_STRING;
                }
                return vendor;
            }
            set
            {
                if (value != vendor)
                {
                    vendor = value;
                    OnPropertyChanged("Vendor");
                }
            }
        }

        /// <summary>
        /// When set to a non-null value, it also writes the vendor's text form to Vendor. Setting
        /// it to null leaves Vendor as it was.
        /// </summary>
        public DeviceLib.DeviceVendor? DeviceVendor
        {
            get { return theDeviceVendor; }
            set
            {
                if (theDeviceVendor != value)
                {
                    theDeviceVendor = value;
                    if(value != null)
                    {
                        Vendor = value.ToString();
                    }
                    
                    OnPropertyChanged("DeviceVendor");
                }
            }
        }

        public string? Group
        {
            get { return group; }
            set
            {
                if (value != group)
                {
                    // The comparison uses the raw value, so setting "" while group already holds
                    // the placeholder still stores the placeholder again and raises
                    // PropertyChanged.
                    group = string.IsNullOrEmpty(value) ? DEFAULT_GROUP : value;
                    OnPropertyChanged("Group");
                }
            }
        }

        public string? Notes
        {
            get { return notes; }
            set
            {
                if (value != notes)
                {
                    notes = value;
                    OnPropertyChanged("Notes");
                }
            }
        }

        public bool IsDisconnected
        {
            get { return isDisconnected; }
            set
            {
                if (value != isDisconnected)
                {
                    isDisconnected = value;
                    OnPropertyChanged("IsDisconnected");
                }
            }
        }

        public int RTSPPort
        {
            get { return rtspPort; }
            set
            {
                if (value != rtspPort)
                {
                    rtspPort = value;
                    OnPropertyChanged("RTSPPort");
                }
            }
        }

        public string? SecretKey
        {
            get { return secretKey; }
            set
            {
                if (value != secretKey)
                {
                    secretKey = value!;
                    OnPropertyChanged("SecretKey");
                }
            }
        }

        public string? SerialNumber
        {
            get { return serialNumber; }
            set
            {
                if (serialNumber != value)
                {
                    serialNumber = value!;
                    OnPropertyChanged("SerialNumber");
                }
            }
        }

        public DeviceStatus Status
        {
            get { return status; }
            set
            {
                if (value != status)
                {
                    status = value;
                    OnPropertyChanged("Status");
                    // Status is one of the two inputs to the connected-devices registry, so each
                    // change refreshes the registration.
                    UpdateConnectedDevicesLedger();
                }
            }
        }

        public string LastUpdateDatetime
        {
            get { return theLastUpdateDatetime!; }
            set
            {
                if (theLastUpdateDatetime != value)
                {
                    theLastUpdateDatetime = value;
                    OnPropertyChanged("LastUpdateDatetime");
                }
            }
        }

        public bool IsCloud
        {
            get { return isCloud; }
            private set
            {
                if (value != isCloud)
                {
                    isCloud = value;
                    OnPropertyChanged("IsCloud");
                }
            }
        }

        /// <summary>
        /// A change is also copied to the live SDK device when one exists, so the next connection
        /// uses it.
        /// </summary>
        public bool? IsP2P
        {
            get { return isP2P; }
            set
            {
                if (value != isP2P)
                {
                    isP2P = value;

                    if (deviceLibService?.Device is not null)
                    {
                        deviceLibService.Device.IsP2P = value;
                    }

                    OnPropertyChanged("IsP2P");
                }
            }
        }

        public bool IsShared
        {
            get { return isShared; }
            private set
            {
                if (value != isShared)
                {
                    isShared = value;
                    OnPropertyChanged("IsShared");
                }
            }
        }

        public bool IsConnecting
        {
            get { return isConnectingValue; }
            set
            {
                if (isConnectingValue != value)
                {
                    isConnectingValue = value;
                    OnPropertyChanged("IsConnecting");
                }
            }
        }

        /// <summary>
        /// The setter calls Arm or Disarm on the service on every assignment, even one that does
        /// not change the value. It raises no PropertyChanged, so bindings do not see arming
        /// changes.
        /// </summary>
        public bool IsArmed
        {
            get { return isArmed; }
            private set
            {
                if (deviceLibService?.Device is not null)
                {
                    if (value)
                    {
                        deviceLibService.Arm();
                    }
                    else
                    {
                        deviceLibService.Disarm();
                    }
                }
                isArmed = value;
            }
        }

        /// <summary>
        /// Any move away from ONLINE, to UNKNOWN or OFFLINE, stamps LastUpdateDatetime with local
        /// now and clears the device date and time shown. A move back to ONLINE leaves them for
        /// CheckDeviceTime to fill. Each change also refreshes the connected-devices registry.
        /// </summary>
        public ConnectivityLevels ConnectivityLevel
        {
            get { return connectivityLevel; }
            set
            {
                if (value != connectivityLevel)
                {
                    connectivityLevel = value;
                    if (connectivityLevel != ConnectivityLevels.ONLINE)
                    {
                        LastUpdateDatetime = DateTime.Now.ToString();
                        DeviceDate = DateTime.MinValue;
                        DeviceTime = "0:00";
                    }
                    OnPropertyChanged("ConnectivityLevel");
                    UpdateConnectedDevicesLedger();
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, this raises PropertyChanged on every assignment, even of the
        /// same value.
        /// </summary>
        public DateTime DeviceDate
        {
            get { return theDeviceDate; }
            set
            {
                theDeviceDate = value;
                OnPropertyChanged("DeviceDate");
            }
        }

        public string DeviceTime
        {
            get { return theDeviceTime!; }
            set
            {
                // Null is ignored, so DeviceTime never becomes null, even though the
                // ConnectivityLevel setter resets the time text.
                if (theDeviceTime != value && value != null)
                {
                    theDeviceTime = value;
                    OnPropertyChanged("DeviceTime");
                }
            }
        }

        /// <summary>
        /// Each subscription setter works only when a service and a device exist. Otherwise the
        /// assignment is dropped and the flag keeps its old value, so SetPrivateSubscriptions must
        /// be used to set flags before connecting. Changing this flag attaches or detaches the
        /// connection and UNREC handlers and copies the device's current level.
        /// </summary>
        public bool SubscribeToConnectionStatus
        {
            get { return subscribeToConnectionStatus; }
            set
            {
                if (value != subscribeToConnectionStatus && deviceLibService is not null)
                {
                    if (deviceLibService?.Device is not null)
                    {
                        subscribeToConnectionStatus = value;
                        if (subscribeToConnectionStatus)
                        {
                            deviceLibService.Device.ConnectionEvent += connectionEventHandler;
                            deviceLibService.Device.UnrecEvent += unrecEventHandler;
                            ConnectivityLevel = (ConnectivityLevels)deviceLibService.Device.ConnLevel;
                        }
                        else
                        {
                            deviceLibService.Device.ConnectionEvent -= connectionEventHandler;
                            deviceLibService.Device.UnrecEvent -= unrecEventHandler;
                        }
                        OnPropertyChanged("SubscribeToConnectionStatus");
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as SubscribeToConnectionStatus, for the alarm-input event. The handler also
        /// checks this flag itself, so a cleared flag stops forwarding even if the handler is still
        /// attached.
        /// </summary>
        public bool SubscribeToAlarmIn
        {
            get { return subscribeToAlarmIn; }
            set
            {
                if (value != subscribeToAlarmIn && deviceLibService is not null)
                {
                    if (deviceLibService?.Device is not null)
                    {
                        subscribeToAlarmIn = value;
                        if (subscribeToAlarmIn)
                        {
                            deviceLibService.Device.AlarmEvent += alarmEventHandler;
                        }
                        else
                        {
                            deviceLibService.Device.AlarmEvent -= alarmEventHandler;
                        }
                        OnPropertyChanged("SubscribeToAlarmIn");
                    }
                }
            }
        }

        public bool SubscribeToHDDEvent
        {
            get { return subscribeToHDDEvent; }
            set
            {
                if (value != subscribeToHDDEvent && deviceLibService is not null)
                {
                    if (deviceLibService?.Device is not null)
                    {
                        subscribeToHDDEvent = value;
                        if (subscribeToHDDEvent)
                        {
                            deviceLibService.Device.HardDiskEvent += hardDiskEventHandler;
                        }
                        else
                        {
                            deviceLibService.Device.HardDiskEvent -= hardDiskEventHandler;
                        }
                        OnPropertyChanged("SubscribeToHDDEvent");
                    }
                }
            }
        }

        public bool SubscribeToVideoLoss
        {
            get { return subscribeToVideoLoss; }
            set
            {
                if (value != subscribeToVideoLoss && deviceLibService is not null)
                {
                    if (deviceLibService?.Device is not null)
                    {
                        subscribeToVideoLoss = value;
                        if (subscribeToVideoLoss)
                        {
                            deviceLibService.Device.VideoLossEvent += videoLossEventHandler;
                        }
                        else
                        {
                            deviceLibService.Device.VideoLossEvent -= videoLossEventHandler;
                        }
                        OnPropertyChanged("SubscribeToVideoLoss");
                    }
                }
            }
        }

        public bool SubscribeToVideoMasking
        {
            get { return subscribeToVideoMasking; }
            set
            {
                if (value != subscribeToVideoMasking && deviceLibService is not null)
                {
                    if (deviceLibService?.Device is not null)
                    {
                        subscribeToVideoMasking = value;
                        if (subscribeToVideoMasking)
                        {
                            deviceLibService.Device.VideoMaskingEvent += videoMaskingEventHandler;
                        }
                        else
                        {
                            deviceLibService.Device.VideoMaskingEvent -= videoMaskingEventHandler;
                        }
                        OnPropertyChanged("SubscribeToVideoMasking");
                    }
                }
            }
        }

        public bool SubscribeToMotionDetection
        {
            get { return subscribeToMotionDetection; }
            set
            {
                if (value != subscribeToMotionDetection && deviceLibService is not null)
                {
                    if (deviceLibService?.Device is not null)
                    {
                        subscribeToMotionDetection = value;
                        if (subscribeToMotionDetection)
                        {
                            deviceLibService.Device.MotionDetectionEvent += motionDetectionEventHandler;
                        }
                        else
                        {
                            deviceLibService.Device.MotionDetectionEvent -= motionDetectionEventHandler;
                        }
                        OnPropertyChanged("SubscribeToMotionDetection");
                    }
                }
            }
        }

        public bool SubscribeToLineCrossing
        {
            get { return subscribeToLineCrossing; }
            set
            {
                if (value != subscribeToLineCrossing && deviceLibService is not null)
                {
                    if (deviceLibService?.Device is not null)
                    {
                        subscribeToLineCrossing = value;
                        if (subscribeToLineCrossing)
                        {
                            deviceLibService.Device.LineCrossingEvent += lineCrossingEventHandler;
                        }
                        else
                        {
                            deviceLibService.Device.LineCrossingEvent -= lineCrossingEventHandler;
                        }
                        OnPropertyChanged("SubscribeToLineCrossing");
                    }
                }
            }
        }

        public bool SubscribeToExitRegion
        {
            get { return subscribeToExitRegion; }
            set
            {
                if (value != subscribeToExitRegion && deviceLibService is not null)
                {
                    if (deviceLibService?.Device is not null)
                    {
                        subscribeToExitRegion = value;
                        if (subscribeToExitRegion)
                        {
                            deviceLibService.Device.ExitRegionEvent += exitRegionEventHandler;
                        }
                        else
                        {
                            deviceLibService.Device.ExitRegionEvent -= exitRegionEventHandler;
                        }
                        OnPropertyChanged("SubscribeToExitRegion");
                    }
                }
            }
        }

        public bool SubscribeToEnterRegion
        {
            get { return subscribeToEnterRegion; }
            set
            {
                if (value != subscribeToEnterRegion && deviceLibService is not null)
                {
                    if (deviceLibService?.Device is not null)
                    {
                        subscribeToEnterRegion = value;
                        if (subscribeToEnterRegion)
                        {
                            deviceLibService.Device.EnterRegionEvent += enterRegionEventHandler;
                        }
                        else
                        {
                            deviceLibService.Device.EnterRegionEvent -= enterRegionEventHandler;
                        }
                        OnPropertyChanged("SubscribeToEnterRegion");
                    }
                }
            }
        }

        public bool SubscribeToIntrusion
        {
            get { return subscribeToIntrusion; }
            set
            {
                if (value != subscribeToIntrusion && deviceLibService is not null)
                {
                    if (deviceLibService?.Device is not null)
                    {
                        subscribeToIntrusion = value;
                        if (subscribeToIntrusion)
                        {
                            deviceLibService.Device.IntrusionEvent += intrusionEventHandler;
                        }
                        else
                        {
                            deviceLibService.Device.IntrusionEvent -= intrusionEventHandler;
                        }
                        OnPropertyChanged("SubscribeToIntrusion");
                    }
                }
            }
        }

        /// <summary>
        /// Replaced as a whole by SetAlarmInVideoMatrix. Edits to a single selection inside the
        /// matrix raise no PropertyChanged here.
        /// </summary>
        public AlarmInVideoMatrix VideoMatrix
        {
            get { return videoMatrix!; }
            set
            {
                if (value != videoMatrix)
                {
                    videoMatrix = value;
                    OnPropertyChanged("VideoMatrix");
                }
            }
        }

        public PeriodViewModel AssignedPeriod
        {
            get { return this.assignedPeriod; }
            set
            {
                // Null is ignored, so the property is never left empty. Dispose's null assignment
                // also leaves the current period in place.
                if (value != null && value != this.assignedPeriod)
                {
                    this.assignedPeriod.PropertyChanged -= this.AssignedPeriodChanged;
                    this.assignedPeriod = value;
                    // Forwards every change inside the period as an AssignedPeriod change. The
                    // replaced period loses its handler, so a period reassigned later forwards once.
                    this.assignedPeriod.PropertyChanged += this.AssignedPeriodChanged;
                    OnPropertyChanged("AssignedPeriod");
                }
            }
        }

        /// <summary>
        /// Sets only the flags whose argument has a value and leaves the others alone. No
        /// PropertyChanged is raised and no handler is attached. The flags take effect at the next
        /// SyncDeviceEventHandlers, and at once in the handlers that check their own flag.
        /// </summary>
        public void SetPrivateSubscriptions(
            bool? subscribeToConnectionStatus = null,
            bool? subscribeToAlarmIn = null,
           bool? subscribeToHddEvent = null,
           bool? subscribeToVideoLoss = null,
           bool? subscribeToVideoMasking = null,
           bool? subscribeToMotionDetection = null,
           bool? subscribeToLineCrossing = null,
           bool? subscribeToEnterRegion = null,
           bool? subscribeToExitRegion = null,
           bool? subscribeToIntrusion = null)
        {
            // No se realiza ninguna operación sobre los eventos del SDK
            if (subscribeToConnectionStatus.HasValue)
            {
                this.subscribeToConnectionStatus = subscribeToConnectionStatus.Value;
            }

            if (subscribeToAlarmIn.HasValue)
            {
                this.subscribeToAlarmIn = subscribeToAlarmIn.Value;
            }

            if (subscribeToHddEvent.HasValue)
            {
                this.subscribeToHDDEvent = subscribeToHddEvent.Value;
            }

            if (subscribeToVideoLoss.HasValue)
            {
                this.subscribeToVideoLoss = subscribeToVideoLoss.Value;
            }

            if (subscribeToVideoMasking.HasValue)
            {
                this.subscribeToVideoMasking = subscribeToVideoMasking.Value;
            }

            if (subscribeToMotionDetection.HasValue)
            {
                this.subscribeToMotionDetection = subscribeToMotionDetection.Value;
            }

            if (subscribeToLineCrossing.HasValue)
            {
                this.subscribeToLineCrossing = subscribeToLineCrossing.Value;
            }

            if (subscribeToEnterRegion.HasValue)
            {
                this.subscribeToEnterRegion = subscribeToEnterRegion.Value;
            }

            if (subscribeToExitRegion.HasValue)
            {
                this.subscribeToExitRegion = subscribeToExitRegion.Value;
            }

            if (subscribeToIntrusion.HasValue)
            {
                this.subscribeToIntrusion = subscribeToIntrusion.Value;
            }
        }

        /// <summary>
        /// Snapshot taken by BeginEdit. CancelEdit restores from it, and both CancelEdit and
        /// EndEdit clear it.
        /// </summary>
        private string? cachedFriendlyName;
        private string? cachedDeviceID;
        private string? cachedGroup;
        private string? cachedIpAddress;
        private int cachedPort;
        private int cachedRTSPPort;
        private string? cachedUsername;
        private string? cachedPassword;
        private string? cachedSecretKey;
        private string? cachedNotes;
        private bool cachedIsDisconnected;
        private PeriodViewModel? cachedAssignedPeriod;

        private bool isInEditMode = false;
        public bool IsInEditMode
        {
            get { return isInEditMode; }
            set
            {
                if (isInEditMode != value)
                {
                    isInEditMode = value;
                    OnPropertyChanged("IsInEditMode");
                }
            }
        }

        public void BeginEdit()
        {
            // A second BeginEdit during an edit does nothing, so the snapshot keeps the values
            // from before the first change. Vendor, subscriptions and the video matrix are not in
            // the snapshot, so CancelEdit cannot undo changes to them.
            if (!isInEditMode)
            {
                this.cachedFriendlyName = friendlyName;
                this.cachedDeviceID = deviceID;
                this.cachedIpAddress = ipaddress;
                this.cachedPort = port;
                this.cachedRTSPPort = rtspPort;
                this.cachedUsername = Username;
                this.cachedPassword = Password;
                this.cachedSecretKey = secretKey;
                this.cachedGroup = group;
                this.cachedNotes = notes;
                this.cachedIsDisconnected = isDisconnected;
                this.cachedAssignedPeriod = assignedPeriod;

                IsInEditMode = true;
            }
        }

        /// <summary>
        /// Restores through the public setters, so bindings get PropertyChanged for every field
        /// that differed. It then clears the snapshot and leaves edit mode. It does nothing outside
        /// edit mode.
        /// </summary>
        public void CancelEdit()
        {
            if (isInEditMode)
            {
                this.FriendlyName = this.cachedFriendlyName;
                this.DeviceID = this.cachedDeviceID;
                this.IPAddr = this.cachedIpAddress;
                this.Port = this.cachedPort;
                this.RTSPPort = this.cachedRTSPPort;
                this.Username = this.cachedUsername;
                this.Password = this.cachedPassword;
                this.SecretKey = this.cachedSecretKey;
                this.Group = this.cachedGroup;
                this.Notes = this.cachedNotes;
                this.IsDisconnected = this.cachedIsDisconnected;
                // The snapshot holds the same period object that BeginEdit saw. If the period was
                // not replaced during the edit, the reference is equal and the setter does
                // nothing.
                this.AssignedPeriod = this.cachedAssignedPeriod!;

                this.cachedFriendlyName = null;
                this.cachedDeviceID = null;
                this.cachedIpAddress = null;
                this.cachedPort = 0;
                this.cachedRTSPPort = 0;
                this.cachedUsername = null;
                this.cachedPassword = null;
                this.cachedSecretKey = null;
                this.cachedGroup = null;
                this.cachedNotes = null;
                this.cachedIsDisconnected = false;
                this.cachedAssignedPeriod = null;

                IsInEditMode = false;
            }
        }

        /// <summary>
        /// Keeps the edited values and drops the snapshot. A change of address, port or user name
        /// resets IsP2P to null so BuildDevice decides it again. Example: port 8000 changed to 8001
        /// gives null, while a password-only change keeps IsP2P.
        /// </summary>
        public void EndEdit()
        {
            if (isInEditMode)
            {
                if (ipaddress != this.cachedIpAddress ||
                    port != this.cachedPort ||
                    username != this.cachedUsername)
                {
                    IsP2P = null;
                }

                this.cachedFriendlyName = null;
                this.cachedDeviceID = null;
                this.cachedIpAddress = null;
                this.cachedPort = 0;
                this.cachedRTSPPort = 0;
                this.cachedUsername = null;
                this.cachedPassword = null;
                this.cachedSecretKey = null;
                this.cachedGroup = null;
                this.cachedNotes = null;
                this.cachedIsDisconnected = false;
                this.cachedAssignedPeriod = null;

                IsInEditMode = false;
            }
        }

        public int EventServerCounter { get; set; } = 0;

        /// <summary>
        /// Built from the raw vendor field, so logs show whatever text was stored, not the
        /// normalised Vendor value.
        /// </summary>
        public string LogPrefix
        {
            get
            {
                return $"{this.vendor} | {this.deviceID}";
            }
        }
        public string GetLogPrefixCustom(string deviceId)
        {
            return $"{this.vendor} | {deviceId}";
        }

        /// <summary>
        /// Copies the time the SDK already holds into DeviceDate and DeviceTime. DateTime.MinValue
        /// means the SDK has no time, and then both are left unchanged.
        /// </summary>
        public void ApplyCachedDeviceTime()
        {
            DateTime aCachedTime = deviceLibService?.Device?.DateTimeFromSDK ?? DateTime.MinValue;
            if (aCachedTime == DateTime.MinValue)
            {
                return;
            }
            DeviceDate = aCachedTime;
            DeviceTime = aCachedTime.ToShortTimeString();
        }

        /// <summary>
        /// Shows the cached time at once, then asks the device for its current time in the
        /// background. The query runs only when the device is fully OK, online and not marked
        /// destroyed. The try block here covers only starting the background work.
        /// </summary>
        public void CheckDeviceTime()
        {
            try
            {
                ApplyCachedDeviceTime();
                TaskExtension.Run("CheckDeviceTime: " + $"{DeviceVendor} | {DeviceID}", () =>
                {
                    if (deviceLibService is null)
                    {
                        return;
                    }
                    if (deviceLibService?.Device is not null && !theIsDestroyed &&
                        deviceLibService?.Device?.Status == BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.EVERYTHING_OK &&
                        deviceLibService?.Device?.ConnLevel == BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE)
                    {
                        deviceLibService!.SetStreamKey(SecretKey);
                        DateTime aCurrentTime = deviceLibService.GetCurrentTime(true);
                        // A MinValue reply means the query got no time. The SDK's cached time is
                        // tried next, and if that is also MinValue the displayed values stay as
                        // they were.
                        if (aCurrentTime == DateTime.MinValue)
                        {
                            aCurrentTime = deviceLibService.Device!.DateTimeFromSDK;
                        }
                        if (aCurrentTime != DateTime.MinValue)
                        {
                            DeviceDate = aCurrentTime;
                            DeviceTime = DeviceDate.ToShortTimeString();
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Error(this.LogPrefix, Properties.Resources.MessageFailedConnectivity, ex);
            }
        }

        public void ResetDateTimeFromSDK()
        {
            deviceLibService?.Device?.ResetDateTimeFromSDK();
        }

        /// <summary>
        /// Asks the Ezviz account service for its cameras and builds one cloud view model per
        /// serial. Any other kind of service gives an empty list. On an exception, the error is
        /// logged and the devices built so far are returned.
        /// </summary>
        public List<DeviceViewModel> GetSubEzvizDevices()
        {
            List<DeviceViewModel> aSubDevices = new List<DeviceViewModel>();
            try
            {
                if (deviceLibService is BRAVANIA.Services.Interfaces.IDeviceLibServiceEzviz anEzvizService)
                {
                    List<EzvizDeviceInfo>? anEzvizDevicelist = anEzvizService.GetEzvizDevices();
                    if (anEzvizDevicelist != null && anEzvizDevicelist.Count > 0)
                    {
                        for (int anIndex = 0; anIndex < anEzvizDevicelist.Count; anIndex++)
                        {
                            EzvizDeviceInfo anEzvizDevice = anEzvizDevicelist[anIndex];
                            // Skips serials already added, because the cloud constructor puts the
                            // serial into IPAddr. A listing that names one serial twice gives one
                            // view model.
                            if (!aSubDevices.Any(x => x.IPAddr!.Equals(anEzvizDevice.deviceSerial)))
                            {
                                // The shared flag comes from the camera's first cameraInfo entry,
                                // and a device with no camera info counts as not shared.
                                aSubDevices.Add(new DeviceViewModel(
                                    deviceLibService.Device!.AccessTokenStr,
                                    anEzvizDevice.deviceName,
                                    anEzvizDevice.deviceSerial,
                                    anEzvizDevice.deviceSerial,
                                    anEzvizDevice.cameraInfo.Count > 0 ? Convert.ToInt32(anEzvizDevice.cameraInfo[0].isShared) : 0,
                                    deviceLibService.Device!.SessionIdStr,
                                    string.Empty));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Error(this.LogPrefix, "FAILED GETTING LIST OF EZVIZ DEVICES", ex);
            }
            return aSubDevices;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void AssignedPeriodChanged(object? sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("AssignedPeriod");
        }

        /// <summary>
        /// Read once when the type is first used. A missing setting converts to 0. A non-numeric
        /// value makes Convert throw during type initialisation.
        /// </summary>
        private static readonly int checkConnetivityTimeSeconds = Convert.ToInt32(BRAVANIA.Global.GetGlobalConfig("Timer_CheckConnectivity_Seconds"));

        private void AutoSaveVendorToDb()
        {
            // Saving the device goes through the global database lock so it cannot interleave with
            // other writes. Failures are logged and not rethrown, because this runs as a
            // fire-and-forget background task.
            lock (DatabaseManager.DatabaseLock)
            {
                try
                {
                    DatabaseManager.SaveDeviceComplete(this);
                }
                catch (Exception exC) { BRAVANIALogger.Error(this.LogPrefix, "Error auto-saving vendor to DB", exC); }
            }
        }

        /// <summary>
        /// Mirrors the SDK level into the view, with one exception: a view showing OFFLINE is not
        /// moved to ONLINE here. That recovery is left to the forced path, which also notifies.
        /// </summary>
        private void HandleUiConnectionEventNoForce()
        {
            ConnectivityLevels lvl = (ConnectivityLevels)deviceLibService!.Device!.ConnLevel;
            // Example: view OFFLINE and SDK ONLINE → return with nothing changed. View ONLINE and
            // SDK OFFLINE → the view shows OFFLINE at once.
            if (connectivityLevel == ConnectivityLevels.OFFLINE && lvl == ConnectivityLevels.ONLINE)
            {
                return;
            }
            ConnectivityLevel = lvl;
            UpdateConnectedDevicesLedger();
        }

        /// <summary>
        /// Decides whether to raise a connection event and when. A recovery to ONLINE is reported
        /// at once. A drop to OFFLINE is first timed with the device's offline stamp and reported
        /// only after the configured delay has passed.
        /// </summary>
        private void HandleUiConnectionEventForce()
        {
            ConnectivityLevels before = connectivityLevel;
            ConnectivityLevels sdkLevel = (ConnectivityLevels)deviceLibService!.Device!.ConnLevel;
            // A missing or non-numeric setting gives a 1-second delay, and a negative one gives 60
            // seconds. Examples: "30" → 30, "-5" → 60, no setting → 1.
            int offlineNotifyAfterSeconds = 1;
            if (int.TryParse(BRAVANIA.Global.GetGlobalConfig("Offline_Time_To_Notify_Seconds"), out int parsedOfflineNotifyAfterSeconds))
            {
                offlineNotifyAfterSeconds = parsedOfflineNotifyAfterSeconds;
            }
            int theTimeToNotifyAfterSeconds = offlineNotifyAfterSeconds >= 0 ? offlineNotifyAfterSeconds : 60;
            // -1 means no offline stamp is set. Otherwise it is the UTC seconds since the stamp.
            double timeElapsedSeconds = deviceLibService.Device.IsOfflineStampUnset(deviceLibService.Device.OfflineSince)
                ? -1.0
                : (DateTime.UtcNow - deviceLibService.Device.OfflineSince).TotalSeconds;
            // Requires a positive elapsed time, so an unset stamp never counts as elapsed,
            // whatever the delay.
            bool isOfflineTimeElapsed = timeElapsedSeconds > theTimeToNotifyAfterSeconds && timeElapsedSeconds > 0;

            // True when the view had a known level that differs from the SDK, or when the SDK is
            // ONLINE and the last level notified was OFFLINE. The second case covers a view that
            // already shows ONLINE without a recovery event having been sent.
            bool thereIsEvidenceOfPriorOfflineNotification =
                (before != ConnectivityLevels.UNKNOWN && before != sdkLevel) ||
                (sdkLevel == ConnectivityLevels.ONLINE &&
                lastNotifiedConnectivityToArc == ConnectivityLevels.OFFLINE);

            bool isConnectivityOnline = sdkLevel == ConnectivityLevels.ONLINE;

            // In effect: there is evidence of a change, and the SDK is either ONLINE or OFFLINE
            // with the delay elapsed. An SDK level of UNKNOWN never sends.
            bool shouldSendEvent = (thereIsEvidenceOfPriorOfflineNotification && isConnectivityOnline) ||
                                   (thereIsEvidenceOfPriorOfflineNotification && (isConnectivityOnline || sdkLevel == ConnectivityLevels.OFFLINE) && isOfflineTimeElapsed);

            if (shouldSendEvent)
            {
                if (thereIsEvidenceOfPriorOfflineNotification)
                {
                    LogDeviceStatus(before, sdkLevel);
                }

                ConnectivityLevel = sdkLevel;

                if (isOfflineTimeElapsed)
                {
                    BRAVANIALogger.InfoStatus(this.LogPrefix, $"[check_connectivity_x_seconds] Han pasado {Math.Max(0, Math.Round(timeElapsedSeconds))} segundos desde detectar el OFFLINE. Enviando cambio a la CRA.");
                }
                // Each notification gets a new GUID as its alarm unique id, so every event sent
                // can be told apart.
                deviceLibService.Device!.RaiseConnectionEvent((BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel)sdkLevel, 0, Guid.NewGuid().ToString());
                // Recording the notified level is what lets a later ONLINE reading be recognised
                // as a recovery from a reported OFFLINE.
                lastNotifiedConnectivityToArc = sdkLevel;
                // Clearing the stamp after sending means the next drop to OFFLINE starts a new
                // delay.
                deviceLibService.Device.ClearOfflineSince();
            }
            else if (thereIsEvidenceOfPriorOfflineNotification && sdkLevel == ConnectivityLevels.OFFLINE && deviceLibService.Device.IsOfflineStampUnset(deviceLibService.Device.OfflineSince))
            {
                // First forced call after a drop: start the offline clock without changing the
                // view. Trace with a 30-second delay: call 1 sets the stamp; a call 40 s later
                // finds 40 > 30, sets the view to OFFLINE and sends the event.
                deviceLibService.Device!.SetOffline(DateTime.UtcNow);
                BRAVANIALogger.Debug(this.LogPrefix, $"set_OfflineSince: {deviceLibService.Device.OfflineSince} :: {nameof(DeviceViewModel)}.{nameof(HandleConnectivityLevelChange)}");
            }
            else if (isConnectivityOnline)
            {
                // Reached when there is no evidence of a change and the SDK is ONLINE. This covers
                // a device seen online for the first time from UNKNOWN, which is announced as
                // ONLINE.
                if ((before == ConnectivityLevels.UNKNOWN || before == ConnectivityLevels.OFFLINE))
                {
                    LogDeviceStatus(before, sdkLevel);
                    ConnectivityLevel = sdkLevel;
                    deviceLibService.Device!.RaiseConnectionEvent((BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel)sdkLevel, 0, Guid.NewGuid().ToString());
                    lastNotifiedConnectivityToArc = ConnectivityLevels.ONLINE;
                }
            }
            // Refreshes the registry even when nothing was sent, since the view level may have
            // been changed above.
            UpdateConnectedDevicesLedger();
        }

        /// <summary>
        /// Re-raises the device's UNREC event with this view model as the sender.
        /// </summary>
        private void UnrecEventHandler(object sender, UnrecEventArgs args)
        {
            UnrecEvent?.Invoke(this, args);
        }

        /// <summary>
        /// Uses DeviceVendor without a null check, so it must be set before this is called.
        /// BuildDevice sets it from the device before its second call.
        /// </summary>
        public void RaiseUnrecEvent(object loginId, string? alarmUniqueID, List<Tuple<int, bool, int>>? changeset = null)
        {
            UnrecEvent?.Invoke(this, new UnrecEventArgs(this.DeviceVendor!.VendorEnum, loginId, alarmUniqueID, changeset));
        }

        private void ConnectionEventHandler(object? sender, ConnectionEventArgs args)
        {
            // The view level follows every SDK connection event, whatever the subscription and
            // arming state. The update waits for the UI thread.
            DeviceViewModel.RunConnectivityUi(() => this.ConnectivityLevel = (ConnectivityLevels)args.ConnectivityLevel);

            if (SubscribeToConnectionStatus)
            {
                // Forwards only when the device is armed, or when its status is not OK, which
                // covers devices that have not finished connecting.
                if (IsArmed || !Status.Equals(BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.EVERYTHING_OK))
                {
                    ConnectionEvent?.Invoke(this, args);
                }
            }
        }

        private void AttachUnrecHandler()
        {
            if (deviceLibService?.Device is not null)
            {
                // Removing before adding keeps a single subscription however often this runs, even
                // after the device object has been replaced.
                deviceLibService.Device.UnrecEvent -= this.unrecEventHandler;
                deviceLibService.Device.UnrecEvent += this.unrecEventHandler;
            }
        }

        /// <summary>
        /// Runs the forced connectivity path only when the view's level differs from the SDK's,
        /// comparing numeric values. Disconnected, destroyed or missing devices are left alone.
        /// </summary>
        public void ReconcileConnectivityLevel()
        {
            if (deviceLibService?.Device is null || theIsDestroyed || IsDisconnected)
            {
                return;
            }
            if ((int)ConnectivityLevel == (int)deviceLibService.Device.ConnLevel)
            {
                return;
            }
            HandleConnectivityLevelChange(forceNotification: true);
        }

        /// <summary>
        /// Both paths run on the UI thread and block the caller until they finish. A true value
        /// turns on the delay-and-notify logic, while false only mirrors the SDK level.
        /// </summary>
        private void HandleConnectivityLevelChange(bool forceNotification)
        {
            if (!forceNotification)
            {
                DeviceViewModel.RunConnectivityUi(() => this.HandleUiConnectionEventNoForce());
                return;
            }
            DeviceViewModel.RunConnectivityUi(() => this.HandleUiConnectionEventForce());
        }

        // Keeps the connected-devices ledger aligned with the current status and connectivity.
        private void UpdateConnectedDevicesLedger()
        {
            // Nothing is registered without a DeviceID. Dispose clears DeviceID, so later updates
            // to a disposed object are skipped.
            if (theIsDestroyed || string.IsNullOrWhiteSpace(this.DeviceID))
            {
                return;
            }

            // Registers only when Status is the very OK object from the status table, compared by
            // reference, and the view shows ONLINE. Every other combination unregisters.
            if (ReferenceEquals(Status, DeviceStatus.EVERYTHING_OK) && this.ConnectivityLevel == ConnectivityLevels.ONLINE)
            {
                BRAVANIA.ConnectedDevicesRegistry.TryRegisterSession(this.DeviceID);
            }
            else
            {
                BRAVANIA.ConnectedDevicesRegistry.TryUnregisterSession(this.DeviceID);
            }
        }

        private void LogDeviceStatus(ConnectivityLevels connLevelBefore, ConnectivityLevels connLevelAfter)
        {
            // Normally logs the real previous level. When the level did not change but a recovery
            // is being reported, it logs OFFLINE as the starting level. Example: before and after
            // both ONLINE, with OFFLINE last notified → "from OFFLINE TO ONLINE".
            ConnectivityLevels logFrom = connLevelBefore != connLevelAfter
                ? connLevelBefore
                : connLevelAfter == ConnectivityLevels.ONLINE &&
                  lastNotifiedConnectivityToArc == ConnectivityLevels.OFFLINE
                    ? ConnectivityLevels.OFFLINE
                    : connLevelBefore;
            BRAVANIALogger.InfoStatus(deviceLibService!.Device!.LogPrefix, $"[check_connectivity] Device went from {logFrom} TO {connLevelAfter}.");
        }

        /// <summary>
        /// The RaisePushApi methods pass events from an outside source straight to this object's
        /// events. Null arguments are ignored. They skip the subscription flags, the online check,
        /// arming and clip downloads.
        /// </summary>
        public void RaisePushApiAlarm(GenericEventArgs args)
        {
            if (args is null) return;
            BRAVANIALogger.Debug(this.LogPrefix, $"RaisePushApiAlarm: Inyectando alarma {args.AlarmUniqueId} desde fuente externa.");
            AlarmEvent?.Invoke(this, args);
        }

        public void RaisePushApiVideoLoss(GenericEventArgs args)
        {
            if (args is null) return;
            BRAVANIALogger.Debug(this.LogPrefix, $"RaisePushApiVideoLoss: Inyectando video loss {args.AlarmUniqueId} desde fuente externa.");
            VideoLossEvent?.Invoke(this, args);
        }

        /// <summary>
        /// Raises the same event as RaisePushApiVideoLoss, so only the arguments tell loss and
        /// recovery apart.
        /// </summary>
        public void RaisePushApiVideoRecovered(GenericEventArgs args)
        {
            if (args is null) return;
            BRAVANIALogger.Debug(this.LogPrefix, $"RaisePushApiVideoRecovered: Inyectando recuperación de vídeo {args.AlarmUniqueId} desde fuente externa.");
            VideoLossEvent?.Invoke(this, args);
        }

        public void RaisePushApiMotion(GenericEventArgs args)
        {
            if (args is null) return;
            BRAVANIALogger.Debug(this.LogPrefix, $"RaisePushApiMotion: Inyectando detección de movimiento {args.AlarmUniqueId} desde fuente externa.");
            MotionDetectionEvent?.Invoke(this, args);
        }

        public void RaisePushApiVideoMasking(GenericEventArgs args)
        {
            if (args is null) return;
            BRAVANIALogger.Debug(this.LogPrefix, $"RaisePushApiVideoMasking: Inyectando oclusión de vídeo {args.AlarmUniqueId} desde fuente externa.");
            VideoMaskingEvent?.Invoke(this, args);
        }

        public void RaisePushApiVideoMaskingEnd(GenericEventArgs args)
        {
            if (args is null) return;
            BRAVANIALogger.Debug(this.LogPrefix, $"RaisePushApiVideoMaskingEnd: Inyectando fin de oclusión de vídeo {args.AlarmUniqueId} desde fuente externa.");
            VideoMaskingEvent?.Invoke(this, args);
        }

        /// <summary>
        /// Raises HardDiskEvent directly, whatever the HDD subscription flag or the device's
        /// connectivity.
        /// </summary>
        public void RaisePushApiHardDisk(HardDiskEventArgs args)
        {
            if (args is null) return;
            BRAVANIALogger.Debug(this.LogPrefix, $"RaisePushApiHardDisk: Inyectando error de disco desde fuente externa.");
            HardDiskEvent?.Invoke(this, args);
        }

        public void RaisePushApiLineCrossing(GenericEventArgs args)
        {
            if (args is null) return;
            BRAVANIALogger.Debug(this.LogPrefix, $"RaisePushApiLineCrossing: Inyectando cruce de línea {args.AlarmUniqueId} desde fuente externa.");
            LineCrossingEvent?.Invoke(this, args);
        }

        public void RaisePushApiIntrusion(GenericEventArgs args)
        {
            if (args is null) return;
            BRAVANIALogger.Debug(this.LogPrefix, $"RaisePushApiIntrusion: Inyectando intrusión {args.AlarmUniqueId} desde fuente externa.");
            IntrusionEvent?.Invoke(this, args);
        }

        public void RaisePushApiEnterRegion(GenericEventArgs args)
        {
            if (args is null) return;
            BRAVANIALogger.Debug(this.LogPrefix, $"RaisePushApiEnterRegion: Inyectando entrada en región {args.AlarmUniqueId} desde fuente externa.");
            EnterRegionEvent?.Invoke(this, args);
        }

        public void RaisePushApiExitRegion(GenericEventArgs args)
        {
            if (args is null) return;
            BRAVANIALogger.Debug(this.LogPrefix, $"RaisePushApiExitRegion: Inyectando salida de región {args.AlarmUniqueId} desde fuente externa.");
            ExitRegionEvent?.Invoke(this, args);
        }

        public void RaisePushApiConnectivity(ConnectionEventArgs args)
        {
            if (args is null) return;
            BRAVANIALogger.Debug(this.LogPrefix, $"RaisePushApiConnectivity: Nivel {args.ConnectivityLevel} vía SQS. {BRAVANIA.Global.UUID_STRING}: {args.AlarmUniqueId}");
            // The view level and registry are updated on the UI thread before the event is
            // forwarded, so subscribers see the new level.
            DeviceViewModel.RunConnectivityUi(() =>
            {
                this.ConnectivityLevel = (ConnectivityLevels)args.ConnectivityLevel;
                this.UpdateConnectedDevicesLedger();
            });
            // Forwarded every time, unlike ConnectionEventHandler, which also needs the
            // subscription flag and the device to be armed or not yet OK.
            ConnectionEvent?.Invoke(this, args);
        }

        // This code added to correctly implement the disposable pattern.
        private bool disposedValue = false;
        /// <summary>
        /// Runs once, guarded by disposedValue. It disposes the SDK device, clears the settings
        /// through their setters so bindings update, disposes and drops the service, and finally
        /// stops the timer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The device is disposed before its owning service.
                    this.deviceLibService?.Device?.Dispose();

                    // Clearing DeviceID is what makes later registry updates for this object do
                    // nothing.
                    this.FriendlyName = null;
                    this.DeviceID = null;
                    this.IPAddr = null;
                    this.Username = null;
                    this.Password = null;
                    this.Notes = null;
                    this.LastUpdateDatetime = null!;
                    // The AssignedPeriod setter ignores null, so the current period stays
                    // attached.
                    this.AssignedPeriod = null!;
                    this.Group = null;
                    this.Vendor = null;
                    this.deviceLibService?.Dispose();
                    this.deviceLibService = null;

                    this.StopSelfMonitoring();
                }
                this.disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public void SetAlarmInVideoMatrix(int numAlarmInputs, int numAnalogChannels, int numIPChannels, bool performDB)
        {
            try
            {
                // Rows are read by the device's database id. The number of rows gives the input
                // count, and the first row supplies the stored analog and IP channel counts.
                List<Dictionary<string, object>> aStoredInputs = DatabaseManager.GetAlarmInVideoMatrix(IDdevice, null);
                if (aStoredInputs.Count > 0)
                {
                    int aStoredAnalogChannels = Convert.ToInt32(aStoredInputs[0].ContainsKey("NumAnalogChannels") ? aStoredInputs[0]["NumAnalogChannels"] : 0);
                    int aStoredIPChannels = Convert.ToInt32(aStoredInputs[0].ContainsKey("NumIPChannels") ? aStoredInputs[0]["NumIPChannels"] : 0);
                    // The stored layout is used when performDB is true or when it matches the
                    // counts the device reports. Otherwise a fresh all-false matrix is built.
                    // Example: stored 4 inputs, 8 analog, 0 IP against a device reporting 4/16/0 →
                    // with performDB false the stored selections are dropped.
                    if (performDB || (numAlarmInputs == aStoredInputs.Count && numAnalogChannels == aStoredAnalogChannels && numIPChannels == aStoredIPChannels))
                    {
                        // Built from the stored counts, not from the arguments, so when performDB
                        // forces this path the device's current counts are not used.
                        AlarmInVideoMatrix aMatrix = new AlarmInVideoMatrix(aStoredInputs.Count, aStoredAnalogChannels, aStoredIPChannels);
                        foreach (Dictionary<string, object> aStoredInput in aStoredInputs)
                        {
                            int anAlarmInNumber = Convert.ToInt32(aStoredInput["AlarmInNumber"]);
                            // Loads the saved channel selections for this input by the input's row
                            // id.
                            List<Dictionary<string, object>> aSelections = DatabaseManager.GetChannelSelections(Convert.ToInt32(aStoredInput["IDAlarmInVideo"]), null);
                            AlarmInVideoMatrix.AlarmInVideo? anAlarmInVideo = aMatrix.GetAlarmInVideo(anAlarmInNumber);
                            if (anAlarmInVideo == null)
                            {
                                BRAVANIALogger.Warning(this.LogPrefix, "Can not get the alarmInVideo because the VideoMatrix is not configured.");
                            }
                            else
                            {
                                foreach (Dictionary<string, object> aSelection in aSelections)
                                {
                                    int aChannelIndex = Convert.ToInt32(aSelection["ChannelIndex"]);
                                    bool anIsSelected = Convert.ToBoolean(aSelection["IsSelected"]);
                                    // Indexes beyond the row length are skipped, so a stored
                                    // selection for a channel the matrix no longer has does no
                                    // harm.
                                    if (aChannelIndex < anAlarmInVideo.ChannelsSelected.Count)
                                    {
                                        anAlarmInVideo.ChannelsSelected[aChannelIndex] = anIsSelected;
                                    }
                                }
                            }
                        }
                        // Replaces the whole matrix, which raises PropertyChanged, and then writes
                        // it back to the database.
                        VideoMatrix = aMatrix;
                        DatabaseManager.SaveDeviceVideoMatrix(this);
                    }
                    else
                    {
                        // Every path writes the matrix back after building it.
                        VideoMatrix = new AlarmInVideoMatrix(numAlarmInputs, numAnalogChannels, numIPChannels);
                        DatabaseManager.SaveDeviceVideoMatrix(this);
                    }
                }
                else
                {
                    VideoMatrix = new AlarmInVideoMatrix(numAlarmInputs, numAnalogChannels, numIPChannels);
                    DatabaseManager.SaveDeviceVideoMatrix(this);
                }
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Error(this.LogPrefix, "Error in SetAlarmInVideoMatrix", ex);
            }
        }

        /// <summary>
        /// AsyncLocal gives each async flow its own override, so tests running in parallel do not
        /// share a device manager.
        /// </summary>
        private static readonly AsyncLocal<BRAVANIA.Services.Interfaces.IDeviceManager?> UnitTestDeviceManager = new AsyncLocal<BRAVANIA.Services.Interfaces.IDeviceManager?>();
        /// <summary>
        /// Both values are read once. The clip window runs from device time minus PRE_ALARM_SECS to
        /// device time plus POST_ALARM_SECS. Example with 10 and 20 and device time 12:00:00 →
        /// 11:59:50 to 12:00:20.
        /// </summary>
        private static int PRE_ALARM_SECS = Convert.ToInt32(BRAVANIA.Global.GetGlobalConfig("Pre_Alarm_Seconds"));
        private static int POST_ALARM_SECS = Convert.ToInt32(BRAVANIA.Global.GetGlobalConfig("Post_Alarm_Seconds"));
        private static readonly string DEFAULT_GROUP = $"<{Resources.NoGroup}>";
        /// <summary>
        /// Read by the instance field _eventQueue. Static values are set before any instance
        /// exists, so every queue sees the configured value.
        /// </summary>
        private static int max_threads = Convert.ToInt32(BRAVANIA.Global.GetGlobalConfig("Max_Threads"));
        private static readonly int maxConcurrentConnectivityOps = ReadMaxConcurrentConnectivityOps();
        /// <summary>
        /// Static initialisers run in textual order, and this one needs the field just above. The
        /// semaphore is shared by every device, and CheckConnectivity takes a slot without waiting.
        /// </summary>
        private static readonly SemaphoreSlim connectivityGate = new SemaphoreSlim(maxConcurrentConnectivityOps, maxConcurrentConnectivityOps);
        /// <summary>
        /// Shared by all instances and safe to call from several threads at once. It names
        /// downloaded clip files and spreads out the first connectivity check of each device.
        /// </summary>
        private static Random theRandom = Random.Shared;

        /// <summary>
        /// Accepts only a positive integer from the config. Anything else, such as "0", "-3" or no
        /// setting, falls back to 24.
        /// </summary>
        private static int ReadMaxConcurrentConnectivityOps()
        {
            const int defaultConcurrent = 24;
            if (int.TryParse(BRAVANIA.Global.GetGlobalConfig("Max_Concurrent_Connectivity_Ops"), out int parsed) && parsed > 0)
            {
                return parsed;
            }
            return defaultConcurrent;
        }

        private void ReportVideoSkippedWhenDeviceUnavailable(GenericEventArgs? args, int? channel)
        {
            if (args is null || deviceLibService?.Device is null)
            {
                return;
            }
            // Logs one of two reasons: an SDK restart in progress takes priority, and otherwise
            // the device is not ONLINE. The channel is added to the message when one is known.
            string aReason = deviceLibService.Device.RestartSDKs
                ? "Se omite el vídeo de la alarma: el dispositivo está reiniciando el SDK"
                : "Se omite el vídeo de la alarma: el dispositivo no está ONLINE";
            BRAVANIALogger.Error(this.LogPrefix, $"Error al adjuntar vídeo | causa=dispositivo_sin_conexion_o_reiniciando | {aReason} | {BRAVANIA.Global.UUID_STRING}: {args.AlarmUniqueId}" + (channel.HasValue ? $" | Canal: {channel.Value}" : string.Empty));
        }

        /// <summary>
        /// Handles hardware alarm inputs. Events are ignored when not subscribed. They are logged
        /// as skipped when the device is offline, and only triggered inputs on an armed device are
        /// handled. Each input's clips are downloaded first and AlarmEvent is raised afterwards,
        /// once per input.
        /// </summary>
        private async void AlarmEventHandler(object sender, GenericEventArgs args)
        {
            if (!SubscribeToAlarmIn)
            {
                return;
            }
            if (deviceLibService?.Device?.ConnLevel != BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE)
            {
                ReportVideoSkippedWhenDeviceUnavailable(args, null);
                return;
            }

            // Item1 is the alarm input number and Item2 marks it as triggered. Entries whose flag
            // is false are dropped.
            List<Tuple<int, bool, int>> collection = args.Changeset.Where(c => c.Item2).ToList();
            if (collection.Count > 0 && IsArmed)
            {
                foreach (Tuple<int, bool, int> c in collection)
                {
                    GenericEventArgs argsfinal = args;
                    AlarmInVideoMatrix.AlarmInVideo? anAlarmInVideo = VideoMatrix.GetAlarmInVideo(c.Item1);
                    if (anAlarmInVideo == null)
                    {
                        BRAVANIALogger.Error(this.LogPrefix, $"Error al adjuntar vídeo | causa=matriz_video_no_configurada | No hay canales asociados en la matriz para la entrada de alarma | {BRAVANIA.Global.UUID_STRING}: {args.AlarmUniqueId} | Canal: {c.Item1}");
                        // Returns from the whole handler, so triggered inputs later in the same
                        // changeset are neither downloaded nor raised.
                        return;
                    }
                    // An input with no channels selected produces neither a download nor an
                    // AlarmEvent.
                    if (anAlarmInVideo.ChannelsSelected.Where(selected => selected).ToArray().Length != 0)
                    {
                        Tuple<int, bool, int> singleCouple = new Tuple<int, bool, int>(c.Item1, c.Item2, c.Item3);
                        argsfinal = new GenericEventArgs([singleCouple], args.Vendor, args.LoginId, args.AlarmUniqueId);
                        // Matrix index n is device channel n. The list-based overload skips index
                        // 0. Example: selections [false, true, false] download channel 1 only.
                        await SaveVideoToDiskAsync(anAlarmInVideo.ChannelsSelected, argsfinal);
                        AlarmEvent?.Invoke(this, argsfinal);
                    }
                }
            }
        }

        /// <summary>
        /// Forwards hard-disk events only when subscribed and the device is ONLINE. Offline events
        /// are dropped without a log.
        /// </summary>
        private void HardDiskErrorEventHandler(object sender, HardDiskEventArgs args)
        {
            if (!SubscribeToHDDEvent || deviceLibService?.Device?.ConnLevel != BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE)
            {
                return;
            }
            HardDiskEvent?.Invoke(this, args);
        }

        private void VideoLossEventHandler(object sender, GenericEventArgs args)
        {
            if (!SubscribeToVideoLoss || deviceLibService?.Device?.ConnLevel != BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE)
            {
                return;
            }
            VideoLossEvent?.Invoke(this, args);
        }

        /// <summary>
        /// Same pattern as the other analytics handlers below: check the flag, log and stop when
        /// offline, then queue the clip download and raise the event with whatever args the queue
        /// returns. Arming decides only whether clips are downloaded, not whether the event is
        /// raised.
        /// </summary>
        private async void VideoMaskingEventHandler(object sender, GenericEventArgs args)
        {
            if (!SubscribeToVideoMasking)
            {
                return;
            }
            if (deviceLibService?.Device?.ConnLevel != BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE)
            {
                // The first changeset entry's number is used only to name the channel in the log.
                ReportVideoSkippedWhenDeviceUnavailable(args, args?.Changeset?.FirstOrDefault()?.Item1);
                return;
            }
            // The queue receives the alarm's unique id, the vendor and the device id together with
            // the download job and the original args. What it returns replaces args for the event
            // below.
            args = await _eventQueue.EnqueueOrIgnoreAsync<GenericEventArgs>(args.AlarmUniqueId, this.vendor, this.deviceID, "VideoMaskingEventHandler " + this.deviceID, () => SaveTriggeredVideosToDiskAsync(args), args);
            // Raised only after the queue's await completes. When clips were downloaded, args may
            // hold only the last triggered entry.
            VideoMaskingEvent?.Invoke(this, args);
        }

        private async void MotionDetectionEventHandler(object sender, GenericEventArgs args)
        {
            if (!SubscribeToMotionDetection)
            {
                return;
            }
            if (deviceLibService?.Device?.ConnLevel != BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE)
            {
                ReportVideoSkippedWhenDeviceUnavailable(args, args?.Changeset?.FirstOrDefault()?.Item1);
                return;
            }
            args = await _eventQueue.EnqueueOrIgnoreAsync<GenericEventArgs>(args.AlarmUniqueId, this.vendor, this.deviceID, "MotionDetectionEventHandler " + this.deviceID, () => SaveTriggeredVideosToDiskAsync(args), args);
            MotionDetectionEvent?.Invoke(this, args);
        }

        private async void LineCrossingEventHandler(object sender, GenericEventArgs args)
        {
            if (!SubscribeToLineCrossing)
            {
                return;
            }
            if (deviceLibService?.Device?.ConnLevel != BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE)
            {
                ReportVideoSkippedWhenDeviceUnavailable(args, args?.Changeset?.FirstOrDefault()?.Item1);
                return;
            }
            args = await _eventQueue.EnqueueOrIgnoreAsync<GenericEventArgs>(args.AlarmUniqueId, this.vendor, this.deviceID, "LineCrossingEventHandler " + this.deviceID, () => SaveTriggeredVideosToDiskAsync(args), args);
            LineCrossingEvent?.Invoke(this, args);
        }

        private async void EnterRegionEventHandler(object sender, GenericEventArgs args)
        {
            if (!SubscribeToEnterRegion)
            {
                return;
            }
            if (deviceLibService?.Device?.ConnLevel != BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE)
            {
                ReportVideoSkippedWhenDeviceUnavailable(args, args?.Changeset?.FirstOrDefault()?.Item1);
                return;
            }
            args = await _eventQueue.EnqueueOrIgnoreAsync<GenericEventArgs>(args.AlarmUniqueId, this.vendor, this.deviceID, "EnterRegionEventHandler " + this.deviceID, () => SaveTriggeredVideosToDiskAsync(args), args);
            EnterRegionEvent?.Invoke(this, args);
        }

        private async void ExitRegionEventHandler(object sender, GenericEventArgs args)
        {
            if (!SubscribeToExitRegion)
            {
                return;
            }
            if (deviceLibService?.Device?.ConnLevel != BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE)
            {
                ReportVideoSkippedWhenDeviceUnavailable(args, args?.Changeset?.FirstOrDefault()?.Item1);
                return;
            }
            args = await _eventQueue.EnqueueOrIgnoreAsync<GenericEventArgs>(args.AlarmUniqueId, this.vendor, this.deviceID, "ExitRegionEventHandler " + this.deviceID, () => SaveTriggeredVideosToDiskAsync(args), args);
            ExitRegionEvent?.Invoke(this, args);
        }

        private async void IntrusionEventHandler(object sender, GenericEventArgs args)
        {
            if (!SubscribeToIntrusion)
            {
                return;
            }
            if (deviceLibService?.Device?.ConnLevel != BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE)
            {
                ReportVideoSkippedWhenDeviceUnavailable(args, args?.Changeset?.FirstOrDefault()?.Item1);
                return;
            }
            args = await _eventQueue.EnqueueOrIgnoreAsync<GenericEventArgs>(args.AlarmUniqueId, this.vendor, this.deviceID, "IntrusionEventHandler " + this.deviceID, () => SaveTriggeredVideosToDiskAsync(args), args);
            IntrusionEvent?.Invoke(this, args);
        }

        /// <summary>
        /// Finds the device time, builds the clip window, then downloads every selected channel
        /// except index 0. Downloads run side by side when the device supports it and one after
        /// another otherwise, and all are awaited before returning.
        /// </summary>
        private async Task SaveVideoToDiskAsync(List<bool> aChannelsSelected, GenericEventArgs args)
        {
            DateTime aStartTime = DateTime.MinValue;
            DateTime aStopTime = DateTime.MinValue;
            string logPrefix = GetLogPrefixCustom(DevicesIdsStore.GetDeviceId(this.deviceID, args.LoginId, args.Vendor, isLogPrefix: true, args.AlarmUniqueId));

            try
            {
                // The SDK's cached time is preferred. Only when it is MinValue is the device asked
                // directly, with UTC_DST off.
                DateTime currentTime = deviceLibService!.Device?.DateTimeFromSDK ?? DateTime.MinValue;
                if (currentTime == DateTime.MinValue)
                {
                    currentTime = deviceLibService!.GetCurrentTime(UTC_DST: false);
                }
                if (currentTime != DateTime.MinValue)
                {
                    // While the device time is unknown the window start stays at MinValue.
                    aStartTime = currentTime.AddSeconds(-PRE_ALARM_SECS);
                }
                if (currentTime != DateTime.MaxValue)
                {
                    aStopTime = currentTime.AddSeconds(POST_ALARM_SECS);
                }
            }
            catch (Exception e)
            {
                LogFailedSavingVideoToDisk(this.LogPrefix, args.AlarmUniqueId, this.deviceLibService!.Device!.Address, e);
            }

            var aVideoGrabbingTasks = new List<Task>();
            // Matrix index 0 is the zero-channel slot, so only indexes from 1 upward reach a
            // download.
            int aChannelNumber = 0;
            while (aChannelNumber < aChannelsSelected.Count)
            {
                if (aChannelsSelected[aChannelNumber])
                {
                    // Copies the index before it is captured by the download closure, because
                    // aChannelNumber keeps changing while parallel tasks are still starting.
                    int aChannelToProcess = aChannelNumber;
                    // Gives a random name of exactly seven upper-case hex digits, since the value
                    // is below 0x10000000. Example: 26 → "000001A".
                    string aFileName = string.Format("{0:X7}", theRandom.Next(0x10000000));

                    // ATENCION el canal 0 de la matriz corresponde al canal 1 del dispositivo
                    // Salta el procesado del canal 0 que NO SE USA ya que el filtro puede ser o bien en analogico o en digital

                    if (aChannelToProcess != 0 && deviceLibService!.Device!.SupportsExtraStreamRecording)
                    {
                        // Devices that support parallel downloads get one task per channel. The
                        // try here covers only starting each task.
                        if (deviceLibService!.Device.SupportsParallelDownloads)
                        {
                            try
                            {
                                aVideoGrabbingTasks.Add(TaskExtension.Run("DownloadVideoAndAttach" + $"{DeviceVendor} | {DeviceID}", async () =>
                                {
                                    await deviceLibService.DownloadVideoAndAttachAsync(aFileName, aChannelToProcess, aStartTime, aStopTime, args.AlarmUniqueId, logPrefix, args);
                                }));
                            }
                            catch (Exception e)
                            {
                                LogFailedSavingVideoToDisk(logPrefix, args.AlarmUniqueId, this.deviceLibService!.Device!.Address, e);
                            }
                        }
                        else
                        {
                            try
                            {
                                // Each sequential download has its own catch, so one failing
                                // channel is logged and the remaining channels are still tried.
                                await deviceLibService.DownloadVideoAndAttachAsync(aFileName, aChannelToProcess, aStartTime, aStopTime, args.AlarmUniqueId, logPrefix, args);
                            }
                            catch (Exception e)
                            {
                                LogFailedSavingVideoToDisk(logPrefix, args.AlarmUniqueId, this.deviceLibService!.Device!.Address, e);
                            }
                        }
                    }
                }
                aChannelNumber++;
            }

            // Waiting parrallel tasks
            await Task.WhenAll(aVideoGrabbingTasks);
        }

        private static void LogFailedSavingVideoToDisk(string sender, string alarmUniqueId, string deviceAddress, Exception? ex)
        {
            BRAVANIALogger.Error(sender, $"{BRAVANIA.Global.UUID_STRING}: {alarmUniqueId} | FAILED SAVING VIDEO TO DISK: {deviceAddress}", ex);
        }

        /// <summary>
        /// Used by the analytics handlers. Channel numbers come straight from the changeset rather
        /// than from the matrix. Besides extra-stream support, a download needs the device to be a
        /// Uniview NVR or to report at least one disk.
        /// </summary>
        private async Task SaveVideoToDiskAsync(GenericEventArgs args)
        {
            if (deviceLibService is null)
            {
                return;
            }

            DateTime aStartTime = DateTime.MinValue;
            DateTime aStopTime = DateTime.MinValue;
            string logPrefix = GetLogPrefixCustom(DevicesIdsStore.GetDeviceId(this.deviceID, args.LoginId, args.Vendor, isLogPrefix: true, args.AlarmUniqueId));

            try
            {
                DateTime currentTime = deviceLibService?.Device?.DateTimeFromSDK ?? DateTime.MinValue;
                if (currentTime == DateTime.MinValue)
                {
                    currentTime = deviceLibService!.GetCurrentTime(UTC_DST: false);
                }
                if (currentTime != DateTime.MinValue)
                {
                    aStartTime = currentTime.AddSeconds(-PRE_ALARM_SECS);
                }
                if (currentTime != DateTime.MaxValue)
                {
                    aStopTime = currentTime.AddSeconds(POST_ALARM_SECS);
                }
            }
            catch (Exception e)
            {
                LogFailedSavingVideoToDisk(logPrefix, args.AlarmUniqueId, deviceLibService!.Device!.Address, e);
            }

            var aVideoGrabbingTasks = new List<Task>();
            // Only entries flagged true are downloaded, and an entry for channel 0 is skipped.
            foreach (Tuple<int, bool, int> c in args.Changeset)
            {
                if (c.Item2 == true)
                {
                    int aChannelToProcess = c.Item1;
                    string aFileName = string.Format("{0:X7}", theRandom.Next(0x10000000));

                    // ATENCION el canal 0 ya llega con el numero de canal correcto
                    if (aChannelToProcess != 0 && deviceLibService!.Device!.SupportsExtraStreamRecording)
                    {
                        // Downloads happen only when recording storage is likely. Other devices
                        // with no disks are skipped without a log.
                        if (deviceLibService!.Device!.DevType == BRAVANIA.Common.Utils.DeviceType.UNIVIEW_NVR || deviceLibService!.Device.NumDisks > 0)
                        {
                            if (deviceLibService!.Device.SupportsParallelDownloads)
                            {
                                try
                                {
                                    aVideoGrabbingTasks.Add(TaskExtension.Run("DownloadVideoAndAttach", async () =>
                                    {
                                        await deviceLibService.DownloadVideoAndAttachAsync(aFileName, aChannelToProcess, aStartTime, aStopTime, args.AlarmUniqueId, logPrefix, args);
                                    }));
                                }
                                catch (Exception e)
                                {
                                    LogFailedSavingVideoToDisk(logPrefix, args.AlarmUniqueId, deviceLibService!.Device!.Address, e);
                                }
                            }
                            else
                            {
                                try
                                {
                                    await deviceLibService.DownloadVideoAndAttachAsync(aFileName, aChannelToProcess, aStartTime, aStopTime, args.AlarmUniqueId, logPrefix, args);
                                }
                                catch (Exception e)
                                {
                                    LogFailedSavingVideoToDisk(logPrefix, args.AlarmUniqueId, deviceLibService!.Device!.Address, e);
                                }
                            }
                        }
                    }
                }
            }

            // Waiting parrallel tasks
            await Task.WhenAll(aVideoGrabbingTasks);
        }

        /// <summary>
        /// Takes the device out of the connected registry first. It then drops the event handlers:
        /// Ezviz devices only lose the connection handler on a manual disconnect. Next it
        /// optionally closes the SDK session, resets the service to the current settings and resets
        /// the local state.
        /// </summary>
        public void DisconnectDevice(bool isManually, bool disconnectFromSDK = true)
        {
            BRAVANIA.ConnectedDevicesRegistry.TryUnregisterSession(this.DeviceID);

            if (this.IsEzvizDevice())
            {
                UnsubscribeEventsEzviz(isManually);
            }
            else
            {
                UnsubscribeEvents(isManually);
            }

            // Passing false keeps the SDK session open and resets only the local state and
            // handlers.
            if (disconnectFromSDK)
            {
                deviceLibService?.DisconnectAndUpdateCounter();
            }

            // The service is reset with the current address, credentials and ids, so the next
            // connect uses any edited settings.
            deviceLibService?.Reset(IPAddr, Port, Username, Password, RTSPPort, deviceID, isManually);
            ResetDefaults(isManually);
        }

        private void ResetDefaults(bool isManually)
        {
            // Goes through the IsArmed setter, which also calls Disarm on the service.
            this.IsArmed = false;
            theIsDestroyed = false;
            // Only a manual disconnect marks the device disconnected, clears its level and status,
            // and removes its reconnect counter. An automatic reconnect keeps all of these.
            if (isManually)
            {
                this.IsDisconnected = true;
                this.ConnectivityLevel = ConnectivityLevels.UNKNOWN;
                this.Status = DeviceStatus.UNKNOWN_DEVICE;

                BRAVANIA.Global.DeviceReconnectAttempts.TryRemove(this.DeviceID, out _);
            }
            this.IsShared = false;
        }

        /// <summary>
        /// Brings the device's handler list in line with the subscription flags. Ezviz and
        /// SQS-based Uniview devices are skipped, and so are devices that are not fully OK and
        /// online or whose vendor is not yet identified.
        /// </summary>
        public void SyncDeviceEventHandlers()
        {
            if (IsEzvizDevice() || IsUniviewSqs())
            {
                return;
            }

            DeviceLib.Device device = deviceLibService?.Device!;
            if (device is null) return;

            if (device.Status != BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.EVERYTHING_OK || device.ConnLevel != BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE)
            {
                return; // Only sync handlers when the device appears operational
            }

            if (this.Vendor == null || this.Vendor.StartsWith("Autodetectar", StringComparison.CurrentCultureIgnoreCase))
            {
                return; // Device not fully identified yet, skip handler sync
            }

            // Connection handlers
            device.ConnectionEvent -= this.connectionEventHandler;
            // Each handler is removed and then re-added only when its flag is set. Repeated calls
            // therefore leave at most one copy of each, and a cleared flag removes the handler.
            device.UnrecEvent -= this.unrecEventHandler;
            if (subscribeToConnectionStatus)
            {
                device.ConnectionEvent += this.connectionEventHandler;
                device.UnrecEvent += this.unrecEventHandler;
                // Copies the SDK level straight into the view, without the forced delay-and-notify
                // logic.
                ConnectivityLevel = (ConnectivityLevels)device.ConnLevel;
            }

            // Alarm handlers
            device.AlarmEvent -= this.alarmEventHandler;
            if (subscribeToAlarmIn)
            {
                device.AlarmEvent += this.alarmEventHandler;
            }

            // Hard disk handlers
            device.HardDiskEvent -= this.hardDiskEventHandler;
            if (subscribeToHDDEvent)
            {
                device.HardDiskEvent += this.hardDiskEventHandler;
            }

            // Video loss handlers
            device.VideoLossEvent -= this.videoLossEventHandler;
            if (subscribeToVideoLoss)
            {
                device.VideoLossEvent += this.videoLossEventHandler;
            }

            // Video masking handlers
            device.VideoMaskingEvent -= this.videoMaskingEventHandler;
            if (subscribeToVideoMasking)
            {
                device.VideoMaskingEvent += this.videoMaskingEventHandler;
            }

            // Motion detection handlers
            device.MotionDetectionEvent -= this.motionDetectionEventHandler;
            if (subscribeToMotionDetection)
            {
                device.MotionDetectionEvent += this.motionDetectionEventHandler;
            }

            // Line crossing handlers
            device.LineCrossingEvent -= this.lineCrossingEventHandler;
            if (subscribeToLineCrossing)
            {
                device.LineCrossingEvent += this.lineCrossingEventHandler;
            }

            // Enter region handlers
            device.EnterRegionEvent -= this.enterRegionEventHandler;
            if (subscribeToEnterRegion)
            {
                device.EnterRegionEvent += this.enterRegionEventHandler;
            }

            // Exit region handlers
            device.ExitRegionEvent -= this.exitRegionEventHandler;
            if (subscribeToExitRegion)
            {
                device.ExitRegionEvent += this.exitRegionEventHandler;
            }

            // Intrusion handlers
            device.IntrusionEvent -= this.intrusionEventHandler;
            if (subscribeToIntrusion)
            {
                device.IntrusionEvent += this.intrusionEventHandler;
            }
        }

        /// <summary>
        /// Removes only the handlers whose flag is set. The connection handler is removed only on a
        /// manual disconnect, so automatic reconnects keep receiving connection changes. The UNREC
        /// handler is never removed here.
        /// </summary>
        public void UnsubscribeEvents(bool isManually)
        {
            if (deviceLibService?.Device is not null)
            {
                // Connection handlers
                if (isManually && subscribeToConnectionStatus)
                {
                    deviceLibService.Device.ConnectionEvent -= this.connectionEventHandler;
                }

                // Alarm handlers
                if (subscribeToAlarmIn)
                {
                    deviceLibService.Device.AlarmEvent -= this.alarmEventHandler;
                }

                // Hard disk handlers
                if (subscribeToHDDEvent)
                {
                    deviceLibService.Device.HardDiskEvent -= this.hardDiskEventHandler;
                }

                // Video loss handlers
                if (subscribeToVideoLoss)
                {
                    deviceLibService.Device.VideoLossEvent -= this.videoLossEventHandler;
                }

                // Video masking handlers
                if (subscribeToVideoMasking)
                {
                    deviceLibService.Device.VideoMaskingEvent -= this.videoMaskingEventHandler;
                }

                // Motion detection handlers
                if (subscribeToMotionDetection)
                {
                    deviceLibService.Device.MotionDetectionEvent -= this.motionDetectionEventHandler;
                }

                // Line crossing handlers
                if (subscribeToLineCrossing)
                {
                    deviceLibService.Device.LineCrossingEvent -= this.lineCrossingEventHandler;
                }

                // Enter region handlers
                if (subscribeToEnterRegion)
                {
                    deviceLibService.Device.EnterRegionEvent -= this.enterRegionEventHandler;
                }

                // Exit region handlers
                if (subscribeToExitRegion)
                {
                    deviceLibService.Device.ExitRegionEvent -= this.exitRegionEventHandler;
                }

                // Intrusion handlers
                if (subscribeToIntrusion)
                {
                    deviceLibService.Device.IntrusionEvent -= this.intrusionEventHandler;
                }
            }
        }

        /// <summary>
        /// Ezviz devices only ever have the connection handler attached, so that is the only one
        /// removed, and only on a manual disconnect.
        /// </summary>
        public void UnsubscribeEventsEzviz(bool isManually)
        {
            if (deviceLibService?.Device is not null)
            {
                // Connection handlers
                if (isManually && subscribeToConnectionStatus)
                {
                    deviceLibService.Device.ConnectionEvent -= this.connectionEventHandler;
                }
            }
        }

        /// <summary>
        /// Returns true when there is no service or no device, as well as when an SDK restart is
        /// flagged. Example: service null → true. BuildDevice stops in every one of these cases.
        /// </summary>
        private bool StopDueRestartSDKs()
        {
            if(deviceLibService != null)
            {
                if(deviceLibService?.Device is not null)
                {
                    return deviceLibService?.Device is not null && deviceLibService.Device.RestartSDKs;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates or reconnects the device service, keeps the per-device reconnect counter,
        /// updates serial, vendor, P2P and the video matrix, arms the device, and finally passes
        /// the SDK level to HandleConnectivityLevelChange. If an exception escapes, IsConnecting
        /// stays true. CheckConnectivity's catch clears it, and other callers must clear it
        /// themselves.
        /// </summary>
        public void BuildDevice(bool aNotification, bool forceReinit, string aSerial, string anAccessTokenStr, string aSessionIdStr, string deviceId, string? appKey = null, string? secretKey = null)
        {
            if (IsDisconnected && !forceReinit)
            {
                return;
            }

            // True when an unforced call finds the device already OK and ONLINE with no offline
            // timing in progress, which means there is nothing to rebuild.
            bool isAlreadyOnline = !forceReinit &&
                deviceLibService?.Device is not null &&
                deviceLibService.Device.Status == BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.EVERYTHING_OK &&
                deviceLibService.Device.ConnLevel == BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE &&
                deviceLibService.Device.IsOfflineStampUnset(deviceLibService.Device.OfflineSince);

            // For non-Ezviz Uniview devices, true when any SDK callback or the SQS registration is
            // missing or still pending. That forces a full rebuild even on a healthy device.
            bool eventHandlersMissing = !IsEzvizDevice() &&
                deviceLibService?.Device is not null &&
                deviceLibService.Device.DevVendor == DeviceLib.DeviceVendor.UNIVIEW &&
                (!deviceLibService.Device.IsAlarmCallbackRegistered ||
                !deviceLibService.Device.IsExceptionCallbackRegistered ||
                deviceLibService.Device.PendingSdkCallbackRegistration ||
                !deviceLibService.Device.IsSqsRegistered);

            // Stops when a build is already running, when the device is healthy with all callbacks
            // in place, or when a non-Ezviz device's settings fail validation.
            if (IsConnecting || (isAlreadyOnline && eventHandlersMissing == false) ||
                (!IsEzvizDevice() && !DeviceViewModelValidation.IsValid(this, showMessage: false)))
            {
                // The healthy shortcut still makes sure the handlers match the flags before
                // returning.
                if (isAlreadyOnline && eventHandlersMissing == false)
                {
                    SyncDeviceEventHandlers(); // Ensure handlers are attached when elapsed the time and the device is connected
                }
                return;
            }

            int theMaxReconnect = Convert.ToInt32(BRAVANIA.Global.GetGlobalConfig("Max_Reconnect"));
            // A setting of zero or less counts as one attempt. A non-numeric setting makes Convert
            // throw out of this method.
            theMaxReconnect = theMaxReconnect <= 0 ? 1 : theMaxReconnect;
            // The counter is kept per DeviceID in a global dictionary. It is removed on a
            // successful online connect, a manual disconnect and ForceReconnect.
            int currentAttempts = BRAVANIA.Global.DeviceReconnectAttempts.GetOrAdd(this.DeviceID, 0);

            // Attached before the limit check, so the UNREC event raised below reaches
            // subscribers.
            AttachUnrecHandler();

            // An unforced call at or past the limit does no connecting. Only when the count is
            // exactly at the limit is the give-up reported. Later calls are silent until the
            // counter is removed.
            if (!forceReinit && currentAttempts >= theMaxReconnect)
            {
                if (currentAttempts == theMaxReconnect)
                {
                    // The compare-and-swap from max to max+1 succeeds for only one caller, so the
                    // log line and the UNREC event happen once.
                    if (BRAVANIA.Global.DeviceReconnectAttempts.TryUpdate(this.DeviceID, currentAttempts + 1, currentAttempts))
                    {
                        BRAVANIALogger.Info(this.LogPrefix, "Device reached the max reconnect attempts.");
                        RaiseUnrecEvent(0, null);
                    }
                }
            }
            else
            {
                if (forceReinit || (!theIsDestroyed && !IsDisconnected))
                {
                    if (forceReinit || !IsConnecting)
                    {
                        // Set before any connecting work, so a concurrent CheckConnectivity or
                        // BuildDevice backs off.
                        IsConnecting = true;

                        if (currentAttempts > 0)
                        {
                            BRAVANIALogger.Info(this.LogPrefix, $"Device is being restarted. Attempt: {currentAttempts} : currentAttemps dictionary");
                        }

                        // A fresh service is created when none exists or when the device has never
                        // reached a known level. Otherwise the existing service is disconnected
                        // without marking it manual and then reconnected.
                        if (deviceLibService == null || deviceLibService.Device!.ConnLevel == BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.UNKNOWN)
                        {
                            if (IsEzvizDevice())
                            {
                                // Esto aplica para dispositivos Ezviz con consumo de Apps
                                deviceLibService = ResolveDeviceManager().CreateDevice(aSerial, anAccessTokenStr, aSessionIdStr, deviceId, appKey: appKey, secretKey: secretKey);
                            }
                            else
                            {
                                deviceLibService = ResolveDeviceManager().CreateDevice(IPAddr, Port, Username, Password, RTSPPort, DeviceID, DeviceVendor?.VendorEnum ?? DeviceVendorEnum.UNKNOWN);
                            }
                        }
                        else // Reinitializing device
                        {
                            DisconnectDevice(false, true);
                            // An SDK restart flagged during the disconnect ends this pass.
                            // IsConnecting is cleared so later checks can run.
                            if (StopDueRestartSDKs())
                            {
                                IsConnecting = false;
                                return;
                            }
                            deviceLibService.ConnectAndUpdateCounter(appKey: appKey, secretKey: secretKey);
                        }
                        // The status object comes from the shared table, which keeps the reference
                        // comparison in UpdateConnectedDevicesLedger working.
                        Status = DeviceStatus.Statuses[(int)deviceLibService!.Device!.Status];

                        if (StopDueRestartSDKs())
                        {
                            IsConnecting = false;
                            return;
                        }

                        // The connection hook runs for every non-Ezviz device except SQS-based
                        // Uniview ones.
                        if (ManageCallbacksDelegate != null && !IsEzvizDevice() && !IsUniviewSqs())
                        {
                            ManageCallbacksDelegate(this);
                        }

                        // Update UNREC handler in case the device instance was recreated.
                        AttachUnrecHandler();

                        // Device has been succesfully connected to a host and its serial number is retrieved.
                        // Check if the serial number is valid and different from the one in the DB.
                        string? aNewSerialNumber = deviceLibService!.Device!.SerialNumber;

                        // Only a non-empty serial that differs from the current one is written, so
                        // an unchanged serial causes no database write.
                        if (!string.IsNullOrEmpty(aNewSerialNumber) && aNewSerialNumber != this.SerialNumber)
                        {
                            this.SerialNumber = aNewSerialNumber;

                            // Parameterised update of this device's row by its database id.
                            DatabaseManager.UpdateTableDB(
                                "t_devices",
                                $"SerialNumber = @serial",
                                $"IDDevice = @id",
                                new SqliteParameter("@serial", aNewSerialNumber),
                                new SqliteParameter("@id", IDDevice));
                        }

                        string newVendor = deviceLibService!.Device.Vendor;
                        DeviceLib.DeviceVendor? newDeviceVendor = deviceLibService!.Device!.DevVendor;

                        // The old value is taken from the raw field, so a change from an unknown
                        // spelling to the real vendor counts as a change.
                        bool vendorChanged = this.vendor != newVendor;
                        Vendor = newVendor;
                        DeviceVendor = newDeviceVendor;

                        // The full device is saved in the background only for a real vendor name
                        // on a device that already has a database id.
                        if (vendorChanged && !string.IsNullOrEmpty(newVendor) &&
                            !newVendor.Equals("Unknown", StringComparison.OrdinalIgnoreCase) &&
                            !newVendor.Equals("Desconocido", StringComparison.OrdinalIgnoreCase) &&
                            IDDevice > 0)
                        {
                            BRAVANIALogger.Info(this.LogPrefix, $"Vendor detected or changed to {newVendor}. Persisting to DB.");
                            TaskExtension.Run($"AutoSaveVendor: {this.DeviceID}", () => AutoSaveVendorToDb());
                        }

                        // Each failed connect adds one to the counter. Trace with a limit of 3:
                        // failures make it 1, then 2, then 3. At 3 it is moved to 4 and UNREC is
                        // raised, and later unforced calls stop at the limit check.
                        if (deviceLibService!.Device.ConnLevel != BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE)
                        {
                            int attempts = BRAVANIA.Global.DeviceReconnectAttempts.AddOrUpdate(this.DeviceID, 1, (key, oldValue) => oldValue + 1);
                            if (attempts == theMaxReconnect)
                            {
                                if (BRAVANIA.Global.DeviceReconnectAttempts.TryUpdate(this.DeviceID, attempts + 1, attempts))
                                {
                                    BRAVANIALogger.InfoStatus($"{this.Vendor} | {this.DeviceID}", $"max_reconnect_attempts: {theMaxReconnect} :: Device reached the max reconnect attempts. No se reintentará hasta reconexión manual :: DeviceViewModel");
                                    RaiseUnrecEvent(0, null);
                                }
                            }
                        }
                        else
                        {
                            // The input count is the sum of the analog and IP alarm inputs.
                            // performDB true keeps any stored layout even if these counts differ.
                            SetAlarmInVideoMatrix(
                                deviceLibService.Device.NumAlarmInputs + deviceLibService.Device.NumIpAlarmInputs,
                                deviceLibService.Device.NumAnalogChannels,
                                deviceLibService.Device.NumIPChannels,
                                true);

                            Port = deviceLibService.Device.Port;
                            IsCloud = deviceLibService.Device.IsCloud;
                            // P2P is decided once, from the cloud flag, and saved. It is decided
                            // again only after EndEdit resets it to null.
                            if (IsP2P is null)
                            {
                                IsP2P = IsCloud;
                                DatabaseManager.UpdateTableDB(
                                    "t_devices",
                                    $"IsP2P = @isp2p",
                                    $"IDDevice = @id",
                                    new SqliteParameter("@isp2p", IsP2P == true ? 1 : 0),
                                    new SqliteParameter("@id", IDDevice));
                            }
                            IsShared = deviceLibService.Device.IsShared;
                            // Arming calls Arm on the service and allows clip downloads in the
                            // event handlers.
                            this.IsArmed = true;

                            // Handlers are attached only now, when the device is OK and online,
                            // which SyncDeviceEventHandlers requires anyway.
                            SyncDeviceEventHandlers(); // Subscribe to events only when device is fully ready

                            // A successful online connect clears the counter, so the next outage
                            // gets the full number of attempts again.
                            BRAVANIA.Global.DeviceReconnectAttempts.TryRemove(this.DeviceID, out _);
                        }

                        // RestartSDK
                        if (!StopDueRestartSDKs() &&
                            deviceLibService!.Device!.Status != BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.UNKNOWN_DEVICE &&
                            (int)ConnectivityLevel != (int)deviceLibService!.Device!.ConnLevel)
                        {
                            // Logs only when the SDK level differs from the view, and only when
                            // the SDK is neither restarting nor reporting an unknown device.
                            if (deviceLibService!.Device!.Status == BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.EVERYTHING_OK)
                            {
                                if (deviceLibService!.Device!.ConnLevel == BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE)
                                {
                                    BRAVANIALogger.InfoStatus(this.LogPrefix, $"connection_status_online: {deviceLibService!.Device!.ConnLevel} :: Device connected successfully!");
                                }
                                else
                                {
                                    BRAVANIALogger.InfoStatus(this.LogPrefix, $"connection_status_offline: {deviceLibService!.Device!.ConnLevel} :: Device not connected!");
                                }
                            }
                            else
                            {
                                BRAVANIALogger.InfoStatus(this.LogPrefix, $"connection_status_{deviceLibService!.Device!.Status.ToString().ToLowerInvariant()}_{deviceLibService!.Device!.ConnLevel.ToString().ToLowerInvariant()}: {deviceLibService!.Device!.ConnLevel} :: Device not connected!");
                            }
                        }

                        // The caller's notification flag chooses between the forced
                        // delay-and-notify path and plain mirroring.
                        HandleConnectivityLevelChange(aNotification);

                        // Reached only on the normal path. The early returns above clear the flag
                        // themselves.
                        IsConnecting = false;
                    }
                    else if (IsConnecting)
                    {
                        BRAVANIALogger.Info(this.LogPrefix, "Device can not be rebuild. It is already rebuilding");
                    }
                }
                else
                {
                    BRAVANIALogger.Info(this.LogPrefix, "Device can not be rebuild. It has been destroyed");
                }
            }
        }

        /// <summary>
        /// One connectivity pass: refresh the SDK level, then rebuild as needed. It holds the
        /// instance lock and a slot in the shared semaphore, and releases both in finally.
        /// </summary>
        private void CheckConnectivity(string? appKey, string? secretKey, bool forceReinit)
        {
            // An overlapping timer tick, SetOnline or SetOffline on the same instance makes this
            // call return at once instead of queueing.
            if (!Monitor.TryEnter(theConnectivityCheckLock))
            {
                return;
            }

            bool isConnectivityGateAcquired = false;
            var connLevelBefore = ConnectivityLevel;
            var connLevelWasOnline = connLevelBefore == ConnectivityLevels.ONLINE;
            try
            {
                // Ezviz devices are never checked here. Disconnected and destroyed devices, builds
                // in progress and SDK restarts all skip this pass.
                if (IsConnecting || IsDisconnected || theIsDestroyed || RestartSDKs() || IsEzvizDevice())
                {
                    return;
                }

                // Does not wait. When every slot is in use by other devices, this tick is skipped
                // and the next one tries again. With the default 24, a 25th device checking at the
                // same moment skips.
                if (!connectivityGate.Wait(0))
                {
                    return;
                }
                isConnectivityGateAcquired = true;
                // Without a device, this builds from the stored settings. The empty strings are
                // only read on the Ezviz path, which returned earlier.
                if (deviceLibService?.Device is null && !theIsDestroyed && !IsDisconnected)
                {
                    BuildDevice(false, forceReinit, null!, null!, null!, null!, appKey, secretKey);
                }
                else if (deviceLibService?.Device is not null && !IsConnecting && !theIsDestroyed && !IsDisconnected)
                {
                    // The level before the SDK check is kept so a change in either direction can
                    // trigger notification.
                    BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel sdkLevelBeforeCheck = deviceLibService.Device.ConnLevel;
                    deviceLibService.CheckConnectivity();

                    // Requests the notifying path when the device was or is OFFLINE, or when an
                    // offline timer is running. Example: ONLINE before and after with no stamp →
                    // plain mirroring only.
                    bool notifyStatus = deviceLibService.Device.ConnLevel == BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.OFFLINE ||
                                        sdkLevelBeforeCheck == BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.OFFLINE ||
                                        !deviceLibService.Device.IsOfflineStampUnset(deviceLibService.Device.OfflineSince);
                    // A forced call skips BuildDevice's healthy shortcut and its reconnect limit.
                    bool allowForce = forceReinit ||
                                      (IsEzvizDevice() && sdkLevelBeforeCheck == BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.OFFLINE &&
                                       deviceLibService.Device.ConnLevel == BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE);
                    BuildDevice(notifyStatus, allowForce, IPAddr!, deviceLibService.Device.AccessTokenStr, deviceLibService.Device.SessionIdStr, DeviceID!, appKey, secretKey);
                }
            }
            catch
            {
                // Any exception ends the pass without rethrowing. Clearing IsConnecting keeps
                // later ticks from being blocked.
                IsConnecting = false;
            }
            finally
            {
                // The level is read after any UI-thread updates have finished, because those
                // updates use a blocking Invoke.
                ConnectivityLevels connLevelAfter = this.ConnectivityLevel;
                bool connLevelIsOnline = connLevelAfter == ConnectivityLevels.ONLINE;
                // The post-connect action runs only for a move to ONLINE during this pass,
                // compared with the level at its start.
                if (!connLevelWasOnline && connLevelIsOnline)
                {
                    _postConnectAction?.Invoke(this);
                }
                if (isConnectivityGateAcquired)
                {
                    _onConnectivityAttemptCompleted?.Invoke(this);
                }
                if (isConnectivityGateAcquired)
                {
                    // Released only when acquired, so an early return never frees a slot that
                    // belongs to another device.
                    connectivityGate.Release();
                }

                // Always released, because the lock was taken before the try began.
                Monitor.Exit(theConnectivityCheckLock);
            }
        }

        /// <summary>
        /// Stores the keys and callbacks on every call, so later calls can replace them. The timer
        /// itself is created only once, and never for Ezviz devices.
        /// </summary>
        public void SetSelfMonitoring(string appKey, string secretKey, Func<DeviceViewModel, bool>? manageCallbacksFunc, Action<DeviceViewModel>? postConnectAction, int totalDevices = 0, Action<DeviceViewModel>? onConnectivityAttemptCompleted = null)
        {
            _appKey = appKey;
            _secretKey = secretKey;
            // Wraps the supplied function so the stored delegate is a new object, and null stays
            // null.
            ManageCallbacksDelegate = manageCallbacksFunc != null ? device => manageCallbacksFunc(device) : null;
            _postConnectAction = postConnectAction;
            _onConnectivityAttemptCompleted = onConnectivityAttemptCompleted;

            if (this.IsEzvizDevice())
            {
                return;
            }

            if (checkConnectivityTimer != null)
            {
                return;
            }

            int jitterMaxMs = 15000;
            // A random start delay of up to 15 seconds, so many devices started together do not
            // all check at the same moment.
            int jitterMs = jitterMaxMs > 0 ? theRandom.Next(0, jitterMaxMs) : 0;
            // SQS-based Uniview devices get a period of zero, and System.Threading.Timer then runs
            // the callback once. Other devices are checked every configured number of seconds,
            // with overlapping ticks rejected by the lock.
            checkConnectivityTimer = new Timer(_ => { CheckConnectivity(_appKey, _secretKey, false); }, null,
                TimeSpan.FromMilliseconds(jitterMs), this.IsUniviewSqs() ? TimeSpan.Zero : TimeSpan.FromSeconds(checkConnetivityTimeSeconds));
        }

        public bool SetOnline()
        {
            // Returns false without waiting when a connectivity pass holds the lock.
            if (!Monitor.TryEnter(theConnectivityCheckLock))
            {
                BRAVANIALogger.Warning(this.LogPrefix, "SetOnline: No se ha podido bloquear el mutex para el dispositivo " + this.FriendlyName + ", por lo que su estado no cambia");
                return false;
            }

            try
            {
                // A manually disconnected device reports success without any change, so callers do
                // not retry it.
                if (IsDisconnected)
                {
                    BRAVANIALogger.Debug(this.LogPrefix, "SetOnline: El dispositivo " + this.FriendlyName + " ha sido desconectado a mano, por lo que su estado no cambia");
                    return true;
                }

                if (IsConnecting || theIsDestroyed)
                {
                    BRAVANIALogger.Warning(this.LogPrefix, "SetOnline: El dispositivo " + this.FriendlyName + " está conectando o el objeto ya no existe, por lo que su estado no cambia");
                    return false;
                }

                if (deviceLibService is null || deviceLibService.Device is null)
                {
                    BRAVANIALogger.Warning(this.LogPrefix, "SetOnline: El dispositivo " + this.FriendlyName + " está en un estado inválido");
                    return false;
                }

                // Forces the SDK state to online, then runs the post-connect action while still
                // holding the lock.
                deviceLibService.Device.ForceOnline();
                _postConnectAction?.Invoke(this);
                return true;
            }
            finally
            {
                Monitor.Exit(theConnectivityCheckLock);
            }
        }

        /// <summary>
        /// Mirrors SetOnline but forces offline and runs no post-connect action.
        /// </summary>
        public bool SetOffline()
        {
            if (!Monitor.TryEnter(theConnectivityCheckLock))
            {
                BRAVANIALogger.Warning(this.LogPrefix, "SetOffline: No se ha podido bloquear el mutex para el dispositivo " + this.FriendlyName + ", por lo que su estado no cambia");
                return false;
            }

            try
            {
                if (IsDisconnected)
                {
                    BRAVANIALogger.Debug(this.LogPrefix, "SetOffline: El dispositivo " + this.FriendlyName + " ha sido desconectado a mano, por lo que su estado no cambia");
                    return true;
                }

                if (IsConnecting || theIsDestroyed)
                {
                    BRAVANIALogger.Warning(this.LogPrefix, "SetOffline: El dispositivo " + this.FriendlyName + " está conectando o el objeto ya no existe, por lo que su estado no cambia");
                    return false;
                }

                if (deviceLibService is null || deviceLibService.Device is null)
                {
                    BRAVANIALogger.Warning(this.LogPrefix, "SetOffline: El dispositivo " + this.FriendlyName + " está en un estado inválido");
                    return false;
                }

                deviceLibService.Device.ForceOffline();
                return true;
            }
            finally
            {
                Monitor.Exit(theConnectivityCheckLock);
            }
        }

        public void StopSelfMonitoring()
        {
            // Disposing does not wait for a callback that is already running, so one
            // CheckConnectivity pass may still finish afterwards.
            checkConnectivityTimer?.Dispose();
            checkConnectivityTimer = null;
        }

        /// <summary>
        /// Resets the reconnect counter, then reconnects at once on the caller's thread.
        /// CheckConnectivity still returns early for a manually disconnected device, so
        /// IsDisconnected must be cleared first.
        /// </summary>
        public void ForceReconnect()
        {
            BRAVANIA.Global.DeviceReconnectAttempts.TryRemove(this.DeviceID, out _);

            // SQS-based Uniview devices have no SDK session to rebuild. A successful SetOnline is
            // shown directly as ONLINE.
            if (IsUniviewSqs())
            {
                if (SetOnline())
                {
                    DeviceViewModel.RunConnectivityUi(() => this.ConnectivityLevel = ConnectivityLevels.ONLINE);
                }
            }
            else
            {
                // Forced, so BuildDevice skips the healthy shortcut and its reconnect limit.
                CheckConnectivity(_appKey, _secretKey, true);
            }
        }

        /// <summary>
        /// Like ForceReconnect, but the reconnect counter is kept, and SQS-based Uniview devices
        /// are left alone.
        /// </summary>
        public void ForceReconnectTimer()
        {
            if (IsUniviewSqs())
            {
                return;
            }

            CheckConnectivity(_appKey, _secretKey, true);
        }

        // This function was created to be able to see if a device should not perform CheckConnectivity (restart input device at the current moment)
        public bool RestartSDKs()
        {
            return deviceLibService?.Device is not null && deviceLibService.Device.RestartSDKs;
        }

        /// <summary>
        /// Without a device the flag has nowhere to go and the call does nothing.
        /// </summary>
        public void SetRestartSDKs(bool restart)
        {
            if (deviceLibService?.Device is not null)
            {
                deviceLibService.Device.RestartSDKs = restart;
            }
        }

        // Method created to change behaviour when buildDevice for Ezviz devices
        public bool IsEzvizDevice()
        {
            // A prefix test using the current culture. Any vendor text that begins with e or E
            // counts as Ezviz, and a null vendor does not.
            return this.Vendor != null && this.Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Exact, case-sensitive match on the Uniview vendor, and only while SQS is enabled. Such a
        /// device then counts when it is P2P or when its user name contains '@'. Username must be
        /// non-null when this branch is reached.
        /// </summary>
        private bool IsUniviewSqs()
        {
            if (Vendor == BRAVANIA.Global.UNIVIEW_STRING && BRAVANIA.Global.IsSqsEnabled)
            {
                return IsP2P.GetValueOrDefault() == true || Username!.Contains('@');
            }
            return false;
        }

        /// <summary>
        /// Runs the action on the WPF UI thread. From another thread it uses a blocking Invoke at
        /// Send priority, so the change is in place when this returns.
        /// </summary>
        private static void RunConnectivityUi(Action action)
        {
            Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(action, DispatcherPriority.Send);
                return;
            }
            // The UI thread itself, or a process with no WPF application such as a unit test, runs
            // the action inline.
            action();
        }
    }
}
