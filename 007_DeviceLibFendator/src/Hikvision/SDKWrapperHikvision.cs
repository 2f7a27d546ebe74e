/*
 * Drives one Hikvision recorder through the vendor SDK, keeping all state on the wrapped
 * HikvisionDevice. Connect logs in, registers the SDK's alarm callback and sets Status, ConnLevel
 * and IsOnline from the result; Disconnect logs out. Arm opens an alarm channel for a logged-in
 * device and Disarm closes it (alarmChannelID -1 means none is open). CheckConnectivity asks the
 * device for its time, CheckDiskStatus and InformOfChangeAlarmInputs read its work state.
 * The SDK is the same as Fendator's, so StopDownload and the disk logic follow SDKWrapperFendator.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DeviceLib;
using DeviceLib.Events;
using static BRAVANIA.DeviceLib.DeviceDataStructure;
using static HCNetSDK.HCNetSDK;

namespace BRAVANIA.DeviceLib.Hikvision
{
    /// <summary>
    /// Seller software developer kit (SDK) wrapper
    /// </summary>
    public class SDKWrapperHikvision : SDKWrapperBase
    {
        /// <summary>
        /// device
        /// </summary>
        public override Device Device { get; set; }

        #region Constructors
        /// <summary>
        /// Constructor with parameters; the device must be a HikvisionDevice.
        /// </summary>
        /// <param name="device"></param>
        public SDKWrapperHikvision(Device device)
        {
            Device = device;
        }
        #endregion

        #region Methods

        #region Overriden from base
        /// <summary>
        /// Start Device arm.
        /// </summary>
        /// <returns></returns>
        public override bool Arm()
        {
            // As in SDKWrapperFendator: IsArmed is set first, and an already open channel counts
            // as armed.
            Device.IsArmed = true;

            bool isArmedSuccessfully = ((HikvisionDevice)Device).LoginId != UNINITIALIZED;

            if (((HikvisionDevice)Device).LoginId != UNINITIALIZED && ((HikvisionDevice)Device).alarmChannelID == -1)
            {
                try
                {
                    ((HikvisionDevice)Device).alarmChannelID = NET_DVR_SetupAlarmChan_V30(((HikvisionDevice)Device).LoginId);

                    // The SDK returns -1 on failure.
                    isArmedSuccessfully = ((HikvisionDevice)Device).alarmChannelID != -1;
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

            // With no open channel there is nothing to close, and Disarm reports success.
            bool success = true;

            if (((HikvisionDevice)Device).alarmChannelID != -1)
            {
                try
                {
                    success = NET_DVR_CloseAlarmChan_V30(((HikvisionDevice)Device).alarmChannelID);
                }
                catch (Exception e)
                {
                    BRAVANIALogger.Error(Device.LogPrefix, e);
                }

                // On failure the channel ID is kept, so a later Disarm can try again.
                if (success)
                {
                    ((HikvisionDevice)Device).alarmChannelID = -1;
                }
            }

            return success;
        }

        /// <summary>
        /// Logs in with the device's address and credentials. On success the session handle
        /// becomes LoginId, the device is kept for the alarm callback, Status is EVERYTHING_OK and
        /// the device is ONLINE. On failure Status is WRONG_CREDENTIALS when the SDK refused the
        /// credentials, VendorNotSupported when no device answers the SDK there and DEVICE_OFFLINE
        /// otherwise, and the device is OFFLINE. The keys are not used.
        /// </summary>
        /// <returns></returns>
        public override bool Connect(string anAppKey = null, string aSecretKey = null)
        {
            var device = (HikvisionDevice)Device;

            try
            {
                device.LoginId = Login(device.Address, device.Port, device.Username, device.Password);

                if (device.LoginId != UNINITIALIZED)
                {
                    HikvisionDevice.LoggedIn[device.LoginId] = device;
                    device.IsAlarmCallbackRegistered = SetAlarmCallback(HikvisionDevice.OnAlarm);
                    device.SetStatus(DeviceStatus.EVERYTHING_OK);
                    device.SetIsOnline(true);
                    device.SetConnLevel(ConnectivityLevel.ONLINE);
                    return true;
                }

                BRAVANIALog("Connect: login failed", includeSDKLastError: true);
                device.SetStatus(GetLastError() switch { ERROR_BAD_CREDENTIALS => DeviceStatus.WRONG_CREDENTIALS, ERROR_NO_DEVICE => DeviceStatus.VendorNotSupported, _ => DeviceStatus.DEVICE_OFFLINE });
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error(Device.LogPrefix, e);
            }

            device.SetIsOnline(false);
            device.SetConnLevel(ConnectivityLevel.OFFLINE);
            return false;
        }

        /// <summary>
        /// Sets stream key.
        /// </summary>
        /// <param name="aStreamKey"></param>
        /// <returns></returns>
        public override bool SetStreamKey(string aStreamKey)
        {
            ((HikvisionDevice)Device).StreamKey = aStreamKey;

            // The key is only stored on the device, so this always reports success.
            return true;
        }

        /// <summary>
        /// Logs out. The login handle and alarm channel are cleared whatever the SDK answers, since
        /// the session's alarm channels end with it; ConnLevel is left as it is.
        /// </summary>
        /// <returns></returns>
        public override bool Disconnect()
        {
            var device = (HikvisionDevice)Device;

            // Not logged in: there is no session to end.
            if (device.LoginId == UNINITIALIZED) return false;

            var success = false;

            try
            {
                success = Logout(device.LoginId);
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error(Device.LogPrefix, e);
            }

            HikvisionDevice.LoggedIn.TryRemove(device.LoginId, out _);
            device.SetUnitializedLoginId();
            device.alarmChannelID = -1;

            return success;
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
                // The SDK takes a 32-bit handle, so the long handle is narrowed before the call.
                success = NET_DVR_StopGetFile((Int32)aFileHandle);
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error(sender, e);
            }

            return success;
        }

        /// <summary>
        /// The device counts as reachable when it is logged in and answers a time query; ConnLevel
        /// and IsOnline are set to match.
        /// </summary>
        /// <returns></returns>
        public override bool CheckConnectivity()
        {
            bool online = false;

            try
            {
                online = ((HikvisionDevice)Device).LoginId != UNINITIALIZED && GetDeviceTime(((HikvisionDevice)Device).LoginId, out _);
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error(Device.LogPrefix, e);
            }

            Device.SetIsOnline(online);
            Device.SetConnLevel(online ? ConnectivityLevel.ONLINE : ConnectivityLevel.OFFLINE);
            return online;
        }

        /// <summary>
        /// Reset device with new credentials; the old session is logged out first.
        /// </summary>
        public override void Reset(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId, bool isManually)
        {
            Disconnect();
            Device.Reset(anAddress, aPort, anUser, aPassword, aRtspPort, deviceId, isManually);
        }

        /// <summary>
        /// Download video; the SDK stand-in has no recordings, so there is no handle.
        /// </summary>
        public override Task<Tuple<long, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, string alarmUniqueID, string logPrefix, bool aWaitForVideo = false)
        {
            return Task.FromResult<Tuple<long, string>>(null);
        }

        /// <summary>
        /// Download progress; always 0 as nothing is downloaded.
        /// </summary>
        public override int GetDownloadProgress(long aDownloadId, DateTime startTime, DateTime endTime, string logPrefix, string alarmUniqueID = "")
        {
            return 0;
        }

        /// <summary>
        /// The device's clock as it reports it, also kept in DateTimeFromSDK; MinValue when it can
        /// not be read. The flag does not change what the device reports.
        /// </summary>
        public override DateTime GetCurrentTimeFromSDK(bool UTC_DST = true)
        {
            DateTime deviceTime = DateTime.MinValue;

            try
            {
                if (((HikvisionDevice)Device).LoginId != UNINITIALIZED && GetDeviceTime(((HikvisionDevice)Device).LoginId, out deviceTime))
                {
                    Device.DateTimeFromSDK = deviceTime;
                }
                else
                {
                    BRAVANIALog("GetCurrentTimeFromSDK failed", includeSDKLastError: true);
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
        /// Reads the work state and compares the disks with the tracked status, as in
        /// SDKWrapperFendator.CheckStatus: present disks fill the lowest slots, tracked slots with
        /// no disk count as errors, and the tracked array grows when more disks are present.
        /// Disks that went wrong are raised as ERROR, disks that recovered as ERR_OFF.
        /// </summary>
        public override void CheckDiskStatus()
        {
            var device = (HikvisionDevice)Device;
            if (device.LoginId == UNINITIALIZED) return;

            IntPtr wkstatePnt = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NET_DVR_WORKSTATE_V30)));

            try
            {
                if (NET_DVR_GetDVRWorkState_V30(device.LoginId, wkstatePnt))
                {
                    var wkstate = Marshal.PtrToStructure<NET_DVR_WORKSTATE_V30>(wkstatePnt);
                    var presentDisks = wkstate.struHardDiskStatic.Where(diskStatus => diskStatus.dwVolume != UInt32.MinValue).ToArray();

                    if (device.theDiskErrorStatus == null || presentDisks.Length > device.theDiskErrorStatus.Length)
                    {
                        Array.Resize(ref device.theDiskErrorStatus, presentDisks.Length);
                    }

                    byte[] curDiskErrorStatus = new byte[device.theDiskErrorStatus.Length];
                    for (int i = 0; i < curDiskErrorStatus.Length; i++)
                    {
                        curDiskErrorStatus[i] = (byte)(i >= presentDisks.Length || presentDisks[i].dwHardDiskStatic is not (0u or 1u) ? 1 : 0);
                    }
                    device.theMissingDisks = curDiskErrorStatus.Length - Math.Min(presentDisks.Length, curDiskErrorStatus.Length);

                    var changeset = device.CalculateChangeset(device.theDiskErrorStatus, curDiskErrorStatus, 0);
                    device.theDiskErrorStatus = curDiskErrorStatus;

                    var errors = changeset.Where(change => change.Item2).ToList();
                    var recovered = changeset.Where(change => !change.Item2).ToList();
                    if (errors.Count > 0) device.RaiseHardDiskEvent(HardDiskEventArgs.HardDiskEvent.ERROR, errors, device.LoginId);
                    if (recovered.Count > 0) device.RaiseHardDiskEvent(HardDiskEventArgs.HardDiskEvent.ERR_OFF, recovered, device.LoginId);
                }
                else
                {
                    BRAVANIALog("CheckDiskStatus failed", includeSDKLastError: true);
                }
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error(Device.LogPrefix, e);
            }

            Marshal.FreeHGlobal(wkstatePnt);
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
            return HCNetSDK.HCNetSDK.GetErrorMessage(errorCodeInt);
        }

        /// <summary>
        /// The SDK's last error; restartSDKs is left as it is.
        /// </summary>
        public override int NETDEV_GetLastError_Wrap(ref bool restartSDKs, string sender)
        {
            return GetLastError();
        }
        #endregion

        /// <summary>
        /// The SDK stand-in keeps no recordings, so no recorded time is known.
        /// </summary>
        public DateTime GetLatestRecordedTimeAvailable(int aChannel)
        {
            return DateTime.MinValue;
        }

        /// <summary>
        /// Reads the device's alarm inputs from its work state and raises AlarmEvent with the
        /// changes under the given alarm id.
        /// </summary>
        public void InformOfChangeAlarmInputs(Device aDevice, string alarmUniqueId)
        {
            var device = (HikvisionDevice)aDevice;
            if (device.LoginId == UNINITIALIZED) return;

            IntPtr wkstatePnt = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NET_DVR_WORKSTATE_V30)));

            try
            {
                if (NET_DVR_GetDVRWorkState_V30(device.LoginId, wkstatePnt))
                {
                    device.UpdateAlarmInputs(Marshal.PtrToStructure<NET_DVR_WORKSTATE_V30>(wkstatePnt).byAlarmInStatic, alarmUniqueId);
                }
                else
                {
                    BRAVANIALog("InformOfChangeAlarmInputs failed", includeSDKLastError: true);
                }
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error(device.LogPrefix, e);
            }

            Marshal.FreeHGlobal(wkstatePnt);
        }
        #endregion
    }
}
