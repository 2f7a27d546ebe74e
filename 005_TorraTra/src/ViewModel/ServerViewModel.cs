/*
 * Keeps the alarm receiving centre settings in one protobuf-serialised struct, exposes them as
 * change-notifying properties, and forwards device events to an ARCServer built from those
 * settings. ReinitServer picks the server class from SelectedServer. protobuf-net calls it after
 * deserialising, and it has to run again after DisconnectArcServer or after an EndEdit that
 * changed settings, because both leave theArcServer null. SubscribeToEvents attaches cached
 * handler delegates to a device. Each handler checks IsArcForwardingEnabled, resolves a device ID
 * through DevicesIdsStore and calls the matching ARCServer method. BeginEdit, CancelEdit and
 * EndEdit share the settings struct and its backup copy.
 */
#region Using Directives

using Microsoft.Extensions.DependencyInjection;

using ProtoBuf;

using System;
using System.ComponentModel;
using System.IO;

using DeviceLib;
using DeviceLib.Events;

using BRAVANIA;
using BRAVANIA.Services.Interfaces;
using BRAVANIA.Common.Utils;

using TorraTra.Converters;
using TorraTra.Model.Servers;
using TorraTra.Services;
using TorraTra.Model.Servers.SBN;
using TorraTra.Model.Servers.Manitou;
using TorraTra.Model.Servers.VDM;

#endregion Using Directives

namespace TorraTra.ViewModel
{
    [ProtoContract]
    public class ServerViewModel : INotifyPropertyChanged, IEditableObject
    {
        #region Private Members

        /// <summary>
        /// Null until ReinitServer builds a server for a known type, and set back to null by
        /// DisconnectArcServer; the event handlers drop events while it is null or disabled.
        /// </summary>
        private ARCServer theArcServer;
        /// <summary>
        /// Null when the parameterless constructor is used or when no service is passed;
        /// ResolveFilesForArc then falls back to the application service provider.
        /// </summary>
        private IFilesService injectedFilesService;
        /// <summary>
        /// Default recording folder under the machine-wide application data folder, returned by
        /// ServerLocalRecPath when no recording path is stored.
        /// </summary>
        private static readonly string S24_VIDEO_BASEDIR = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + Global.MANUFACTURER + @"\" + Global.PRODUCT_NAME + @"\video";
        /// <summary>
        /// Default event log folder under the current user's Documents folder, returned by
        /// ServerLocalLogPath when no log path is stored.
        /// </summary>
        private static readonly string S24_EVENT_BASEDIR = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"\" + Global.MANUFACTURER + @"\" + Global.PRODUCT_NAME + @"\S24Log";


        /// <summary>
        /// Delegates created once in each constructor, so every subscribe and unsubscribe call
        /// passes the same instances for the same event.
        /// </summary>
        private Device.ConnectionEventHandler connectionEventHandler;
        private Device.UnrecEventHandler unrecEventHandler;
        private Device.AlarmEventHandler alarmEventHandler;
        private Device.HardDiskEventHandler hardDiskEventHandler;
        private Device.VideoLossEventHandler videoLossEventHandler;
        private Device.VideoMaskingEventHandler videoMaskingEventHandler;
        private Device.MotionDetectionEventHandler motionDetectionEventHandler;
        private Device.ExitRegionEventHandler exitRegionEventHandler;
        private Device.EnterRegionEventHandler enterRegionEventHandler;
        private Device.LineCrossingEventHandler lineCrossingEventHandler;
        private Device.IntrusionEventHandler intrusionEventHandler;

        /// <summary>
        /// The only serialised member; connection state, the enabled flag, the edit backup and the
        /// server object are rebuilt or reset rather than stored.
        /// </summary>
        [ProtoMember(1)]
        private ServerSettings serverSettings;
        /// <summary>
        /// Snapshot taken by BeginEdit; since ServerSettings is a struct, the assignment copies
        /// every field, so later edits to serverSettings leave the snapshot untouched.
        /// </summary>
        private ServerSettings backupSettings;

        /// <summary>
        /// Set by BeginEdit and cleared by CancelEdit or EndEdit; those two do nothing while it is
        /// false, and a second BeginEdit keeps the first snapshot.
        /// </summary>
        private bool isInEditMode = false;
        /// <summary>
        /// Mirrors the server's online flag through _serverConnectionEventHandler, and EndEdit
        /// forces it to false when the settings changed.
        /// </summary>
        private bool theConnected = false;
        /// <summary>
        /// Not serialised; both constructors set it to true, and ReinitServer copies it onto each
        /// new server.
        /// </summary>
        private bool theIsEnabled;

        /// <summary>
        /// Attached to every server ReinitServer creates so that Connected follows the server's
        /// connection state.
        /// </summary>
        ARCServer.ServerConnectionEventHandler serverConnectionEventHandler;
        #endregion Private Members

        #region Portable members

