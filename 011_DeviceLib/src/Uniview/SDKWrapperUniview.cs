/*
 * Drives one Uniview recorder through the NetDEV SDK, keeping all state on the wrapped
 * UniviewDevice; a wrapper is built per call and disposing it leaves the session open. Connect
 * logs in, stores the native handle (theDevHandle, and LoginId as a long), records the handle in
 * DevicesIdsStore.UniviewIntPtr and sets status and connectivity; Disconnect logs out and clears
 * them. The Perform... methods take the SDK callbacks that SetAllCallbacks registered and turn
 * them into Device events, passing the native handle as the login id. Alarm inputs and disks are
 * polled by InformOfChangeAlarmInputs and CheckDiskStatus and compared with the Device's status
 * arrays. A user name with '@' is a Uniview cloud account: Connect then reaches the device named
 * by the address through the account (ConnectCloud).
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DeviceLib.Events;
using BRAVANIA;
using BRAVANIA.Common.Utils;
using static BRAVANIA.DeviceLib.DeviceDataStructure;
using static UNVSDK.UNNetSDKCS;

namespace DeviceLib.Uniview
{
    /// <summary>
    /// Uniview software developer kit (SDK) wrapper
    /// </summary>
    public class SDKWrapperUniview : SDKWrapperBase
    {
        /// <summary>
        /// device
        /// </summary>
        public override Device Device { get; set; }

        /// <summary>
        /// Cloud account user -> the devices its account listed at the last LoadCloudToDictionary,
        /// by name.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Dictionary<string, NETDEV_CLOUD_DEV_INFO_S>> theCloudDevices = new ConcurrentDictionary<string, Dictionary<string, NETDEV_CLOUD_DEV_INFO_S>>();

        /// <summary>
        /// Cloud session opened by LoadCloudToDictionary and the device SearchDeviceDictionary found.
        /// </summary>
        private IntPtr theCloudHandle = IntPtr.Zero;
        private NETDEV_CLOUD_DEV_INFO_S theCloudDevice;

        #region Constructors
        /// <summary>
        /// Default Constructors
        /// </summary>
        public SDKWrapperUniview() { }

        /// <summary>
        /// Constructor with parameters
        /// </summary>
        /// <param name="device"></param>
        public SDKWrapperUniview(Device device)
        {
            // Every SDK call casts this to UniviewDevice, so any other Device type makes those
            // casts throw InvalidCastException.
            Device = device;
        }
        #endregion

        #region Methods

        #region Overriden from base
        /// <summary>
        /// Logs in with the device's address, port and credentials. Success stores the session,
        /// sizes the status arrays that are still unset and sets EVERYTHING_OK and ONLINE; a
        /// failure sets WRONG_CREDENTIALS for bad credentials, VendorNotSupported when no device
        /// answers the SDK there (DEVICE_OFFLINE otherwise) and OFFLINE. The keys are not used by the local SDK.
        /// </summary>
        public override bool Connect(string anAppKey = null, string aSecretKey = null)
        {
            bool isConnected = false;

            try
            {
                // A still open session is closed first, so a reconnect does not leave it behind.
                if (Device.IsLoginOK)
                {
                    Disconnect();
                }

                if (Device.Username?.Contains('@') == true)
                {
                    return ConnectCloud();
                }

                NETDEV_DEVICE_INFO_S deviceInfo = new NETDEV_DEVICE_INFO_S();
                IntPtr handle = NETDEV_Login(Device.Address, Device.Port, Device.Username, Device.Password, ref deviceInfo);
                isConnected = handle != IntPtr.Zero;

                if (isConnected)
                {
                    StoreSession(handle, deviceInfo);
                    Device.SetStatus(DeviceStatus.EVERYTHING_OK);
                    Device.SetIsOnline(true);
                    Device.SetConnLevel(ConnectivityLevel.ONLINE);
                }
                else
                {
                    Device.SetStatus(NETDEV_GetLastError() switch { ERROR_BAD_CREDENTIALS => DeviceStatus.WRONG_CREDENTIALS, ERROR_NO_DEVICE => DeviceStatus.VendorNotSupported, _ => DeviceStatus.DEVICE_OFFLINE });
                    Device.SetIsOnline(false);
                    Device.SetConnLevel(ConnectivityLevel.OFFLINE);
                    BRAVANIALog("Login failed.", includeSDKLastError: true);
                }
            }
            catch (Exception e)
            {
                BRAVANIALog("Connect", exLog: e);
            }

            return isConnected;
        }

        /// <summary>
        /// Logs out and forgets the session; the callbacks registered for it go with it, so both
        /// registered flags are cleared. False when there was no session.
        /// </summary>
        public override bool Disconnect()
        {
            if (!Device.IsLoginOK)
            {
                return false;
            }

            bool success = false;
            IntPtr handle = ((UniviewDevice)Device).theDevHandle;

            try
            {
                success = NETDEV_Logout(handle);
            }
            catch (Exception e)
            {
                BRAVANIALog("Disconnect", exLog: e);
            }

            DevicesIdsStore.UniviewIntPtr.TryRemove(handle, out _);
            Device.SetUnitializedLoginId();
            Device.IsAlarmCallbackRegistered = false;
            Device.IsExceptionCallbackRegistered = false;
            Device.SetIsOnline(false);
            Device.SetConnLevel(ConnectivityLevel.OFFLINE);

            return success;
        }

        /// <summary>
        /// Without a session it tries to connect; with one it asks the SDK whether the device is
        /// still online and sets IsOnline and ConnLevel from the answer.
        /// </summary>
        public override bool CheckConnectivity()
        {
            if (!Device.IsLoginOK)
            {
                return Connect();
            }

            bool isOnline = false;

            try
            {
                isOnline = NETDEV_GetOnlineState(((UniviewDevice)Device).theDevHandle);
            }
            catch (Exception e)
            {
                BRAVANIALog("CheckConnectivity", exLog: e);
            }

            Device.SetIsOnline(isOnline);
            Device.SetConnLevel(isOnline ? ConnectivityLevel.ONLINE : ConnectivityLevel.OFFLINE);
            if (!isOnline)
            {
                BRAVANIALog("Device not reachable.", includeSDKLastError: true);
            }

            return isOnline;
        }

        /// <summary>
        /// Alarms arrive through the registered callbacks, so arming only marks the device; it
        /// succeeds while there is a session.
        /// </summary>
        public override bool Arm()
        {
            Device.IsArmed = true;
            return Device.IsLoginOK;
        }

        public override bool Disarm()
        {
            Device.IsArmed = false;
            return true;
        }

        /// <summary>
        /// Sets stream key.
        /// </summary>
        public override bool SetStreamKey(string aStreamKey)
        {
            Device.StreamKey = aStreamKey;

            // The key is only stored on the device, so this always reports success.
            return true;
        }

        /// <summary>
        /// Reset device with new credentials; an open session is logged out first, since Reset
        /// forgets its handle.
        /// </summary>
        public override void Reset(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId, bool isManually)
        {
            if (Device.IsLoginOK)
            {
                try
                {
                    NETDEV_Logout(((UniviewDevice)Device).theDevHandle);
                }
                catch (Exception e)
                {
                    BRAVANIALog("Reset", exLog: e);
                }

                DevicesIdsStore.UniviewIntPtr.TryRemove(((UniviewDevice)Device).theDevHandle, out _);
            }

            Device.Reset(anAddress, aPort, anUser, aPassword, aRtspPort, deviceId, isManually);
        }

        /// <summary>
        /// Stop downloading
        /// </summary>
        public override bool StopDownload(long aFileHandle, string filepath, string sender)
        {
            var success = false;

            try
            {
                success = NETDEV_StopGetFile(new IntPtr(aFileHandle));
            }
            catch (Exception e)
            {
                // Errors are logged under the caller's prefix, and false is returned.
                BRAVANIALogger.Error(sender, e);
            }

            return success;
        }

        /// <summary>
        /// Downloads the channel's recording between the two times to aFilePath plus ".mp4" (the
        /// SDK writes MP4, so the extension is always added). Returns null when the device is
        /// offline or the SDK fails, and handle -1 when nothing is recorded in the range. With
        /// aWaitForVideo it first waits up to aDownloadAsyncWaiting seconds for the recording to
        /// reach the stop time.
        /// </summary>
        public override async Task<Tuple<long, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, string alarmUniqueID, string logPrefix, bool aWaitForVideo = false)
        {
            if (StopDueOffline())
            {
                return null;
            }

            string destPath = aFilePath + DEF_FILE_EXT_MP4;

            try
            {
                if (aWaitForVideo)
                {
                    DateTime deadline = DateTime.UtcNow.AddSeconds(aDownloadAsyncWaiting);
                    while (GetLatestRecordedTimeAvailable(aChannel) < aStopTime && DateTime.UtcNow < deadline)
                    {
                        await Task.Delay(1000).ConfigureAwait(false);
                    }
                }

                IntPtr downloadHandle = NETDEV_GetFileByTime(((UniviewDevice)Device).theDevHandle, aChannel, aStartTime, aStopTime, destPath);
                if (downloadHandle != IntPtr.Zero)
                {
                    return Tuple.Create(downloadHandle.ToInt64(), destPath);
                }

                BRAVANIALog($"Download failed | {Global.UUID_STRING}: {alarmUniqueID} | Canal: {aChannel}", includeSDKLastError: true, logPrefix: logPrefix);
                if (NETDEV_GetLastError() == ERROR_NO_RECORD)
                {
                    return Tuple.Create(-1L, destPath);
                }
            }
            catch (Exception e)
            {
                BRAVANIALog("DownloadVideoAsync", exLog: e, logPrefix: logPrefix);
            }

            return null;
        }

        /// <summary>
        /// Download progress in percent (100 = done); 0 when the SDK does not know the handle.
        /// </summary>
        public override int GetDownloadProgress(long aDownloadId, DateTime startTime, DateTime endTime, string logPrefix, string alarmUniqueID = "")
        {
            int position = 0;

            try
            {
                if (!NETDEV_GetDownloadPos(new IntPtr(aDownloadId), ref position))
                {
                    BRAVANIALog($"GetDownloadPos failed | {Global.UUID_STRING}: {alarmUniqueID}", includeSDKLastError: true, logPrefix: logPrefix);
                    position = 0;
                }
            }
            catch (Exception e)
            {
                BRAVANIALog("GetDownloadProgress", exLog: e, logPrefix: logPrefix);
            }

            return position;
        }

        /// <summary>
        /// The device's time: its local time with UTC_DST, otherwise UTC (local time less the
        /// zone offset). The local time is also kept in Device.DateTimeFromSDK. MinValue stands
        /// for "unknown".
        /// </summary>
        public override DateTime GetCurrentTimeFromSDK(bool UTC_DST = true)
        {
            if (!Device.IsLoginOK)
            {
                return DateTime.MinValue;
            }

            try
            {
                NETDEV_TIME_S systemTime = new NETDEV_TIME_S();
                if (NETDEV_GetSystemTime(((UniviewDevice)Device).theDevHandle, ref systemTime))
                {
                    DateTime local = new DateTime(systemTime.dwYear, systemTime.dwMonth, systemTime.dwDay, systemTime.dwHour, systemTime.dwMinute, systemTime.dwSecond);
                    Device.DateTimeFromSDK = local;
                    return UTC_DST ? local : local.AddSeconds(-systemTime.dwTimeZoneSeconds);
                }

                BRAVANIALog("GetSystemTime failed.", includeSDKLastError: true);
            }
            catch (Exception e)
            {
                BRAVANIALog("GetCurrentTimeFromSDK", exLog: e);
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Passes the flag to GetCurrentTimeFromSDK.
        /// </summary>
        public override DateTime GetCurrentTime(bool UTC_DST)
        {
            return GetCurrentTimeFromSDK(UTC_DST);
        }

        /// <summary>
        /// Polls the disk states; disks that went into error raise a HardDiskEvent ERROR and disks
        /// that recovered raise ERR_OFF.
        /// </summary>
        public override void CheckDiskStatus()
        {
            if (StopDueOffline() || !Device.IsLoginOK)
            {
                return;
            }

            try
            {
                byte[] current = new byte[Device.theDiskErrorStatus?.Length ?? Device.NumDisks];
                if (!NETDEV_GetDiskState(((UniviewDevice)Device).theDevHandle, current))
                {
                    BRAVANIALog("GetDiskState failed.", includeSDKLastError: true);
                    return;
                }

                var changeset = Device.CalculateChangeset(Device.theDiskErrorStatus, current, 0);
                Device.theDiskErrorStatus = current;

                var errorsOn = changeset.Where(c => c.Item2).ToList();
                var errorsOff = changeset.Where(c => !c.Item2).ToList();
                if (errorsOn.Count > 0) Device.RaiseHardDiskEvent(HardDiskEventArgs.HardDiskEvent.ERROR, errorsOn, ((UniviewDevice)Device).theDevHandle);
                if (errorsOff.Count > 0) Device.RaiseHardDiskEvent(HardDiskEventArgs.HardDiskEvent.ERR_OFF, errorsOff, ((UniviewDevice)Device).theDevHandle);
            }
            catch (Exception e)
            {
                BRAVANIALog("CheckDiskStatus", exLog: e);
            }
        }

        /// <summary>
        /// Logs in through the cloud session to the device SearchDeviceDictionary found and stores
        /// the session as Connect does; false when the SDK refuses (the device is offline).
        /// </summary>
        public override bool LoginCloudDevice(IntPtr CloudHandle)
        {
            NETDEV_CLOUD_DEV_LOGIN_INFO_S cloudInfo = new NETDEV_CLOUD_DEV_LOGIN_INFO_S { szDeviceName = theCloudDevice.szDevName };
            NETDEV_DEVICE_INFO_S deviceInfo = new NETDEV_DEVICE_INFO_S();
            IntPtr handle = NETDEV_LoginCloudDev(CloudHandle, ref cloudInfo, ref deviceInfo);
            if (handle == IntPtr.Zero)
            {
                return false;
            }

            StoreSession(handle, deviceInfo);
            return true;
        }

        /// <summary>
        /// Keeps a login's session handle on the device and sizes the status arrays that are still unset.
        /// </summary>
        private void StoreSession(IntPtr handle, NETDEV_DEVICE_INFO_S deviceInfo)
        {
            ((UniviewDevice)Device).theDevHandle = handle;
            ((UniviewDevice)Device).SetLoginId(handle.ToInt64());
            DevicesIdsStore.UniviewIntPtr[handle] = Device.DeviceId;

            Device.SetTheDeviceInfo(new DeviceInfo(deviceInfo.dwAlarmInNum, 0, deviceInfo.dwDiskNum, deviceInfo.dwChannelNum, 0, 0));
            Device.theAlarmInStatus ??= new byte[deviceInfo.dwAlarmInNum];
            Device.theDiskErrorStatus ??= new byte[deviceInfo.dwDiskNum];
        }

        /// <summary>
        /// Logs in to the cloud account at EZ_CLOUD_URL, keeping the session in theCloudHandle, and
        /// stores the devices it lists under the account user. A refused login leaves no session.
        /// </summary>
        public override void LoadCloudToDictionary(string userAccCloud, string passAccCloud)
        {
            theCloudHandle = NETDEV_LoginCloud(EZ_CLOUD_URL, userAccCloud, passAccCloud);
            if (theCloudHandle == IntPtr.Zero)
            {
                return;
            }

            var devices = new Dictionary<string, NETDEV_CLOUD_DEV_INFO_S>();
            IntPtr findHandle = NETDEV_FindCloudDevList(theCloudHandle);
            NETDEV_CLOUD_DEV_INFO_S devInfo = new NETDEV_CLOUD_DEV_INFO_S();
            while (NETDEV_FindNextCloudDevInfo(findHandle, ref devInfo))
            {
                devices[devInfo.szDevName] = devInfo;
            }
            NETDEV_FindCloseCloudDevList(findHandle);
            theCloudDevices[userAccCloud] = devices;
        }

        /// <summary>
        /// Finds the device named address in the account's list and takes its serial number.
        /// </summary>
        public override bool SearchDeviceDictionary(string userAccCloud, string address)
        {
            if (!theCloudDevices.TryGetValue(userAccCloud, out var devices) || !devices.TryGetValue(address, out theCloudDevice))
            {
                return false;
            }

            Device.SerialNumber = theCloudDevice.szDevSerialNum;
            return true;
        }

        public override string GetErrorMessage(int errorCodeInt)
        {
            return GetErrorText(errorCodeInt);
        }

        public override int NETDEV_GetLastError_Wrap(ref bool restartSDKs, string sender)
        {
            return NETDEV_GetLastError();
        }
        #endregion

        /// <summary>
        /// Connect for a cloud account: logs in to the account, lists its devices and logs in
        /// through it to the device named by the address, then closes the account session. Reached:
        /// EVERYTHING_OK, IsCloud, the serial number and ONLINE (BuildDevice arms only ONLINE
        /// devices). Listed but offline: Unreachable at Cloud level with the serial number; not
        /// listed: Unreachable, OFFLINE. A refused account: WRONG_CREDENTIALS for bad credentials
        /// (DEVICE_OFFLINE otherwise).
        /// </summary>
        private bool ConnectCloud()
        {
            LoadCloudToDictionary(Device.Username, Device.Password);
            if (theCloudHandle == IntPtr.Zero)
            {
                Device.SetStatus(NETDEV_GetLastError() == ERROR_BAD_CREDENTIALS ? DeviceStatus.WRONG_CREDENTIALS : DeviceStatus.DEVICE_OFFLINE);
                Device.SetIsOnline(false);
                Device.SetConnLevel(ConnectivityLevel.OFFLINE);
                BRAVANIALog("Cloud login failed.", includeSDKLastError: true);
                return false;
            }

            bool isConnected = SearchDeviceDictionary(Device.Username, Device.Address) && LoginCloudDevice(theCloudHandle);
            NETDEV_Logout(theCloudHandle);

            Device.SetIsCloud(true);
            Device.SetStatus(isConnected ? DeviceStatus.EVERYTHING_OK : DeviceStatus.Unreachable);
            Device.SetIsOnline(isConnected);
            Device.SetConnLevel(isConnected ? ConnectivityLevel.ONLINE : string.IsNullOrEmpty(Device.SerialNumber) ? ConnectivityLevel.OFFLINE : ConnectivityLevel.Cloud);
            if (!isConnected)
            {
                BRAVANIALog("Cloud device not reachable.", includeSDKLastError: true);
            }

            return isConnected;
        }

        /// <summary>
        /// Connection used for SQS video downloads: an open session is kept, otherwise Connect
        /// logs in.
        /// </summary>
        public bool ConnectSqsVideoDownload(string anAppKey = null, string aSecretKey = null)
        {
            return Device.IsLoginOK || Connect(anAppKey, aSecretKey);
        }

        /// <summary>
        /// Latest recorded moment on the channel (device local time); MinValue when unknown.
        /// </summary>
        public DateTime GetLatestRecordedTimeAvailable(int aChannel)
        {
            DateTime latest = DateTime.MinValue;

            try
            {
                if (Device.IsLoginOK && !NETDEV_GetLatestRecordTime(((UniviewDevice)Device).theDevHandle, aChannel, ref latest))
                {
                    BRAVANIALog("GetLatestRecordTime failed.", includeSDKLastError: true);
                    latest = DateTime.MinValue;
                }
            }
            catch (Exception e)
            {
                BRAVANIALog("GetLatestRecordedTimeAvailable", exLog: e);
            }

            return latest;
        }

        /// <summary>
        /// Polls the alarm input states of aDevice and raises one AlarmEvent with every input that
        /// changed since its theAlarmInStatus, under alarmUniqueId.
        /// </summary>
        public void InformOfChangeAlarmInputs(Device aDevice, string alarmUniqueId)
        {
            if (!aDevice.IsLoginOK)
            {
                return;
            }

            try
            {
                byte[] current = new byte[aDevice.theAlarmInStatus?.Length ?? aDevice.NumAlarmInputs];
                if (!NETDEV_GetAlarmInputState(((UniviewDevice)aDevice).theDevHandle, current))
                {
                    BRAVANIALog("GetAlarmInputState failed.", includeSDKLastError: true);
                    return;
                }

                var changeset = aDevice.CalculateChangeset(aDevice.theAlarmInStatus, current, 0);
                aDevice.theAlarmInStatus = current;
                if (changeset.Count > 0)
                {
                    aDevice.RaiseAlarmEvent(changeset, alarmUniqueId, ((UniviewDevice)aDevice).theDevHandle);
                }
            }
            catch (Exception e)
            {
                BRAVANIALog("InformOfChangeAlarmInputs", exLog: e);
            }
        }

        /// <summary>
        /// Registers the alarm and structured-alarm callbacks for the session and the exception
        /// callback. Sets the registered flags from the results, and clears the pending flag
        /// when all three succeeded.
        /// </summary>
        public bool SetAllCallbacks(NETDEV_AlarmMessCallBack_PF_V30 alarmCallback, NETDEV_ExceptionCallBack_PF exceptionCallback, NETDEV_StructAlarmMessCallBack_PF structAlarmCallback)
        {
            if (!Device.IsLoginOK)
            {
                return false;
            }

            IntPtr handle = ((UniviewDevice)Device).theDevHandle;
            bool alarmSet = NETDEV_SetAlarmCallBack_V30(handle, alarmCallback, IntPtr.Zero)
                            && NETDEV_SetStructAlarmCallBack(handle, structAlarmCallback, IntPtr.Zero);
            bool exceptionSet = NETDEV_SetExceptionCallBack(exceptionCallback, IntPtr.Zero);

            Device.IsAlarmCallbackRegistered = alarmSet;
            Device.IsExceptionCallbackRegistered = exceptionSet;
            if (alarmSet && exceptionSet)
            {
                Device.PendingSdkCallbackRegistration = false;
            }
            else
            {
                BRAVANIALog("SetAllCallbacks failed.", includeSDKLastError: true);
            }

            return alarmSet && exceptionSet;
        }

        /// <summary>
        /// Alarm callback: stamps LastAlarmCallbackUtc and, for an alarm report, raises the event
        /// of its type for its channel (1-based) as starting or ending. An alarm input also updates
        /// theAlarmInStatus.
        /// </summary>
        public void PerformAlarmCallback_v30(IntPtr lpUserID, ref NETDEV_REPORT_INFO_S pstReportInfo, IntPtr lpBuf, int dwBufLen, IntPtr lpUserData, string callbackId)
        {
            Device.LastAlarmCallbackUtc = DateTime.UtcNow;
            if (pstReportInfo.dwReportType != REPORT_TYPE_ALARM)
            {
                return;
            }

            NETDEV_ALARM_INFO_S alarm = pstReportInfo.stAlarmInfo;
            bool isActive = alarm.dwActive == 1;
            var changeset = new List<Tuple<int, bool, int>> { Tuple.Create(alarm.dwChannelID, isActive, 0) };

            switch (alarm.dwAlarmType)
            {
                case ALARM_TYPE_INPUT:
                    if (Device.theAlarmInStatus != null && alarm.dwChannelID >= 1 && alarm.dwChannelID <= Device.theAlarmInStatus.Length)
                    {
                        Device.theAlarmInStatus[alarm.dwChannelID - 1] = (byte)(isActive ? 1 : 0);
                    }
                    Device.RaiseAlarmEvent(changeset, callbackId, lpUserID);
                    break;
                case ALARM_TYPE_MOTION:
                    Device.RaiseVideoMotionDetectionEvent(changeset, callbackId, lpUserID);
                    break;
                case ALARM_TYPE_VIDEO_LOSS:
                    Device.RaiseVideoLossEvent(changeset, lpUserID);
                    break;
                case ALARM_TYPE_DISK_ERROR:
                    Device.RaiseHardDiskEvent(isActive ? HardDiskEventArgs.HardDiskEvent.ERROR : HardDiskEventArgs.HardDiskEvent.ERR_OFF, changeset, lpUserID);
                    break;
                default:
                    BRAVANIALog($"Alarm type {alarm.dwAlarmType} not handled | {Global.UUID_STRING}: {callbackId}");
                    break;
            }
        }

        /// <summary>
        /// Structured (smart) alarm callback: stamps LastAlarmCallbackUtc and raises the line
        /// crossing, intrusion, enter or exit region event for the channel.
        /// </summary>
        public void PerformStructAlarmCallback(IntPtr lpUserID, ref NETDEV_STRUCT_ALARM_INFO_S pstAlarmInfo, ref NETDEV_STRUCT_DATA_INFO_S pstAlarmData, string callbackId)
        {
            Device.LastAlarmCallbackUtc = DateTime.UtcNow;
            var changeset = new List<Tuple<int, bool, int>> { Tuple.Create(pstAlarmInfo.dwChannelID, true, 0) };
            BRAVANIALog($"Struct alarm {pstAlarmInfo.dwAlarmType} | Canal: {pstAlarmInfo.dwChannelID} | targets: {pstAlarmData.dwTargetNum} | {Global.UUID_STRING}: {callbackId}");

            switch (pstAlarmInfo.dwAlarmType)
            {
                case STRUCT_ALARM_LINE_CROSSING:
                    Device.RaiseVideoLineCrossingEvent(changeset, callbackId, lpUserID);
                    break;
                case STRUCT_ALARM_INTRUSION:
                    Device.RaiseVideoIntrusionEvent(changeset, callbackId, lpUserID);
                    break;
                case STRUCT_ALARM_ENTER_REGION:
                    Device.RaiseVideoEnterRegionEvent(changeset, callbackId, lpUserID);
                    break;
                case STRUCT_ALARM_EXIT_REGION:
                    Device.RaiseVideoExitRegionEvent(changeset, callbackId, lpUserID);
                    break;
            }
        }

        /// <summary>
        /// Exception callback: offline and reconnect set IsOnline and ConnLevel and raise a
        /// ConnectionEvent; other types are only logged.
        /// </summary>
        public void PerformExceptionCallBack(IntPtr lpUserID, int dwType, IntPtr lpExpHandle, IntPtr lpUserData)
        {
            switch (dwType)
            {
                case EXCEPTION_OFFLINE:
                    Device.SetIsOnline(false);
                    Device.SetConnLevel(ConnectivityLevel.OFFLINE);
                    Device.RaiseConnectionEvent(ConnectivityLevel.OFFLINE, lpUserID, Guid.NewGuid().ToString());
                    break;
                case EXCEPTION_RECONNECTED:
                    Device.SetIsOnline(true);
                    Device.SetConnLevel(ConnectivityLevel.ONLINE);
                    Device.RaiseConnectionEvent(ConnectivityLevel.ONLINE, lpUserID, Guid.NewGuid().ToString());
                    break;
                default:
                    BRAVANIALog($"Exception type {dwType} not handled.");
                    break;
            }
        }

        /// <summary>
        /// Marks on the device the start of a development offline scenario (now, UTC).
        /// </summary>
        public void MarkOfflineScenarioStartUtc()
        {
            ((UniviewDevice)Device).OfflineScenarioStartUtc = DateTime.UtcNow;
        }
        #endregion
    }
}
