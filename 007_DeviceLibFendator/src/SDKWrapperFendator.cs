/*
 * Drives one recorder through the vendor SDK, keeping all state on the wrapped Device. Arm opens
 * an alarm channel for a logged-in device and creates stopped timers for it. Disarm closes that
 * channel and disposes the timers. On FendatorDevice an alarmChannelID of -1 means no channel is
 * open, and Arm needs a LoginId other than -1. CheckStatus polls the recorder's work state and
 * copies disk, video-loss and alarm-input changes into the Device's status arrays.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using static BRAVANIA.DeviceLib.DeviceDataStructure;
using BRAVANIA;
using static HCNetSDK.HCNetSDK;

namespace DeviceLib.Fendator
{
    /// <summary>
    /// Seller software developer kit (SDK) wrapper
    /// </summary>
    public class SDKWrapperFendator : SDKWrapperBase
    {
        /// <summary>
        /// device
        /// </summary>
        public override Device Device { get; set; }

        #region Constructors
        /// <summary>
        /// Default Constructors
        /// </summary>
        public SDKWrapperFendator() { }

        /// <summary>
        /// Constructor with parameters
        /// </summary>
        /// <param name="device"></param>
        public SDKWrapperFendator(Device device)
        {
            // Arm, Disarm and SetStreamKey cast this to FendatorDevice, and CheckStatus casts it to
            // DeviceX32, so any other Device type makes those casts throw InvalidCastException.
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
            // IsArmed is set before any check, so it stays true even when this method returns
            // false.
            Device.IsArmed = true;

            // The result starts as "logged in", so if a channel is already open, Arm returns true
            // without opening a second channel or replacing the timers.
            bool isArmedSuccessfully = ((FendatorDevice)Device).LoginId != UNINITIALIZED;

            if (((FendatorDevice)Device).LoginId != UNINITIALIZED && ((FendatorDevice)Device).alarmChannelID == -1)
            {
                try
                {
                    ((FendatorDevice)Device).alarmChannelID = NET_DVR_SetupAlarmChan_V30(((FendatorDevice)Device).LoginId);

                    // The SDK returns -1 on failure; then no timers are created and false is
                    // returned.
                    isArmedSuccessfully = ((FendatorDevice)Device).alarmChannelID != -1;

                    // One timer per alarm input, analog plus IP: with 4 and 2 inputs, timers 0 to
                    // 5 are created. Each gets its index as callback state, and Timeout.Infinite
                    // for due time and period keeps them idle until something else starts them.
                    if (isArmedSuccessfully)
                    {
                        ((FendatorDevice)Device).theAlarmInTimers =
                            new Timer[Device.theDeviceInfo.NumAlarmInputs + Device.theDeviceInfo.NumIpAlarmInputs];

                        for (int aNum = 0; aNum < ((FendatorDevice)Device).theAlarmInTimers.Length; aNum++)
                        {
                            ((FendatorDevice)Device).theAlarmInTimers[aNum] =
                                new Timer((((FendatorDevice)Device).AlarmInTimerCallback), aNum, Timeout.Infinite, Timeout.Infinite);
                        }

                        ((FendatorDevice)Device).theDiskErrorTimer = new Timer(((FendatorDevice)Device).DiskErrorTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
                        ((FendatorDevice)Device).theChannelVLossTimer = new Timer(((FendatorDevice)Device).ChannelVLossTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
                        ((FendatorDevice)Device).theChannelVMaskingTimer = new Timer(((FendatorDevice)Device).ChannelVMaskingTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
                        ((FendatorDevice)Device).theChannelMDTimer = new Timer(((FendatorDevice)Device).ChannelMDTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are logged under the device prefix instead of being thrown, and
                    // the result keeps whatever value it had when the throw happened.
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
            // IsArmed is cleared first, whatever the outcome of closing the channel.
            Device.IsArmed = false;

            // Starts as true, so with no open channel there is nothing to close and Disarm reports
            // success.
            bool success = true;

            if (((FendatorDevice)Device).alarmChannelID != -1)
            {
                try
                {
                    // If this call throws, success stays true, so the timers are still disposed
                    // and the channel ID is reset.
                    success = NET_DVR_CloseAlarmChan_V30(((FendatorDevice)Device).alarmChannelID);
                }
                catch (Exception e)
                {
                    BRAVANIALogger.Error(Device.LogPrefix, e);
                }

                // When the SDK reports failure, the timers and channel ID are kept, so a later
                // Disarm can try again.
                if (success)
                {
                    // Disposed timers stay in their fields; the next successful Arm replaces them
                    // with new ones.
                    if (((FendatorDevice)Device).theAlarmInTimers != null)
                    {
                        for (int aNum = 0; aNum < ((FendatorDevice)Device).theAlarmInTimers.Length; aNum++)
                        {
                            if (((FendatorDevice)Device).theAlarmInTimers[aNum] != null)
                            {
                                ((FendatorDevice)Device).theAlarmInTimers[aNum].Dispose();
                            }
                        }
                    }

                    if (((FendatorDevice)Device).theDiskErrorTimer != null)
                    {
                        ((FendatorDevice)Device).theDiskErrorTimer.Dispose();
                    }

                    if (((FendatorDevice)Device).theChannelVLossTimer != null)
                    {
                        ((FendatorDevice)Device).theChannelVLossTimer.Dispose();
                    }

                    if (((FendatorDevice)Device).theChannelVMaskingTimer != null)
                    {
                        ((FendatorDevice)Device).theChannelVMaskingTimer.Dispose();
                    }

                    if (((FendatorDevice)Device).theChannelMDTimer != null)
                    {
                        ((FendatorDevice)Device).theChannelMDTimer.Dispose();
                    }

                    ((FendatorDevice)Device).alarmChannelID = -1;
                }
            }

            return success;
        }

        /// <summary>
        /// Connect 
        /// </summary>
        /// <returns></returns>
        public override bool Connect(string anAppKey = null, string aSecretKey = null)
        {
            // No connection work happens here; callers always get false.
            return false;
        }

        /// <summary>
        /// Sets stream key.
        /// </summary>
        /// <param name="aStreamKey"></param>
        /// <returns></returns>
        public override bool SetStreamKey(string aStreamKey)
        {
            ((FendatorDevice)Device).StreamKey = aStreamKey;

            // The key is only stored on the device, so this always reports success.
            return true;
        }

        /// <summary>
        /// Disconnect 
        /// </summary>
        /// <returns></returns>

        public override bool Disconnect()
        {
            return false;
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
                // Errors are logged under the caller's prefix, and false is returned.
                BRAVANIALogger.Error(sender, e);
            }

            return success;
        }

        /// <summary>
        /// Check connectivity
        /// </summary>
        /// <returns></returns>
        public override bool CheckConnectivity()
        {
            // No connectivity check happens here, like Connect.
            return false;
        }

        /// <summary>
        /// Reset device with new credentials
        /// </summary>
        public override void Reset(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId, bool isManually)
        {
            Device.Reset(anAddress, aPort, anUser, aPassword, aRtspPort, deviceId, isManually);
        }

        /// <summary>
        /// Download video; this wrapper has no download, so there is no handle.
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
        /// Device time is not read here, so MinValue stands for "unknown".
        /// </summary>
        public override DateTime GetCurrentTimeFromSDK(bool UTC_DST = true)
        {
            return DateTime.MinValue;
        }

        /// <summary>
        /// Passes the flag to GetCurrentTimeFromSDK.
        /// </summary>
        public override DateTime GetCurrentTime(bool UTC_DST)
        {
            return GetCurrentTimeFromSDK(UTC_DST);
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
            return string.Empty;
        }

        public override int NETDEV_GetLastError_Wrap(ref bool restartSDKs, string sender)
        {
            return 0;
        }
        #endregion

        /// <summary>
        /// Update status of the device
        /// </summary>
        [Obsolete]
        public void CheckStatus()
        {
            if (Device.theConnectionStatus != Device.ConnLevel)
            {
                Device.theConnectionStatus = Device.ConnLevel;
            }

            // The work state is polled only when both the SDK and the ping channel are up.
            if (Device.ConnLevel == ConnectivityLevel.SDKAndPingChannel)
            {
                int iStructSize = Marshal.SizeOf(typeof(NET_DVR_WORKSTATE_V30));
                // Unmanaged buffer sized to the work-state struct for the SDK to fill; it is
                // released after the try/catch.
                IntPtr wkstatePnt = Marshal.AllocHGlobal(iStructSize);

                try
                {
                    if (NET_DVR_GetDVRWorkState_V30(((DeviceX32)Device).LoginId, wkstatePnt))
                    {
                        var wkstate = (NET_DVR_WORKSTATE_V30)Marshal.PtrToStructure(wkstatePnt, typeof(NET_DVR_WORKSTATE_V30));

                        // A disk slot counts as present when its volume is non-zero.
                        int numDisks = wkstate.struHardDiskStatic
                            .Where(diskStatus => diskStatus.dwVolume != UInt32.MinValue)
                            .ToArray()
                            .Length;

                        // Status 0 or 1 maps to 0 (no error) and any other value to 1, giving one
                        // byte per disk slot in the struct.
                        byte[] curDiskErrorStatus = wkstate.struHardDiskStatic.Select(diskStatus =>
                        {
                            if (diskStatus.dwHardDiskStatic is 0u or 1u)
                                return (byte)0;
                            else
                                return (byte)1;
                        }).ToArray();

                        // Fewer disks are present than are tracked. The trailing slots are marked
                        // as errors: with 4 tracked and 2 present, slots 2 and 3 become 1 and two
                        // disks are missing. This relies on the present disks being in the lowest
                        // slots.
                        if (numDisks < Device.theDiskErrorStatus.Length)
                        {
                            for (int i = numDisks; i < Device.theDiskErrorStatus.Length; i++)
                            {
                                curDiskErrorStatus[i] = 1;
                            }

                            Device.theMissingDisks = Device.theDiskErrorStatus.Length - numDisks;
                        }
                        else if (numDisks > Device.theDiskErrorStatus.Length)
                        {
                            // More disks are present than are tracked. The tracking array grows
                            // and keeps its old values, and the new slots start at 0 so the
                            // changeset below picks them up.
                            Device.theDeviceInfo.NumDisks = numDisks;

                            byte[] temp = new byte[Device.theDeviceInfo.NumDisks];

                            Array.Copy(Device.theDiskErrorStatus, temp, Device.theDiskErrorStatus.Length);

                            Device.theDiskErrorStatus = temp;

                            Device.theMissingDisks = 0;
                        }
                        else
                        {
                            // As many disks are present as are tracked, so none is missing.
                            Device.theMissingDisks = 0;
                        }

                        // On any change, only the first theDiskErrorStatus.Length entries of the
                        // current status are copied into the tracked array.
                        var indexOfChanges = Device.CalculateChangeset(
                            Device.theDiskErrorStatus, curDiskErrorStatus, 0);
                        if (indexOfChanges.Count > 0)
                        {
                            Array.Copy(curDiskErrorStatus, Device.theDiskErrorStatus, Device.theDiskErrorStatus.Length);
                        }

                        // One video signal status byte per channel in the work-state struct.
                        var curChannelVLossStatus = wkstate.struChanStatic.Select(channelStatus => channelStatus.bySignalStatic).ToArray();

                        var indexOfChangesVL = Device.CalculateChangeset(
                            Device.theChannelVLossStatus, curChannelVLossStatus, 0);
                        if (indexOfChangesVL.Count > 0)
                        {
                            // The copy length is the tracked array's length, so the current array
                            // must be at least that long.
                            Array.Copy(curChannelVLossStatus, Device.theChannelVLossStatus, Device.theChannelVLossStatus.Length);
                        }

                        var indexOfChangesAlarmIn = Device.CalculateChangeset(
                            Device.theAlarmInStatus, wkstate.byAlarmInStatic, 0);
                        if (indexOfChangesAlarmIn.Count > 0)
                        {
                            // The tracked status now refers to the struct's own array instead of a
                            // copy.
                            Device.theAlarmInStatus = wkstate.byAlarmInStatic;
                        }
                    }
                }
                catch (Exception e)
                {
                    BRAVANIALogger.Error(Device.LogPrefix, e);
                }

                // Placed after the try/catch so the buffer is freed even when the SDK call or the
                // parsing throws.
                Marshal.FreeHGlobal(wkstatePnt);
            }
        }
        #endregion
    }
}