        /// <summary>
        /// A value type, so assigning it copies the whole set of settings, which the edit backup
        /// and the comparison in EndEdit rely on. The ProtoMember numbers fix the stored format, so
        /// renumbering one stops older saved data from mapping to the same field.
        /// </summary>
        [ProtoContract]
        private struct ServerSettings
        {
            [ProtoMember(1)]
            internal string address;

            [ProtoMember(2)]
            internal int port;

            [ProtoMember(3)]
            internal int gatewayID;

            [ProtoMember(4)]
            internal ServerCommType commType;

            [ProtoMember(5)]
            internal string testID;

            /// <summary>
            /// ReinitServer multiplies this by 60 * 1000 before passing it to ManitouServer, and
            /// ValidateData requires it above zero for discontinuous Manitou links.
            /// </summary>
            [ProtoMember(6)]
            internal int testFrequency;

            [ProtoMember(7)]
            internal string localLogPath;

            [ProtoMember(8)]
            internal string localRecPath;

            /// <summary>
            /// IsRequired makes protobuf-net write the flag even when it holds the default false.
            /// </summary>
            [ProtoMember(9, IsRequired = true)]
            internal bool syslogEnabled;

            [ProtoMember(10)]
            internal ServerType selectedServer;

            /// <summary>
            /// Both operators route to Equals, so the != in EndEdit uses the field rules below
            /// rather than a plain struct comparison.
            /// </summary>
            public static bool operator ==(ServerSettings ss1, ServerSettings ss2)
            {
                return ss1.Equals(ss2);
            }

            public static bool operator !=(ServerSettings ss1, ServerSettings ss2)
            {
                return !ss1.Equals(ss2);
            }

            /// <summary>
            /// A constant hash stays consistent with Equals, which treats null and empty strings as
            /// equal for the address and the test ID, at the cost of every value sharing one hash.
            /// </summary>
            public override int GetHashCode()
            {
                return 0;
            }

            public override bool Equals(object obj)
            {
                // Any argument that is not a ServerSettings, including null, compares unequal.
                if (obj is not ServerSettings)
                {
                    return false;
                }
                else
                {
                    ServerSettings ss = (ServerSettings)obj;

                    // Addresses match when both are null or empty, or when they are equal strings;
                    // for example, null and an empty string count as the same address.
                    if ((string.IsNullOrEmpty(this.address) && string.IsNullOrEmpty(ss.address)) || this.address.Equals(ss.address))
                    {
                        // Paths are compared with string ==, so here a null path and an empty path
                        // differ, unlike the address and the test ID.
                        if (this.port == ss.port && this.gatewayID == ss.gatewayID && this.commType == ss.commType && this.localLogPath == ss.localLogPath && this.localRecPath == ss.localRecPath && this.syslogEnabled == ss.syslogEnabled && this.selectedServer == ss.selectedServer)
                        {
                            // The test ID follows the same null-or-empty rule as the address, and
                            // the frequency is the last field checked.
                            if ((string.IsNullOrEmpty(this.testID) && string.IsNullOrEmpty(ss.testID)) || this.testID.Equals(ss.testID))
                            {
                                return this.testFrequency == ss.testFrequency;
                            }
                        }
                    }

                    return false;
                }
            }
        };

        #endregion Portable members

        #region IEditableObject

        /// <summary>
        /// Begins an edit on an object.
        /// </summary>
        public void BeginEdit()
        {
            // Only the first call in an edit takes the snapshot; repeated calls before CancelEdit
            // or EndEdit leave the original backup in place.
            if (this.isInEditMode == false)
            {
                this.backupSettings = this.serverSettings;
                this.isInEditMode = true;
            }
        }

        /// <summary>
        /// Discards changes since the last <see cref="BeginEdit"/> call.
        /// </summary>
        public void CancelEdit()
        {
            if (this.isInEditMode == true)
            {
                // Restores each stored field from the snapshot, one assignment per field.
                this.serverSettings.address = this.backupSettings.address;
                this.serverSettings.port = this.backupSettings.port;
                this.serverSettings.gatewayID = this.backupSettings.gatewayID;
                this.serverSettings.commType = this.backupSettings.commType;
                this.serverSettings.testID = this.backupSettings.testID;
                this.serverSettings.testFrequency = this.backupSettings.testFrequency;
                this.serverSettings.localLogPath = this.backupSettings.localLogPath;
                this.serverSettings.localRecPath = this.backupSettings.localRecPath;
                this.serverSettings.syslogEnabled = this.backupSettings.syslogEnabled;
                this.serverSettings.selectedServer = this.backupSettings.selectedServer;

                // Resetting the backup to default values and clearing the flag lets the next
                // BeginEdit take a fresh snapshot.
                this.backupSettings = new ServerSettings();
                this.isInEditMode = false;
            }
        }

