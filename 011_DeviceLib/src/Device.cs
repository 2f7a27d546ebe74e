/*
 * Serves as the abstract base for one recorder or camera, holding its connection parameters, login
 * state, hardware counts, last per-channel status arrays, connectivity level and the events it
 * raises. Subclasses supply the login handle through IsLoginOK and SetUnitializedLoginId, which
 * both constructors and Reset call. A caller compares a stored status array with a fresh one
 * through CalculateChangeset or CalculateChangesetEx and passes the resulting list to a Raise
 * method, which wraps it with the vendor enum, login id and an alarm id. ConnLevel,
 * theConnectionStatus and the offline timestamp are changed under one lock in SetConnLevel,
 * SetOffline, ClearOfflineSince and OfflineSince.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DeviceLib.Common;
using DeviceLib.Events;
using BRAVANIA;
using BRAVANIA.Common.Utils;
using BRAVANIA.DeviceLib;

namespace DeviceLib;

public abstract class Device : IDisposable
{
    /// <summary>
    /// Backs every Num* property below; SetTheDeviceInfo replaces it as a whole.
    /// </summary>
    public BRAVANIA.DeviceLib.DeviceDataStructure.DeviceInfo theDeviceInfo;

    public DeviceLib.Common.KeepAliveDeviceChecker theDeviceChecker;
    public int               theMissingDisks = 0;

    /// <summary>
    /// These arrays hold the last known state per input, disk or channel, for comparison with fresh
    /// arrays in CalculateChangeset, where only a byte equal to 1 counts as active; they start
    /// null.
    /// </summary>
    public byte[] theAlarmInStatus = null;
    public byte[] theDiskErrorStatus = null;
    public byte[] theChannelVLossStatus = null;    // video loss status
    public byte[] theChannelVMaskingStatus = null; // video mask
    public byte[] theChannelMDStatus = null;       // motion detection status
    public int[] InternalChannel = null;

    /// <summary>
    /// Starts at LAST while the constructors set ConnLevel to UNKNOWN directly, so the two differ
    /// until SetConnLevel first changes the level; from then on both are written together.
    /// </summary>
    public BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel theConnectionStatus =
        BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.LAST;

    /// <summary>
    /// When set, StopDueOffline returns true whatever the connectivity level.
    /// </summary>
    public bool RestartSDKs = false;

    /// <summary>
    /// Makes the cleanup in Dispose run only once.
    /// </summary>
    private bool disposedValue;
    
    // Protect read-modify-write sequences that span multiple statements
    private readonly object _connectivityStateLock = new(); // Guards SetConnLevel + _offlineSince updates for atomic state transitions
    
    // Timestamp of last alarm callback received from SDK. Used to detect device bypass events (e.g. relay turned off)
    // that should not count as real alarms.
    public DateTime LastAlarmCallbackUtc { get; set; } = DateTime.MinValue;
    
    public DateTime DateTimeFromSDK { get; set; } = DateTime.MinValue;
    
    /// <summary>
    /// DateTime.MinValue means no offline period is being timed; DateTime.MaxValue is treated as
    /// unset too by SetOffline and SetConnLevel. Read and write it only under
    /// _connectivityStateLock.
    /// </summary>
    private DateTime _offlineSince = DateTime.MinValue;

    #region ctor
    protected Device(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort)
    {
        SetParams(anAddress, aPort, anUser, aPassword, aRtspPort);
        // This virtual call runs the subclass override before the subclass constructor body; it
        // still works because field initializers such as LoginId's have already run.
        SetUnitializedLoginId();
        DevVendor = new DeviceVendor();
        // Assigned directly rather than through SetConnLevel, so theConnectionStatus keeps LAST
        // and no offline timestamp is set.
        ConnLevel = BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.UNKNOWN;
        IsOnline = false;
        IsCloud = false;
        IsShared = false;
        Status = BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.UNKNOWN_DEVICE;

        SupportsExtraStreamRecording = false;
        SupportsParallelDownloads = false;
        SupportsZeroChannel = false;
    }

    protected Device()
    {
        // Empty strings and -1 ports describe a device with no address yet; Reset can fill them
        // later.
        SetParams(string.Empty, -1, string.Empty, string.Empty, -1);
        SetUnitializedLoginId();
        DevVendor = new DeviceVendor();
        ConnLevel = BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.UNKNOWN;
        IsOnline = false;
        IsCloud = false;
        IsShared = false;
        Status = BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.UNKNOWN_DEVICE;

        SupportsExtraStreamRecording = false;
        SupportsParallelDownloads = false;
        SupportsZeroChannel = false;
    }
    #endregion

    #region Dispose
    /// <summary>
    /// Drops references to the status arrays, credentials, tokens, vendor and every event handler,
    /// so later Raise calls find no handlers and do nothing. The disposedValue flag makes a second
    /// call a no-op; with disposing false only the flag is set.
    /// </summary>
    protected virtual void Dispose( bool disposing )
    {
        if ( !disposedValue ) {
            if ( disposing ) {
                theDeviceChecker     = null;
                theAlarmInStatus     = null;
                theDiskErrorStatus   = null;
                theChannelVLossStatus   = null;
                theChannelVMaskingStatus = null;
                theChannelMDStatus       = null;
                InternalChannel          = null;
                Address              = null;
                Username             = null;
                Password             = null;
                AccessTokenStr       = null;
                DeviceId             = null;
                DevVendor            = null;
                StreamKey            = null;
                SessionIdStr         = null;
                AlarmEvent        = null;
                ConnectionEvent   = null;
                UnrecEvent        = null;
                EnterRegionEvent  = null;
                ExitRegionEvent   = null;
                HardDiskEvent     = null;
                IntrusionEvent    = null;
                LineCrossingEvent = null;
                MotionDetectionEvent = null;
                VideoLossEvent    = null;
                VideoMaskingEvent = null;
            }

            disposedValue = true;
        }
    }

    public void Dispose( )
    {
        Dispose( true );
    }
    #endregion

    #region abstract methods

    // ReSharper disable once IdentifierTypo
    public abstract bool IsLoginOK { get; }
    /// <summary>
    /// After this call IsLoginOK must return false; DeviceX32 and DeviceX64 both reset their handle
    /// to -1.
    /// </summary>
    public abstract void SetUnitializedLoginId();
    #endregion

    /// <summary>
    /// UNKNOWN and LAST also give true, so a device never confirmed online counts as stopped.
    /// </summary>
    public bool StopDueOffline()
    {
        if ( RestartSDKs ) return true;

        // If not ONLINE => true
        return ConnLevel != BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE;
    }

    /// <summary>
    /// Tests the value passed in, not the stored field; SetOffline and SetConnLevel check the same
    /// two values inline.
    /// </summary>
    public bool IsOfflineStampUnset(DateTime offlineSince)
        => offlineSince == DateTime.MinValue || offlineSince == DateTime.MaxValue;

    /// <summary>
    /// Records only the first offline moment: calls at t1 and then t2 keep t1 until
    /// ClearOfflineSince or a move to ONLINE resets it. ConnLevel is not changed here. Pass a UTC
    /// time, since SetConnLevel stamps with DateTime.UtcNow.
    /// </summary>
    public void SetOffline(DateTime utcNow)
    {
        lock ( _connectivityStateLock)
        {
            if ( _offlineSince == DateTime.MinValue || _offlineSince == DateTime.MaxValue )
                _offlineSince = utcNow;
        }
    }

    public void ClearOfflineSince()
    {
        // MinValue counts as unset, so the next SetOffline or move to OFFLINE starts a new window.
        lock (_connectivityStateLock)
            _offlineSince = DateTime.MinValue; 
    }

    #region Properties
    /// <summary>
    /// Written only by SetParams, from a constructor or Reset.
    /// </summary>
    public string Address    { get; protected set; }
    public int    Port       { get; protected set; }
    public int    RtspPort { get; protected set; }
    public string Username   { get; protected set; }
    public string Password   { get; protected set; }

    public BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus Status { get; protected set; }

    /// <summary>
    /// Change it through SetConnLevel so theConnectionStatus and the offline timestamp follow; only
    /// the constructors assign it directly.
    /// </summary>
    public BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel ConnLevel
    {
        get;
        protected set;
    }

    /// <summary>
    /// Kept apart from ConnLevel; SetIsOnline changes only this flag, while ForceOnline and
    /// ForceOffline set both.
    /// </summary>
    public bool IsOnline   { get; protected set; }

    public bool IsShared       { get; protected set; }
    public bool IsCloud        { get; protected set; }

    public bool? IsP2P { get; set; }

    public bool IsArmed        { get; set; }

    public bool IsAlarmCallbackRegistered     { get; set; }
    public bool IsExceptionCallbackRegistered { get; set; }
    public bool IsSqsRegistered               { get; set; }
    public bool PendingSdkCallbackRegistration { get; set; }

    public DeviceVendor DevVendor { get; protected set; }
    /// <summary>
    /// Null after Dispose, because DevVendor is cleared there.
    /// </summary>
    public string Vendor => DevVendor?.ToString();
    public string SerialNumber { get; set; }
    public string StreamKey { get; set; }
    public string SessionIdStr { get; protected set; }
    public string AccessTokenStr { get; set; }

    public bool SupportsZeroChannel { get; protected set; }

    public bool SupportsExtraStreamRecording { get; protected set; }

    public bool SupportsParallelDownloads { get; protected set; }

    public int NumAlarmInputs
    {
        get { return theDeviceInfo.NumAlarmInputs; }
    }

    public int NumIpAlarmInputs
    {
        get { return theDeviceInfo.NumIpAlarmInputs; }
    }

    public int NumDisks
    {
        get { return theDeviceInfo.NumDisks; }
    }

    public int NumAnalogChannels
    {
        get { return theDeviceInfo.NumAnalogChannels; }
    }

    public int NumIPChannels
    {
        get { return theDeviceInfo.NumIPChannels; }
    }

    public int NumAlarmOutputs
    {
        get { return theDeviceInfo.NumAlarmOutputs; }
    }

    public string LogPrefix
    {
        // Joins the vendor string from DeviceVendor.ToString with DeviceId, so vendor "V" and id
        // "7" give "V | 7"; after Dispose both parts are null and the result is " | ".
        get { return $"{DevVendor} | {DeviceId}"; }
    }

    public string FriendlyName
    {
        // Same parts joined with an underscore, so the example above gives "V_7".
        get { return $"{DevVendor}_{DeviceId}"; }
    }

    public string DeviceId { get; set; }

    /// <summary>
    /// Same format as LogPrefix, but with the given id in place of DeviceId.
    /// </summary>
    public string LogPrefixCustom (string deviceId)
    {
        return $"{DevVendor} | {deviceId}";
    }

    public int DevType { get; set; }

    public void SetDevType(int devType)
    {
        DevType = devType;
    }
    #endregion

    #region Methods
    public void ResetDateTimeFromSDK()
    {
        DateTimeFromSDK = DateTime.MinValue;
    }

    /// <summary>
    /// Walks eventStatus and compares each byte with the same index in aCurrentStatus, adding one
    /// tuple per difference: the 1-based number, the new state (true only for a byte of 1) and the
    /// page value. Example: current {0,1,0}, event {1,1,0}, page 2 gives one entry (1, true, 2). If
    /// either array is null the result is an empty list.
    /// </summary>
    public List<Tuple<int, bool, int>> CalculateChangeset(byte[] aCurrentStatus, byte[] eventStatus, uint ulPageBit)
    {
        List<Tuple<int, bool, int>> theDiff = new List<Tuple<int, bool, int>>();

        try
        {
            if ( aCurrentStatus != null && eventStatus != null )
            {
                for ( int i = 0; i < eventStatus.Length; i++ )
                {
                    // If aCurrentStatus is shorter than eventStatus the indexing throws; the catch
                    // logs it and returns the entries found so far. A page value above
                    // int.MaxValue makes Convert.ToInt32 throw at the first difference, so the
                    // list comes back empty.
                    if ( aCurrentStatus[i] != eventStatus[i] )
                    {
                        theDiff.Add(new Tuple<int, bool, int>(i + 1, eventStatus[i] == 1, Convert.ToInt32(ulPageBit)));
                    }
                }
            }
        }
        catch ( Exception ex )
        {
            BRAVANIALogger.Error( LogPrefix, "CalculateChangeset", ex );
        }

        return theDiff;
    }

    // this one supports zero indexed values
    public List<Tuple<int, bool, int>> CalculateChangesetEx(byte[] aCurrentStatus, byte[] eventStatus, uint ulPageBit)
    {
        // Works like CalculateChangeset but numbers entries from 0, loops over aCurrentStatus, and
        // has no null check, so a null array throws, is logged and gives an empty list. Example:
        // current {0,1}, event {0,0}, page 0 gives (1, false, 0). Extra bytes in a longer
        // eventStatus are ignored.
        var theDiff = new List<Tuple<int, bool, int>>();

        try
        {
            for ( int i = 0; i < aCurrentStatus.Length; i++ )
            {
                if ( aCurrentStatus[i] != eventStatus[i] )
                {
                    theDiff.Add(new Tuple<int, bool, int>(i, eventStatus[i] == 1, Convert.ToInt32(ulPageBit)));
                }
            }
        }
        catch ( Exception ex )
        {
            BRAVANIALogger.Error( LogPrefix, "CalculateChangesetEx", ex );
        }

        return theDiff;
    }

    public void SetTheDeviceInfo(BRAVANIA.DeviceLib.DeviceDataStructure.DeviceInfo deviceInfo)
    {
        // Copies the struct, so later changes to the caller's copy do not show in the Num*
        // properties.
        theDeviceInfo = deviceInfo;
    }

    /// <summary>
    /// Replaces address, ports and credentials, clears the login handle and the online, shared,
    /// armed and feature flags, and sets DeviceId; IsCloud, DevVendor, SerialNumber, tokens and
    /// status arrays keep their values.
    /// </summary>
    public virtual void Reset(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId, bool isManually)
    {
        SetParams(anAddress, aPort, anUser, aPassword, aRtspPort);
        SetUnitializedLoginId();

        IsOnline = false;
        IsShared = false;
        IsArmed = false;

        SupportsExtraStreamRecording = false;
        SupportsParallelDownloads = false;
        SupportsZeroChannel = false;

        DeviceId = deviceId;

        // Only a manual reset returns Status to UNKNOWN_DEVICE; SetConnLevel(UNKNOWN) leaves the
        // offline timestamp alone, so ClearOfflineSince is needed here. Any other reset maps
        // ONLINE to OFFLINE, which starts the timestamp when unset, keeps OFFLINE with its
        // existing timestamp, and turns anything else into UNKNOWN.
        if ( isManually )
        {
            Status   = BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.UNKNOWN_DEVICE;
            SetConnLevel(BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.UNKNOWN);
            ClearOfflineSince();
        }
        else
        {
            // Preserve known online/offline state across reset so we don't turn a real OFFLINE into UNKNOWN
            // during routine reconnect attempts
            SetConnLevel(ConnLevel == BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE || ConnLevel == BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.OFFLINE
                ? BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.OFFLINE  // reset means not online yet
                : BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.UNKNOWN);
        }
    }

    /// <summary>
    /// No checks: empty, null or negative values are stored as given.
    /// </summary>
    private void SetParams(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort)
    {
        Address = anAddress;
        Port = aPort;
        Username = anUser;
        Password = aPassword;
        RtspPort = aRtspPort;
    }
    #endregion

    #region Events
    /// <summary>
    /// Handlers run synchronously on the thread that calls the matching Raise method, and an
    /// exception from a handler propagates to that caller.
    /// </summary>
    public event ConnectionEventHandler ConnectionEvent;
    public delegate void ConnectionEventHandler( object aSender, ConnectionEventArgs anArgs );

    // send 2x per session X - logged in, Y - logged out
    public event UnrecEventHandler UnrecEvent;
    public delegate void UnrecEventHandler( object aSender, UnrecEventArgs anArgs );

    public event AlarmEventHandler AlarmEvent;
    public delegate void AlarmEventHandler( object aSender, GenericEventArgs anArgs );

    public event HardDiskEventHandler HardDiskEvent;
    public delegate void HardDiskEventHandler( object aSender, HardDiskEventArgs anArgs );

    public event MotionDetectionEventHandler MotionDetectionEvent;
    public delegate void MotionDetectionEventHandler( object aSender, GenericEventArgs anArgs );

    public event LineCrossingEventHandler LineCrossingEvent;
    public delegate void LineCrossingEventHandler( object aSender, GenericEventArgs anArgs );

    public event EnterRegionEventHandler EnterRegionEvent;
    public delegate void EnterRegionEventHandler( object aSender, GenericEventArgs anArgs );

    public event ExitRegionEventHandler ExitRegionEvent;
    public delegate void ExitRegionEventHandler( object aSender, GenericEventArgs anArgs );

    public event IntrusionEventHandler IntrusionEvent;
    public delegate void IntrusionEventHandler( object aSender, GenericEventArgs anArgs );

    public event VideoMaskingEventHandler VideoMaskingEvent;
    public delegate void VideoMaskingEventHandler( object aSender, GenericEventArgs anArgs );

    public event VideoLossEventHandler VideoLossEvent;
    public delegate void VideoLossEventHandler( object aSender, GenericEventArgs anArgs );

    /// <summary>
    /// Only reports a level; it changes neither ConnLevel nor IsOnline. With no handler attached
    /// the arguments are not built, so DevVendor is read only when someone listens.
    /// </summary>
    public void RaiseConnectionEvent( BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel aDeviceConnectivity, object loginId, string alarmUniqueId )
    {
        ConnectionEvent?.Invoke(this, new ConnectionEventArgs(aDeviceConnectivity, DevVendor.VendorEnum, loginId,
            alarmUniqueId));
    }

    public void RaiseUnrecEvent(object loginId, string alarmUniqueId)
    {
        UnrecEvent?.Invoke(this, new UnrecEventArgs(DevVendor.VendorEnum, loginId, alarmUniqueId, null));
    }

    /// <summary>
    /// Takes a changeset in the shape CalculateChangeset returns and passes the alarm id through
    /// unchanged.
    /// </summary>
    public void RaiseAlarmEvent( List<Tuple<int, bool, int>> aChangeset, string alarmUniqueId, object loginId )
    {
        AlarmEvent?.Invoke(this, new GenericEventArgs(aChangeset, DevVendor.VendorEnum, loginId, alarmUniqueId));
    }

    /// <summary>
    /// Unlike the other Raise methods, this one carries an event type and no alarm id.
    /// </summary>
    public void RaiseHardDiskEvent( HardDiskEventArgs.HardDiskEvent anEventType,
        List<Tuple<int, bool, int>> aChangeset, object loginId )
    {
        HardDiskEvent?.Invoke(this, new HardDiskEventArgs(anEventType, aChangeset, DevVendor.VendorEnum, loginId));
    }

    public void RaiseVideoMotionDetectionEvent( List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID, object loginId )
    {
        MotionDetectionEvent?.Invoke(this, new GenericEventArgs(aChangeset, DevVendor.VendorEnum, loginId, alarmUniqueID));
    }

    public void RaiseVideoLineCrossingEvent( List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID, object loginId )
    {
        LineCrossingEvent?.Invoke(this, new GenericEventArgs(aChangeset, DevVendor.VendorEnum, loginId, alarmUniqueID));
    }

    public void RaiseVideoEnterRegionEvent( List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID, object loginId )
    {
        EnterRegionEvent?.Invoke(this, new GenericEventArgs(aChangeset, DevVendor.VendorEnum, loginId, alarmUniqueID));
    }

    public void RaiseVideoExitRegionEvent( List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID, object loginId )
    {
        ExitRegionEvent?.Invoke(this, new GenericEventArgs(aChangeset, DevVendor.VendorEnum, loginId, alarmUniqueID));
    }

    public void RaiseVideoIntrusionEvent( List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID, object loginId )
    {
        IntrusionEvent?.Invoke(this, new GenericEventArgs(aChangeset, DevVendor.VendorEnum, loginId, alarmUniqueID));
    }

    public void RaiseVideoMaskingEvent( List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID, object loginId )
    {
        VideoMaskingEvent?.Invoke(this, new GenericEventArgs(aChangeset, DevVendor.VendorEnum, loginId, alarmUniqueID));
    }

    /// <summary>
    /// A fresh GUID per call means two calls for the same change get different alarm ids.
    /// </summary>
    public void RaiseVideoLossEvent( List<Tuple<int, bool, int>> aChangeset, object loginId )
    {
        // AlarmUniqueId New deliberately
        VideoLossEvent?.Invoke(this, new GenericEventArgs(aChangeset, DevVendor.VendorEnum, loginId, Guid.NewGuid().ToString()));
    }
    #endregion
    
    #region Properties
    // Setter semantics:
    // - UNKNOWN/OFFLINE -> ONLINE clears _offlineSince
    // - ONLINE -> OFFLINE starts a grace window (first offline notification happens later via monitoring logic)
    public void SetConnLevel(BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel next)
    {
        // Example: ONLINE to OFFLINE at time t stores t; OFFLINE to UNKNOWN keeps t; UNKNOWN back
        // to OFFLINE keeps t because it is already set; any move to ONLINE clears it. Passing the
        // current level returns before anything is touched.
        lock ( _connectivityStateLock )
        {
            var prev = ConnLevel;
            if ( next == prev ) return;

            ConnLevel = next;
            // Keeps theConnectionStatus in step with ConnLevel on every real change.
            theConnectionStatus = next;

            if ( next == BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE )
            {
                _offlineSince = DateTime.MinValue; // authoritative: we are online now
                return;
            }

            if ( next == BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.OFFLINE && prev != BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.OFFLINE )
            {
                if ( _offlineSince == DateTime.MinValue || _offlineSince == DateTime.MaxValue )
                    _offlineSince = DateTime.UtcNow; // grace start
            }
        }
    }

    public void ForceOnline()
    {
        // Sets the flag and the level together; SetIsOnline alone would leave ConnLevel as it was.
        SetIsOnline(true);
        SetConnLevel(BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.ONLINE);
    }

    public void ForceOffline()
    {
        // Moving to OFFLINE starts the offline timestamp only if it is unset, so an earlier start
        // time is kept.
        SetIsOnline(false);
        SetConnLevel(BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.OFFLINE);
    }

    public void SetVendor(DeviceVendor deviceVendor)
    {
        // Accepts null, after which Vendor returns null and LogPrefix shows an empty vendor part.
        DevVendor = deviceVendor;
    }

    public void SetIsOnline(bool isOnline)
    {
        IsOnline = isOnline;
    }

    public void SetIsShared(bool isShared)
    {
        IsShared = isShared;
    }

    public void SetIsCloud(bool isCloud)
    {
        IsCloud = isCloud;
    }

    public void SetStatus(BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus status)
    {
        // Stored without touching ConnLevel or IsOnline.
        Status = status;
    }

    public void SetSupportsZeroChannel(bool supportsZeroChannel)
    {
        SupportsZeroChannel = supportsZeroChannel;
    }

    // Lock-protected access to ensure atomic read/write of _offlineSince
    public DateTime OfflineSince
    {
        // The setter skips the unset checks and takes any value; a MaxValue stored here is still
        // treated as unset by SetOffline and SetConnLevel.
        get { lock ( _connectivityStateLock ) return _offlineSince; }
        set { lock ( _connectivityStateLock ) _offlineSince = value; }
    }
    #endregion
}
