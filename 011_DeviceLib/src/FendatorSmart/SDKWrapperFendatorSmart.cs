/*
 * Drives one FendatorSmart (SASM) recorder through the vendor SDK, keeping all state on the wrapped
 * Device. Connect logs in and records the handle in LoginId and in DevicesIdsStore.FendatorSmart,
 * so the SDK callbacks can be traced back to the device; Disconnect logs out. Arm opens an alarm
 * channel (alarmChannelID, -1 while none is open) and Disarm closes it. The SDK's message callback
 * lands in PerformAlarmCallback, which turns the status bytes into changesets on the Device's
 * status arrays and raises the matching Device events; the exception callback lands in
 * PerformExceptionCallback, which moves the device offline or online.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DeviceLib.Events;
using static BRAVANIA.DeviceLib.DeviceDataStructure;
using BRAVANIA;
using BRAVANIA.Common.Utils;
using static SASMSDK.SASMSDKCS;

namespace DeviceLib.FendatorSmart
{
    /// <summary>
    /// Seller software developer kit (SDK) wrapper
    /// </summary>
    public class SDKWrapperFendatorSmart : SDKWrapperBase
    {
        /// <summary>
        /// device
        /// </summary>
        public override Device Device { get; set; }

        #region Constructors
        /// <summary>
        /// Constructor with parameters
        /// </summary>
        /// <param name="device"></param>
        public SDKWrapperFendatorSmart(Device device)
        {
            // Connect, Disconnect, Arm, Disarm and SetStreamKey cast this to FendatorSmartDevice;
            // the queries only need a DeviceX32 login handle.
            Device = device;
        }
        #endregion

        #region Methods

        #region Overriden from base
        /// <summary>
        /// Logs in with the device's address and credentials. On success the handle is stored and
        /// the device is OK and ONLINE; otherwise the status tells wrong credentials, an address
        /// where no device answers the SDK and an unreachable device apart, and the device is OFFLINE.
        /// </summary>
        public override bool Connect(string anAppKey = null, string aSecretKey = null)
        {
            bool isConnected = false;

            try
            {
                int loginId = NET_SDK_Login(Device.Address, Device.Port, Device.Username, Device.Password);
                ((FendatorSmartDevice)Device).LoginId = loginId;
                isConnected = loginId != UNINITIALIZED;

                if (isConnected)
                {
                    DevicesIdsStore.FendatorSmart[loginId] = Device.DeviceId;
                    Device.SetStatus(DeviceStatus.EVERYTHING_OK);
                    Device.ForceOnline();
                }
                else
                {
                    Device.SetStatus(NET_SDK_GetLastError() switch { ERROR_WRONG_PASSWORD => DeviceStatus.WRONG_CREDENTIALS, ERROR_NO_DEVICE => DeviceStatus.VendorNotSupported, _ => DeviceStatus.DEVICE_OFFLINE });
                    Device.ForceOffline();
                    BRAVANIALog("Connect failed.", true);
                }
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error(Device.LogPrefix, e);
            }

            return isConnected;
        }

        /// <summary>
        /// Logs out an open session, clears the handle and the alarm channel (the SDK closes it with
        /// the session) and leaves the device OFFLINE. False when there was no session.
        /// </summary>
        public override bool Disconnect()
        {
            bool success = false;

            if (((FendatorSmartDevice)Device).LoginId != UNINITIALIZED)
            {
                try
                {
                    success = NET_SDK_Logout(((FendatorSmartDevice)Device).LoginId);
                }
                catch (Exception e)
                {
                    BRAVANIALogger.Error(Device.LogPrefix, e);
                }

                DevicesIdsStore.FendatorSmart.TryRemove(((FendatorSmartDevice)Device).LoginId, out _);
                Device.SetUnitializedLoginId();
                ((FendatorSmartDevice)Device).alarmChannelID = -1;
            }

            Device.ForceOffline();
            return success;
        }

        /// <summary>
        /// Asks the SDK whether the session's device is online and sets the device's level to
        /// match.
        /// </summary>
        public override bool CheckConnectivity()
        {
            bool isOnline = false;

            try
            {
                isOnline = Device.IsLoginOK && NET_SDK_GetDeviceOnline(((DeviceX32)Device).LoginId);
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error(Device.LogPrefix, e);
            }

            if (isOnline) Device.ForceOnline();
            else Device.ForceOffline();

            return isOnline;
        }

        /// <summary>
        /// Start Device arm.
        /// </summary>
        /// <returns></returns>
        public override bool Arm()
        {
            // As in the Fendator wrapper, IsArmed is set first and an already open channel counts
            // as armed.
            Device.IsArmed = true;

            bool isArmedSuccessfully = ((FendatorSmartDevice)Device).LoginId != UNINITIALIZED;

            if (((FendatorSmartDevice)Device).LoginId != UNINITIALIZED && ((FendatorSmartDevice)Device).alarmChannelID == -1)
            {
                try
                {
                    ((FendatorSmartDevice)Device).alarmChannelID = NET_SDK_SetupAlarmChan(((FendatorSmartDevice)Device).LoginId);
                    isArmedSuccessfully = ((FendatorSmartDevice)Device).alarmChannelID != -1;

                    if (!isArmedSuccessfully) BRAVANIALog("Arm failed.", true);
                }
                catch (Exception e)
                {
                    BRAVANIALogger.Error(Device.LogPrefix, e);
                }
            }

            return isArmedSuccessfully;
        }

        /// <summary>
        /// Start disarm
        /// </summary>
        /// <returns></returns>
        public override bool Disarm()
        {
            Device.IsArmed = false;

            bool success = true;

            if (((FendatorSmartDevice)Device).alarmChannelID != -1)
            {
                try
                {
                    success = NET_SDK_CloseAlarmChan(((FendatorSmartDevice)Device).alarmChannelID);
                }
                catch (Exception e)
                {
                    BRAVANIALogger.Error(Device.LogPrefix, e);
                }

                // A failed close keeps the channel ID, so a later Disarm can try again.
                if (success)
                {
                    ((FendatorSmartDevice)Device).alarmChannelID = -1;
                }
            }

            return success;
        }

        /// <summary>
        /// Sets stream key.
        /// </summary>
        /// <param name="aStreamKey"></param>
        /// <returns></returns>
        public override bool SetStreamKey(string aStreamKey)
        {
            ((FendatorSmartDevice)Device).StreamKey = aStreamKey;

            // The key is only stored on the device, so this always reports success.
            return true;
        }

        /// <summary>
        /// Reset device with new credentials
        /// </summary>
        public override void Reset(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId, bool isManually)
        {
            Device.Reset(anAddress, aPort, anUser, aPassword, aRtspPort, deviceId, isManually);
        }

        /// <summary>
        /// Downloads the channel's recording between the two times into aFilePath (plus the
        /// FendatorSmart extension when asked). Null while the device is offline or on an error; a
        /// handle of -1 when the SDK has no recording for the range.
        /// </summary>
        public override Task<Tuple<long, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, string alarmUniqueID, string logPrefix, bool aWaitForVideo = false)
        {
            if (StopDueOffline()) return Task.FromResult<Tuple<long, string>>(null);

            try
            {
                string filePath = anAddExtension ? aFilePath + FENDATOR_SMART_FILE_EXT : aFilePath;
                int fileHandle = NET_SDK_GetFileByTime(((DeviceX32)Device).LoginId, aChannel, aStartTime, aStopTime, filePath);

                if (fileHandle == -1) BRAVANIALog($"Download failed | {Global.UUID_STRING}: {alarmUniqueID} | Canal: {aChannel}", true, null, logPrefix);

                return Task.FromResult(Tuple.Create((long)fileHandle, filePath));
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error(logPrefix ?? Device.LogPrefix, e);
            }

            return Task.FromResult<Tuple<long, string>>(null);
        }

        /// <summary>
        /// Download progress in percent, -1 for a handle the SDK does not know.
        /// </summary>
        public override int GetDownloadProgress(long aDownloadId, DateTime startTime, DateTime endTime, string logPrefix, string alarmUniqueID = "")
        {
            int progress = -1;

            try
            {
                // The SDK takes a 32-bit handle, so the long handle is narrowed before the call.
                progress = NET_SDK_GetDownloadPos((Int32)aDownloadId);
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error(logPrefix, e);
            }

            return progress;
        }

        /// <summary>
        /// Stop downloading
        /// </summary>
        /// <param name="aFileHandle"></param>
        /// <param name="filepath"></param>
        /// <param name="sender"></param>
        /// <returns></returns>
        public override bool StopDownload(long aFileHandle, string filepath, string sender)
        {
            var success = false;

            try
            {
                success = NET_SDK_StopGetFile((Int32)aFileHandle);
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error(sender, e);
            }

            return success;
        }

        /// <summary>
        /// The device's own clock; the value is also kept in Device.DateTimeFromSDK. MinValue when
        /// the SDK cannot answer.
        /// </summary>
        public override DateTime GetCurrentTimeFromSDK(bool UTC_DST = true)
        {
            DateTime deviceTime = DateTime.MinValue;

            try
            {
                if (NET_SDK_GetDeviceTime(((DeviceX32)Device).LoginId, out deviceTime))
                {
                    Device.DateTimeFromSDK = deviceTime;
                }
                else
                {
                    deviceTime = DateTime.MinValue;
                    BRAVANIALog("GetCurrentTimeFromSDK failed.", true);
                }
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error(Device.LogPrefix, e);
            }

            return deviceTime;
        }

        /// <summary>
        /// Passes the flag to GetCurrentTimeFromSDK.
        /// </summary>
        public override DateTime GetCurrentTime(bool UTC_DST)
        {
            return GetCurrentTimeFromSDK(UTC_DST);
        }

        /// <summary>
        /// Reads the disk state and raises a HardDiskEvent for the disks whose error state changed.
        /// </summary>
        public override void CheckDiskStatus()
        {
            try
            {
                if (NET_SDK_GetDiskState(((DeviceX32)Device).LoginId, out byte[] diskErrors))
                {
                    RaiseHardDiskChanges(UpdateStatus(ref Device.theDiskErrorStatus, diskErrors), ((DeviceX32)Device).LoginId);
                }
                else
                {
                    BRAVANIALog("CheckDiskStatus failed.", true);
                }
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error(Device.LogPrefix, e);
            }
        }

        public override bool LoginCloudDevice(IntPtr CloudHandle)
        {
            return false;
        }

        public override void LoadCloudToDictionary(string userAccCloud, string passAccCloud)
        {
        }

        public override bool SearchDeviceDictionary(string userAccCloud, string address)
        {
            return false;
        }

        public override string GetErrorMessage(int errorCodeInt)
        {
            return NET_SDK_GetErrorMsg(errorCodeInt);
        }

        public override int NETDEV_GetLastError_Wrap(ref bool restartSDKs, string sender)
        {
            return NET_SDK_GetLastError();
        }
        #endregion

        /// <summary>
        /// End of the latest recording on the channel, or MinValue when the SDK has none.
        /// </summary>
        public DateTime GetLatestRecordedTimeAvailable(int aChannel)
        {
            DateTime recordTime = DateTime.MinValue;

            try
            {
                if (!NET_SDK_GetLatestRecordTime(((DeviceX32)Device).LoginId, aChannel, out recordTime))
                {
                    recordTime = DateTime.MinValue;
                    BRAVANIALog("GetLatestRecordedTimeAvailable failed.", true);
                }
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error(Device.LogPrefix, e);
            }

            return recordTime;
        }

        /// <summary>
        /// Registers the SDK's message and exception callbacks and records on the device which
        /// ones took.
        /// </summary>
        public bool SetAllCallbacks(NET_MESSAGE_CALLBACK_EX alarmCallback, EXCEPTION_CALLBACK exceptionCallback)
        {
            Device.IsAlarmCallbackRegistered = NET_SDK_SetDVRMessageCallBack(alarmCallback, IntPtr.Zero);
            Device.IsExceptionCallbackRegistered = NET_SDK_SetExceptionCallBack(exceptionCallback, IntPtr.Zero);

            bool success = Device.IsAlarmCallbackRegistered && Device.IsExceptionCallbackRegistered;
            if (success) Device.PendingSdkCallbackRegistration = false;

            return success;
        }

        /// <summary>
        /// Message callback: pBuf holds one status byte per alarm input, channel or disk, as the
        /// command says. The changes against the device's status array raise the matching event.
        /// </summary>
        public void PerformAlarmCallback(int lCommand, int lUserID, IntPtr pBuf, uint dwBufLen, IntPtr pUser)
        {
            Device.LastAlarmCallbackUtc = DateTime.UtcNow;

            byte[] status = new byte[dwBufLen];
            Marshal.Copy(pBuf, status, 0, (int)dwBufLen);
            string alarmUniqueId = Guid.NewGuid().ToString();

            switch (lCommand)
            {
                case COMM_ALARM_INPUT:
                    var alarmChanges = UpdateStatus(ref Device.theAlarmInStatus, status);
                    if (alarmChanges.Count > 0) Device.RaiseAlarmEvent(alarmChanges, alarmUniqueId, lUserID);
                    break;
                case COMM_MOTION_DETECTION:
                    var motionChanges = UpdateStatus(ref Device.theChannelMDStatus, status);
                    if (motionChanges.Count > 0) Device.RaiseVideoMotionDetectionEvent(motionChanges, alarmUniqueId, lUserID);
                    break;
                case COMM_VIDEO_LOSS:
                    var lossChanges = UpdateStatus(ref Device.theChannelVLossStatus, status);
                    if (lossChanges.Count > 0) Device.RaiseVideoLossEvent(lossChanges, lUserID);
                    break;
                case COMM_DISK_ERROR:
                    RaiseHardDiskChanges(UpdateStatus(ref Device.theDiskErrorStatus, status), lUserID);
                    break;
                default:
                    BRAVANIALog($"PerformAlarmCallback | command not handled: {lCommand}");
                    break;
            }
        }

        /// <summary>
        /// Exception callback: a lost connection makes the device OFFLINE and a restored one ONLINE,
        /// each reported through a connection event.
        /// </summary>
        public void PerformExceptionCallback(uint dwType, int lUserID, int lHandle, IntPtr pUser)
        {
            switch (dwType)
            {
                case EXCEPTION_DISCONNECTED:
                    Device.ForceOffline();
                    Device.RaiseConnectionEvent(ConnectivityLevel.OFFLINE, lUserID, Guid.NewGuid().ToString());
                    break;
                case EXCEPTION_RECONNECTED:
                    Device.ForceOnline();
                    Device.RaiseConnectionEvent(ConnectivityLevel.ONLINE, lUserID, Guid.NewGuid().ToString());
                    break;
                default:
                    BRAVANIALog($"PerformExceptionCallback | type not handled: {dwType}");
                    break;
            }
        }

        /// <summary>
        /// Compares the current bytes with the tracked array, then stores them; a missing or shorter
        /// tracked array is first grown with zeros, so new entries that are set count as changes.
        /// </summary>
        private List<Tuple<int, bool, int>> UpdateStatus(ref byte[] tracked, byte[] current)
        {
            byte[] previous = new byte[Math.Max(tracked?.Length ?? 0, current.Length)];
            if (tracked != null) Array.Copy(tracked, previous, tracked.Length);

            var changeset = Device.CalculateChangeset(previous, current, 0);
            Array.Copy(current, previous, current.Length);
            tracked = previous;
            return changeset;
        }

        /// <summary>
        /// Disks that went into error raise ERROR, disks that recovered raise ERR_OFF.
        /// </summary>
        private void RaiseHardDiskChanges(List<Tuple<int, bool, int>> changeset, int loginId)
        {
            var errorsOn = changeset.Where(change => change.Item2).ToList();
            var errorsOff = changeset.Where(change => !change.Item2).ToList();

            if (errorsOn.Count > 0) Device.RaiseHardDiskEvent(HardDiskEventArgs.HardDiskEvent.ERROR, errorsOn, loginId);
            if (errorsOff.Count > 0) Device.RaiseHardDiskEvent(HardDiskEventArgs.HardDiskEvent.ERR_OFF, errorsOff, loginId);
        }
        #endregion
    }
}