        /// <summary>
        /// Pushes changes since the last <see cref="BeginEdit"/> or <see cref="IBindingList.AddNew"/> call into the underlying object.
        /// </summary>
        public void EndEdit()
        {
            if (this.isInEditMode == true)
            {
                // This uses the custom equality. For example, changing the port from 5000 to 5001
                // makes the settings differ, so the view shows disconnected and the server is
                // disposed and cleared. Events are then dropped until ReinitServer builds a new
                // server. Edits that return every field to its old value cause no disconnect.
                if (this.serverSettings != this.backupSettings)
                {
                    this.Connected = false;
                    this.DisconnectArcServer();
                }

                this.backupSettings = new ServerSettings();
                this.isInEditMode = false;
            }
        }

        #endregion IEditableObject

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
        
        #region ServerLocalRecPath

        public string ServerLocalRecPath
        {
            get
            {
                // With no stored path, the S24 default is returned for every server type, but the
                // folder is created only when S24 is selected. A stored path is created on every
                // read, and Directory.CreateDirectory does nothing when the folder already exists.
                if (string.IsNullOrEmpty(this.serverSettings.localRecPath))
                {
                    if (ServerType.S24 == this.SelectedServer)
                    {
                        Directory.CreateDirectory(S24_VIDEO_BASEDIR);
                    }
                    return S24_VIDEO_BASEDIR;
                }
                else
                {
                    Directory.CreateDirectory(this.serverSettings.localRecPath);
                    return this.serverSettings.localRecPath;
                }
            }

            set
            {
                // Only the S24 server receives the new path directly; for other types the path
                // stays in the settings.
                if (this.serverSettings.localRecPath != value)
                {
                    this.serverSettings.localRecPath = value;
                    if (ServerType.S24 == this.SelectedServer && this.theArcServer != null)
                    {
                        this.theArcServer.LocalRecordingPath = this.serverSettings.localRecPath;
                    }
                    OnPropertyChanged("ServerLocalRecPath");
                }
            }
        }

        #endregion ServerLocalRecPath

        #region ServerLocalLogPath

        public string ServerLocalLogPath
        {
            get
            {
                // Same rule as ServerLocalRecPath, with the per-user event log folder as the
                // fallback.
                if (string.IsNullOrEmpty(this.serverSettings.localLogPath))
                {
                    if (ServerType.S24 == this.SelectedServer)
                    {
                        Directory.CreateDirectory(S24_EVENT_BASEDIR);
                    }
                    return S24_EVENT_BASEDIR;
                }
                else
                {
                    Directory.CreateDirectory(this.serverSettings.localLogPath);
                    return this.serverSettings.localLogPath;
                }
            }

            set
            {
                // As with the recording path, the running server is updated only for S24.
                if (this.serverSettings.localLogPath != value)
                {
                    this.serverSettings.localLogPath = value;
                    if (ServerType.S24 == this.SelectedServer && this.theArcServer != null)
                    {
                        this.theArcServer.LocalLogPath = this.serverSettings.localLogPath;
                    }
                    OnPropertyChanged("ServerLocalLogPath");
                }
            }
        }

        #endregion ServerLocalLogPath

        #region SyslogEnabled

        public bool SyslogEnabled
        {
            get
            {
                return this.serverSettings.syslogEnabled;
            }

            set
            {
                if (value != this.serverSettings.syslogEnabled)
                {
                    this.serverSettings.syslogEnabled = value;
                    OnPropertyChanged("SyslogEnabled");
                }
            }
        }

        #endregion SyslogEnabled

        #region Address

        /// <summary>
        /// Like the other settings properties, this raises PropertyChanged only when the value
        /// actually changes, and it does not touch the running server until ReinitServer rebuilds
        /// it.
        /// </summary>
        public string ServerAddress
        {
            get
            {
                return this.serverSettings.address;
            }

            set
            {
                if (value != this.serverSettings.address)
                {
                    this.serverSettings.address = value;
                    OnPropertyChanged("ServerAddress");
                }
            }
        }

        #endregion Address

        #region Port

        /// <summary>
        /// ValidateData accepts values from 1 to 65535.
        /// </summary>
        public int ServerPort
        {
            get
            {
                return this.serverSettings.port;
            }

            set
            {
                if (value != this.serverSettings.port)
                {
                    this.serverSettings.port = value;
                    OnPropertyChanged("ServerPort");
                }
            }
        }

        #endregion Port

        #region GatewayID

        /// <summary>
        /// Passed only to ManitouServer; ValidateData requires it above zero for Manitou.
        /// </summary>
        public int ServerGatewayID
        {
            get
            {
                return this.serverSettings.gatewayID;
            }

            set
            {
                if (value != this.serverSettings.gatewayID)
                {
                    this.serverSettings.gatewayID = value;
                    OnPropertyChanged("ServerGatewayID");
                }
            }
        }

        #endregion GatewayID

        #region CommType

        /// <summary>
        /// ReinitServer maps Continuous and Discontinuous onto the server's CommType; discontinuous
        /// Manitou links also need a test ID and frequency to pass ValidateData.
        /// </summary>
        public ServerCommType ServerCommType
        {
            get
            {
                return this.serverSettings.commType;
            }

            set
            {
                if (value != this.serverSettings.commType)
                {
                    this.serverSettings.commType = value;
                    OnPropertyChanged("ServerCommType");
                }
            }
        }

        #endregion CommType
        #region TestID

        /// <summary>
        /// Passed only to ManitouServer.
        /// </summary>
        public string ServerTestID
        {
            get
            {
                return this.serverSettings.testID;
            }

            set
            {
                if (value != this.serverSettings.testID)
                {
                    this.serverSettings.testID = value;
                    OnPropertyChanged("ServerTestID");
                }
            }
        }

        #endregion TestID

        #region TestFrequency

        public int ServerTestFrequency
        {
            get
            {
                return this.serverSettings.testFrequency;
            }

            set
            {
                if (value != this.serverSettings.testFrequency)
                {
                    this.serverSettings.testFrequency = value;
                    OnPropertyChanged("ServerTestFrequency");
                }
            }
        }

        #endregion TestFrequency

        #region Connected

        /// <summary>
        /// Driven by the server's connection event and by EndEdit, and read by
        /// ApplicationArcGatewayState to gate forwarding for Manitou and SBN.
        /// </summary>
        public bool Connected
        {
            get
            {
                return this.theConnected;
            }

            set
            {
                if (value != this.theConnected)
                {
                    this.theConnected = value;
                    OnPropertyChanged("Connected");
                }
            }
        }

        #endregion Connected

        #region IsEnabled

        /// <summary>
        /// When a server exists, its Enabled flag follows at once. IsArcForwardingEnabled reads the
        /// server's flag rather than this field, so forwarding stops as soon as this is set to
        /// false.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return this.theIsEnabled;
            }
            set
            {
                if (this.theIsEnabled != value)
                {
                    theIsEnabled = value;
                    if (theArcServer != null)
                    {
                        this.theArcServer.Enabled = value;
                    }
                }

            }
        }

        #endregion IsEnabled

        #region SelectedServer

        /// <summary>
        /// Chooses the server class in ReinitServer and the checks in ValidateData; changing it
        /// alone does not rebuild the server.
        /// </summary>
        public ServerType SelectedServer
        {
            get
            {
                return this.serverSettings.selectedServer;
            }

            set
            {
                if (value != this.serverSettings.selectedServer)
                {
                    this.serverSettings.selectedServer = value;
                    OnPropertyChanged("SelectedServer");
                }
            }
        }

        #endregion SelectedServer
        #region Constructor

        /// <summary>
        /// Leaves SelectedServer at its default and injectedFilesService null, so the files service
        /// comes from the application service provider when ReinitServer runs.
        /// </summary>
        public ServerViewModel()
        {
            // Both constructors fill the same delegate fields; a field left null would turn its
            // matching += and -= calls into no-ops.
            this.serverConnectionEventHandler = this._serverConnectionEventHandler;

            this.connectionEventHandler = this._connectionEventHandler;
            this.alarmEventHandler = this._alarmEventHandler;
            this.hardDiskEventHandler = this._hardDiskErrorEventHandler;
            this.videoLossEventHandler = this._videoLossEventHandler;
            this.videoMaskingEventHandler = this._videoMaskingEventHandler;
            this.motionDetectionEventHandler = this._motionDetectionEventHandler;
            this.exitRegionEventHandler = this._exitRegionEventHandler;
            this.enterRegionEventHandler = this._enterRegionEventHandler;
            this.intrusionEventHandler = this._intrusionHandler;
            this.lineCrossingEventHandler = this._lineCrossingEventHandler;
            this.unrecEventHandler = this._unrecEventHandler;

            this.theIsEnabled = true;
        }

        /// <param name="filesService">Optional; if null, the <see cref="IFilesService"/> registered in the application's service provider is used.</param>
        public ServerViewModel(ServerType selectedServer, IFilesService filesService = null)
        {
            this.serverConnectionEventHandler = this._serverConnectionEventHandler;

            this.connectionEventHandler = this._connectionEventHandler;
            this.alarmEventHandler = this._alarmEventHandler;
            this.hardDiskEventHandler = this._hardDiskErrorEventHandler;
            this.videoLossEventHandler = this._videoLossEventHandler;
            this.videoMaskingEventHandler = this._videoMaskingEventHandler;
            this.motionDetectionEventHandler = this._motionDetectionEventHandler;
            this.exitRegionEventHandler = this._exitRegionEventHandler;
            this.enterRegionEventHandler = this._enterRegionEventHandler;
            this.intrusionEventHandler = this._intrusionHandler;
            this.lineCrossingEventHandler = this._lineCrossingEventHandler;
            this.unrecEventHandler = this._unrecEventHandler;

            this.theIsEnabled = true;

            // Set through the property, so PropertyChanged fires, though nothing can have
            // subscribed yet inside the constructor.
            this.SelectedServer = selectedServer;
            this.injectedFilesService = filesService;
        }

        /// <summary>
        /// Prefers the service passed to the constructor; GetRequiredService throws when none is
        /// registered in App.Services.
        /// </summary>
        private IFilesService ResolveFilesForArc()
        {
            return injectedFilesService ?? App.Services.GetRequiredService<IFilesService>();
        }
        #endregion Constructor

        #region Public Methods

        public void SubscribeToEvents(DeviceViewModel aDevice)
        {
            if (aDevice != null)
            {
                // EventServerCounter marks that a server already listens to this device, so a
                // second call returns before attaching the handlers twice; Ezviz devices are left
                // to SubscribeToEventsEzviz.
                if (aDevice.EventServerCounter == 1 || aDevice.IsEzvizDevice())
                {
                    return;
                }

                // Removing before adding stops this handler from piling up across repeated calls,
                // and it is attached even when the online check below stops the rest.
                aDevice.UnrecEvent -= this.unrecEventHandler;
                aDevice.UnrecEvent += this.unrecEventHandler;

                bool isUniview = aDevice.Vendor == Global.UNIVIEW_STRING;

                // Uniview devices reached through the SQS path skip the online check below. That
                // means SQS is enabled and the device is either P2P or has a username containing
                // '@'.
                bool isUniviewSqsDevice = isUniview && Global.IsSqsEnabled && ((aDevice.IsP2P.HasValue && aDevice.IsP2P.Value) || aDevice.Username.Contains('@'));

                // Otherwise the device needs an OK status or ONLINE connectivity. For example, an
                // error status with ONLINE connectivity still subscribes, while an error status
                // that is offline returns here.
                if (!isUniviewSqsDevice && aDevice.Status != DeviceStatus.EVERYTHING_OK && aDevice.ConnectivityLevel != DeviceViewModel.ConnectivityLevels.ONLINE)
                {
                    return;
                }

                // Raised only once the device passes both checks; UnsubscribeToEvents acts only
                // while the counter is above zero.
                aDevice.EventServerCounter += 1;

                aDevice.ConnectionEvent += this.connectionEventHandler;

                aDevice.AlarmEvent += this.alarmEventHandler;

                aDevice.HardDiskEvent += this.hardDiskEventHandler;

                aDevice.VideoLossEvent += this.videoLossEventHandler;

                aDevice.VideoMaskingEvent += this.videoMaskingEventHandler;

                aDevice.MotionDetectionEvent += this.motionDetectionEventHandler;                


                aDevice.LineCrossingEvent += this.lineCrossingEventHandler;

                aDevice.ExitRegionEvent += this.exitRegionEventHandler;

                aDevice.EnterRegionEvent += this.enterRegionEventHandler;

                aDevice.IntrusionEvent += this.intrusionEventHandler;
            }
        }

        public void SubscribeToEventsEzviz(DeviceViewModel aDevice)
        {
            if (aDevice != null)
            {
                // Ezviz devices get only the connection and unrecognised-event handlers; the
                // counter and online rules match SubscribeToEvents without the Uniview exception.
                if (aDevice.EventServerCounter == 1)
                {
                    return;
                }

                aDevice.UnrecEvent -= this.unrecEventHandler;
                aDevice.UnrecEvent += this.unrecEventHandler;

                if (aDevice.Status != DeviceStatus.EVERYTHING_OK && aDevice.ConnectivityLevel != DeviceViewModel.ConnectivityLevels.ONLINE)
                {
                    return;
                }

                aDevice.EventServerCounter += 1;

                aDevice.ConnectionEvent += this.connectionEventHandler;

            }
        }
        
        public void UnsubscribeToEvents(DeviceViewModel aDevice)
        {
            if (aDevice != null)
            {
                if (aDevice.EventServerCounter == 0)
                {
                    return;
                }

                // Lowers the counter and removes every handler SubscribeToEvents attaches, so a
                // later subscribe call can attach them again.
                aDevice.EventServerCounter -= 1;

                aDevice.ConnectionEvent -= this.connectionEventHandler;
                aDevice.AlarmEvent -= this.alarmEventHandler;

                aDevice.HardDiskEvent -= this.hardDiskEventHandler;
                aDevice.VideoLossEvent -= this.videoLossEventHandler;
                aDevice.VideoMaskingEvent -= this.videoMaskingEventHandler;
                aDevice.MotionDetectionEvent -= this.motionDetectionEventHandler;
                aDevice.LineCrossingEvent -= this.lineCrossingEventHandler;
                aDevice.ExitRegionEvent -= this.exitRegionEventHandler;
                aDevice.EnterRegionEvent -= this.enterRegionEventHandler;
                aDevice.IntrusionEvent -= this.intrusionEventHandler;
                aDevice.UnrecEvent -= this.unrecEventHandler;
            }
        }

        public void UnsubscribeToEventsEzviz(DeviceViewModel aDevice)
        {
            if (aDevice != null)
            {
                if (aDevice.EventServerCounter == 0)
                {
                    return;
                }

                // Mirrors SubscribeToEventsEzviz: only the connection and unrecognised-event
                // handlers are removed.
                aDevice.EventServerCounter -= 1;

                aDevice.ConnectionEvent -= this.connectionEventHandler;
                aDevice.UnrecEvent -= this.unrecEventHandler;
            }
        }

        #endregion Public Methods

        #region Private Methods

        private void _serverConnectionEventHandler(object sender, ServerConnectionEventArgs args)
        {
             // Setting Connected raises PropertyChanged for the view and feeds
             // ApplicationArcGatewayState.CanForwardToServer.
             Connected = args.IsOnline;
        }

        /// <summary>
        /// CallerMemberName fills handlerName with the calling handler's method name, so each
        /// warning names the handler that dropped the event; the null check comes before reading
        /// the server's Enabled flag.
        /// </summary>
        private bool IsArcForwardingEnabled([System.Runtime.CompilerServices.CallerMemberName] string handlerName = null)
        {
            if (theArcServer == null)
            {
                BRAVANIALogger.WarningStatus(
                    "ServerViewModel | ARC",
                    "Evento descartado :: handler=" + handlerName + " :: motivo=arc_null");
                return false;
            }

            if (!theArcServer.Enabled)
            {
                BRAVANIALogger.WarningStatus(
                    "ServerViewModel | ARC",
                    "Evento descartado :: handler=" + handlerName + " :: motivo=arc_disabled");
                return false;
            }

            return true;
        }

        private void _connectionEventHandler(object sender, ConnectionEventArgs args)
        {
            if (!IsArcForwardingEnabled())
            {
                return;
            }

            // The sender is cast to DeviceViewModel, so an event raised with any other sender type
            // would throw InvalidCastException here.
            DeviceViewModel device = (DeviceViewModel)sender;

            // The ID sent to the centre comes from DevicesIdsStore, keyed by the device ID
            // together with the login ID, vendor and alarm unique ID carried by the event.
            string theDeviceID = DevicesIdsStore.GetDeviceId(device.DeviceID, args.LoginId, args.Vendor, alarmUniqueId: args.AlarmUniqueId);

            // The vendor is passed as its description text.
            this.theArcServer.deviceOnlineStatusChange(theDeviceID, args.ConnectivityLevel, vendor: args.Vendor.GetDescription());
        }

        private void _unrecEventHandler(object sender, UnrecEventArgs args)
        {
            if (!IsArcForwardingEnabled())
            {
                return;
            }

            DeviceViewModel device = (DeviceViewModel)sender;
            
            string theDeviceID = DevicesIdsStore.GetDeviceId(device.DeviceID, args.LoginId, args.Vendor, alarmUniqueId: args.AlarmUniqueId);

            // Unrecognised events are forwarded with their whole changeset and no attachments.
            this.theArcServer.handleUnrecEvent(theDeviceID, args.Changeset, args.Vendor.GetDescription());
        }

        private void _alarmEventHandler(object sender, GenericEventArgs args)
        {
            if(!IsArcForwardingEnabled())
            {
                return;
            }

            DeviceViewModel device = (DeviceViewModel)sender;

            string theDeviceID = DevicesIdsStore.GetDeviceId(device.DeviceID, args.LoginId, args.Vendor, alarmUniqueId: args.AlarmUniqueId);

            // Each alarm is logged before forwarding, with the device ID, the alarm unique ID and
            // the vendor.
            BRAVANIALogger.InfoStatus(
                "ServerViewModel | ARC",
                $"Reenviando alarma a CRA :: deviceId={theDeviceID} | {Global.UUID_STRING}={args.AlarmUniqueId} | vendor={args.Vendor.GetDescription()}");

            // Without attachments the whole changeset goes out. With attachments only the first
            // changeset entry is sent along with them, so that path needs at least one entry.
            if (args.AllMediaAttachments.Count == 0)
            {
                this.theArcServer.handleAlarmEvent(theDeviceID, args.Changeset, args.AlarmUniqueId, args.Vendor.GetDescription());
                return;
            }

            this.theArcServer.handleAlarmEvent(theDeviceID, args.Changeset[0], args.AllMediaAttachments, args.AlarmUniqueId, vendor: args.Vendor.GetDescription());
        }

        private void _hardDiskErrorEventHandler(object sender, HardDiskEventArgs args)
        {
            if (!IsArcForwardingEnabled())
            {
                return;
            }

            DeviceViewModel device = (DeviceViewModel)sender;

            // This lookup omits the alarm unique ID, and the third argument passed to the server
            // is null.
            string theDeviceID = DevicesIdsStore.GetDeviceId(device.DeviceID, loginId: args.LoginId, args.Vendor);

            this.theArcServer.handleHardDiskEvent(theDeviceID, args.Changeset, null, args.Vendor.GetDescription());
        }

        private void _videoLossEventHandler(object sender, GenericEventArgs args)
        {
            if (!IsArcForwardingEnabled())
            {
                return;
            }

            DeviceViewModel device = (DeviceViewModel)sender;

            string theDeviceID = DevicesIdsStore.GetDeviceId(device.DeviceID, args.LoginId, args.Vendor, alarmUniqueId: args.AlarmUniqueId);

            // Video loss has no attachment branch; the full changeset is always sent.
            this.theArcServer.handleVideoLossEvent(theDeviceID, args.Changeset, null, args.Vendor.GetDescription());
        }

        private void _videoMaskingEventHandler(object sender, GenericEventArgs args)
        {
            if (!IsArcForwardingEnabled())
            {
                return;
            }

            DeviceViewModel device = (DeviceViewModel)sender;

            string theDeviceID = DevicesIdsStore.GetDeviceId(device.DeviceID, args.LoginId, args.Vendor, alarmUniqueId: args.AlarmUniqueId);

            // Same split as alarms: the whole changeset when there is no media, the first entry
            // plus the attachments when there is.
            if(args.AllMediaAttachments.Count == 0)
            {
                this.theArcServer.handleVideoMaskingEvent(theDeviceID, args.Changeset, args.AlarmUniqueId, args.Vendor.GetDescription());
                return;
            }

            this.theArcServer.handleVideoMaskingEvent(theDeviceID, args.Changeset[0], args.AllMediaAttachments, args.AlarmUniqueId, args.Vendor.GetDescription());
        }

        private void _motionDetectionEventHandler(object sender, GenericEventArgs args)
        {
            if (!IsArcForwardingEnabled())
            {                
                return;
            }

            DeviceViewModel device = (DeviceViewModel)sender;

            string theDeviceID = DevicesIdsStore.GetDeviceId(device.DeviceID, args.LoginId, args.Vendor, alarmUniqueId: args.AlarmUniqueId);

            // Same attachment split as _alarmEventHandler, with the alarm unique ID
            // passed on both paths.
            if (args.AllMediaAttachments.Count == 0)
            {
                this.theArcServer.handleMotionDetectionEvent(theDeviceID, args.Changeset, alarmUniqueId: args.AlarmUniqueId, args.Vendor.GetDescription());
                return;
            }

            this.theArcServer.handleMotionDetectionEvent(theDeviceID, args.Changeset[0], args.AllMediaAttachments, alarmUniqueId: args.AlarmUniqueId, vendor: args.Vendor.GetDescription());
        }

        private void _lineCrossingEventHandler(object sender, GenericEventArgs args)
        {
            if (!IsArcForwardingEnabled())
            {
                return;
            }

            DeviceViewModel device = (DeviceViewModel)sender;

            string theDeviceID = DevicesIdsStore.GetDeviceId(device.DeviceID, args.LoginId, args.Vendor, alarmUniqueId: args.AlarmUniqueId);           

            // Line crossing follows the same attachment split as the other analytics events.
            if(args.AllMediaAttachments.Count == 0)
            {
                this.theArcServer.handleLineCrossingEvent(theDeviceID, args.Changeset, args.AlarmUniqueId, args.Vendor.GetDescription());
                return;
            }

            this.theArcServer.handleLineCrossingEvent(theDeviceID, args.Changeset[0], args.AllMediaAttachments, args.AlarmUniqueId, args.Vendor.GetDescription());
        }

        private void _enterRegionEventHandler(object sender, GenericEventArgs args)
        {
            if (!IsArcForwardingEnabled())
            {
                return;
            }

            DeviceViewModel device = (DeviceViewModel)sender;

            string theDeviceID = DevicesIdsStore.GetDeviceId(device.DeviceID, args.LoginId, args.Vendor, alarmUniqueId: args.AlarmUniqueId);

            if(args.AllMediaAttachments.Count == 0)
            {
                this.theArcServer.handleEnterRegionEvent(theDeviceID, args.Changeset, args.AlarmUniqueId, args.Vendor.GetDescription());
                return;
            }

            this.theArcServer.handleEnterRegionEvent(theDeviceID, args.Changeset[0], args.AllMediaAttachments, args.AlarmUniqueId, args.Vendor.GetDescription());
        }

        private void _exitRegionEventHandler(object sender, GenericEventArgs args)
        {
            if (!IsArcForwardingEnabled())
            {
                return;
            }

            DeviceViewModel device = (DeviceViewModel)sender;

            string theDeviceID = DevicesIdsStore.GetDeviceId(device.DeviceID, args.LoginId, args.Vendor, alarmUniqueId: args.AlarmUniqueId);

            if (args.AllMediaAttachments.Count == 0)
            {
                this.theArcServer.handleExitRegionEvent(theDeviceID, args.Changeset, args.AlarmUniqueId, args.Vendor.GetDescription());
                return;
            }

            this.theArcServer.handleExitRegionEvent(theDeviceID, args.Changeset[0], args.AllMediaAttachments, args.AlarmUniqueId, args.Vendor.GetDescription());
        }

        private void _intrusionHandler(object sender, GenericEventArgs args)
        {
            if (!IsArcForwardingEnabled())
            {
                return;
            }

            DeviceViewModel device = (DeviceViewModel)sender;

            string theDeviceID = DevicesIdsStore.GetDeviceId(device.DeviceID, args.LoginId, args.Vendor, alarmUniqueId: args.AlarmUniqueId);

            if(args.AllMediaAttachments.Count == 0)
            {
                this.theArcServer.handleIntrusionEvent(theDeviceID, args.Changeset, args.AlarmUniqueId, args.Vendor.GetDescription());
                return;
            }

            this.theArcServer.handleIntrusionEvent(theDeviceID, args.Changeset[0], args.AllMediaAttachments, args.AlarmUniqueId, args.Vendor.GetDescription());
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first means the null check and the call use the same subscriber
            // list even if one unsubscribes in between.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion Private Methods

        #region Exposed Methods

        [ProtoAfterDeserialization]
        public void ReinitServer()
        {
            // Runs automatically after protobuf-net fills serverSettings and can be called again
            // after a disconnect; the files service is resolved on each call.
            IFilesService hostFiles = ResolveFilesForArc();
            switch (this.SelectedServer)
            {
                case ServerType.Manitou:
                    // Manitou is the only type given the gateway, test ID and frequency. The
                    // frequency is multiplied by 60 * 1000, so a stored 5 becomes 300000.
                    theArcServer = new ManitouServer(hostFiles, this.ServerAddress, this.ServerPort, this.ServerGatewayID, this.ServerTestID,
                        this.ServerTestFrequency * 60 * 1000, true);
                    break;

                case ServerType.SBN:
                    // SBN and the VDM-family servers get fixed values of 0, null and -1 in the
                    // positions Manitou uses for gateway, test ID and frequency.
                    theArcServer = new SBNServer(hostFiles, this.ServerAddress, this.ServerPort, 0, null, -1, true);
                    break;
                // VDM, Softguard and Avante all share the VDMServer class.
                case ServerType.VDM:
                case ServerType.Softguard:
                case ServerType.Avante:
                    theArcServer = new VDMServer(hostFiles, this.ServerAddress, this.ServerPort, 0, null, -1, true);
                    break;
                default:
                    // An unknown type logs and returns before any event hookup, leaving
                    // theArcServer as it was.
                    BRAVANIALogger.Info(SelectedServer.ToString(), "Server not found");
                    return;
            }

            // Lets the server's online reports update Connected.
            theArcServer.ServerConnectionEvent += this.serverConnectionEventHandler;

            // Only Continuous and Discontinuous are mapped; any other value leaves the server's
            // own CommType.
            if (this.ServerCommType == ServerCommType.Continuous)
                theArcServer.CommType = CommType.CONTINOUS;
            else if (this.ServerCommType == ServerCommType.Discontinuous)
                theArcServer.CommType = CommType.DISCONTINOUS;

            // Copies the view model's enabled state, which survives rebuilds while the server
            // object does not.
            theArcServer.Enabled = this.theIsEnabled;
        }

        public void DisconnectArcServer()
        {
            if (this.theArcServer != null)
            {
                // After this, the handlers drop events with the arc_null reason until ReinitServer
                // runs again.
                this.theArcServer.Dispose();
                this.theArcServer = null;
            }
        }

        public bool ValidateData()
        {
            bool validInput = false;

            // Manitou needs an address, a port from 1 to 65535 and a gateway ID above zero; for
            // example, an address with port 10001 and gateway 0 fails.
            if (this.SelectedServer == ServerType.Manitou)
            {
                // ARC
                validInput = !string.IsNullOrEmpty(this.ServerAddress) && this.ServerPort > 0 && this.ServerPort <= 65535 && this.ServerGatewayID > 0;

                // Discontinuous Manitou links also need a test ID and a test frequency above zero.
                if (validInput && this.ServerCommType == ServerCommType.Discontinuous)
                {
                    validInput = !string.IsNullOrEmpty(this.ServerTestID) && this.ServerTestFrequency > 0;
                }
            }
            else if (ServerType.SBN == this.SelectedServer)
            {
                // SBN and VDM, like the final branch, need only an address and a port from 1 to
                // 65535.
                validInput = !string.IsNullOrEmpty(ServerAddress) && ServerPort > 0 && ServerPort <= 65535;
            }
            else if (ServerType.VDM == this.SelectedServer)
            {
                validInput = !string.IsNullOrEmpty(this.ServerAddress) && this.ServerPort > 0 && this.ServerPort <= 65535;
            }
            //Ademas de VDM esta Avante y Softguard, ambos usan IP y Puerto, validan asi.
            else
            {
                validInput = !string.IsNullOrEmpty(this.ServerAddress) && this.ServerPort > 0 && this.ServerPort <= 65535;
            }

            return validInput;
        }

        #endregion Exposed Methods
    }
}
