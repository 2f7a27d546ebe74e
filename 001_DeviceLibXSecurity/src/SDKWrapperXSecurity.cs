/*
 * Adapts NetSDK client calls to the SDKWrapperBase contract for the single device held in Device,
 * which is cast to XSecurityDevice so its LoginId can serve as the session handle for arming,
 * disarming and state queries. Arm and Disarm set the device's armed flag first, then start or
 * stop alarm listening and return the SDK result, or false if an exception occurs. CheckStatus
 * runs only at a Normal connection level and performs three state queries into unmanaged buffers.
 * For each query, it copies the new state into the device's stored status array only when
 * CalculateChangeset reports entries. SDK exceptions are logged at debug level and swallowed, and
 * Connect and Disconnect do nothing and return false.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DeviceLib;
using DHNetSDK;
using BRAVANIA;
using BRAVANIA.DeviceLib;
using static BRAVANIA.DeviceLib.DeviceDataStructure;

namespace DeviceLib.XSecurity
{
    public class SDKWrapperXSecurity : SDKWrapperBase
    {
        public override Device Device
        {
            get;
            set;
        }

        //Arm device.
        public override bool Arm()
        {
            // The flag is set before any check, so it stays true even when this method returns
            // false.
            Device.IsArmed = true;

            bool dwReturnFlag = false;

            // A LoginId of -1 skips all SDK calls and the method returns false.
            if (((XSecurityDevice)Device).LoginId != UNINITIALIZED)
            {
                // The buffer holds one int for the protocol version and is freed after the
                // try/catch, so it is released whether or not an exception was logged.
                IntPtr protoVerPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
                int retLen = 0;

                try
                {
                    // If the version query fails, neither listen call is made and false is
                    // returned.
                    if (DHClient.DHQueryDevState(((XSecurityDevice)Device).LoginId, DHClient.DH_DEVSTATE_PROTOCAL_VER, protoVerPtr, Marshal.SizeOf(typeof(int)), ref retLen, 1000))
                    {
                        var protoVerNum = (int)Marshal.PtrToStructure(protoVerPtr, typeof(int));
                        // A reported version of 5 or more selects the extended listen call, so
                        // version 4, for example, falls back to DHStartListen.
                        if (protoVerNum >= 5)
                        {
                            dwReturnFlag = DHClient.DHStartListenEx(((XSecurityDevice)Device).LoginId);
                        }
                        else
                        {
                            dwReturnFlag = DHClient.DHStartListen(((XSecurityDevice)Device).LoginId);
                        }
                    }
                }
                catch (Exception e)
                {
                    BRAVANIALogger.Debug(Device.LogPrefix, e);
                }

                Marshal.FreeHGlobal(protoVerPtr);
            }

            return dwReturnFlag;
        }

        //Disarm device.
        public override bool Disarm()
        {
            // The flag is cleared whatever the stop call returns.
            Device.IsArmed = false;

            bool dwReturnFlag = false;

            try
            {
                dwReturnFlag = DHClient.DHStopListen(((XSecurityDevice)Device).LoginId);
            }
            catch (Exception e)
            {
                BRAVANIALogger.Debug(Device.LogPrefix, e);
            }

            return dwReturnFlag;
        }

        //Set device stream key.
        public override bool SetStreamKey(string aStreamKey)
        {
            // The key is only stored on the device, with no SDK call, so this always returns true.
            Device.StreamKey = aStreamKey;

            return true;
        }

        public void CheckStatus()
        {
            if (Device.theConnectionStatus != Device.ConnLevel)
            {
                Device.theConnectionStatus = Device.ConnLevel;
            }

            // At any level other than Normal, none of the three state queries run and stored
            // statuses keep their last values.
            if (Device.ConnLevel == ConnectivityLevel.Normal)
            {
                // retLen is shared by all three queries, and each query overwrites it before its
                // size check.
                int retLen = 0;
                int nClientStateSize = Marshal.SizeOf(typeof(NET_CLIENT_STATE_EX));
                IntPtr ptrClientState = Marshal.AllocHGlobal(nClientStateSize);

                try
                {
                    if (DHClient.DHQueryDevState(((XSecurityDevice)Device).LoginId, DHClient.DH_DEVSTATE_COMM_ALARM, ptrClientState, nClientStateSize, ref retLen, 1000))
                    {
                        // The struct is read only when the SDK filled exactly its size, and any
                        // other length leaves the stored status untouched.
                        if (retLen == nClientStateSize)
                        {
                            NET_CLIENT_STATE_EX stClient = (NET_CLIENT_STATE_EX)Marshal.PtrToStructure(ptrClientState, typeof(NET_CLIENT_STATE_EX));
                            var alarm_inCS = Device.CalculateChangeset(Device.theAlarmInStatus, stClient.alarm, 0);
                            if (alarm_inCS.Count > 0)
                            {
                                // The copy length comes from the stored array, so a shorter SDK
                                // array makes Array.Copy throw, which is caught and logged.
                                Array.Copy(stClient.alarm, Device.theAlarmInStatus, Device.theAlarmInStatus.Length);
                            }
                            var videoLossCS = Device.CalculateChangeset(Device.theChannelVLossStatus, stClient.videolost, 0);
                            if (videoLossCS.Count > 0)
                            {
                                Array.Copy(stClient.videolost, Device.theChannelVLossStatus, Device.theChannelVLossStatus.Length);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    BRAVANIALogger.Debug(Device.LogPrefix, e);
                }

                Marshal.FreeHGlobal(ptrClientState);

                // The masking state is read as 16 raw bytes and is compared only when the SDK
                // returns all 16.
                IntPtr maskingIntPtr = Marshal.AllocHGlobal(16);
                try
                {
                    if (DHClient.DHQueryDevState(((XSecurityDevice)Device).LoginId, DHClient.DH_DEVSTATE_SHELTER_ALARM, maskingIntPtr, 16, ref retLen, 1000))
                    {
                        if (retLen == 16)
                        {
                            var maskingState = new byte[16];
                            Marshal.Copy(maskingIntPtr, maskingState, 0, maskingState.Length);

                            var masking = Device.CalculateChangeset(Device.theChannelVMaskingStatus, maskingState, 0);
                            if (masking.Count > 0)
                            {
                                Array.Copy(maskingState, Device.theChannelVMaskingStatus, Device.theChannelVMaskingStatus.Length);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    BRAVANIALogger.Debug(Device.LogPrefix, e);
                }
                Marshal.FreeHGlobal(maskingIntPtr);

                int nDiskStateSize = Marshal.SizeOf(typeof(DH_HARDDISK_STATE));
                IntPtr ptrDiskState = Marshal.AllocHGlobal(nDiskStateSize);

                try
                {
                    if (DHClient.DHQueryDevState(((XSecurityDevice)Device).LoginId, DHClient.DH_DEVSTATE_DISK, ptrDiskState, nDiskStateSize, ref retLen, 1000))
                    {
                        if (retLen == nDiskStateSize)
                        {
                            DH_HARDDISK_STATE stDiskState = (DH_HARDDISK_STATE)Marshal.PtrToStructure(ptrDiskState, typeof(DH_HARDDISK_STATE));

                            // Each disk's low nibble is tested: a bStatus of 0x12 has nibble 2 and
                            // becomes 1, while 0x11 becomes 0, giving one flag byte per disk.
                            var diskStatusList = stDiskState.stDisks.Select(disk => (byte)(((disk.bStatus & 0xf) == 2) ? 1 : 0)).ToArray();

                            ((XSecurityDevice)Device).InformOfMissingDisksStatus(stDiskState);

                            // Before this comparison, InformOfMissingDisksStatus has already
                            // received the raw struct, whether or not anything changed.
                            var diskExceptionCS = Device.CalculateChangeset(Device.theDiskErrorStatus, diskStatusList, 0);
                            if (diskExceptionCS.Count > 0)
                            {
                                Array.Copy(diskStatusList, Device.theDiskErrorStatus, Device.theDiskErrorStatus.Length);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    BRAVANIALogger.Debug(Device.LogPrefix, e);
                }

                // Freed after the try/catch, like the other two buffers.
                Marshal.FreeHGlobal(ptrDiskState);
            }

        }

        public override bool Connect(string anAppKey = null, string aSecretKey = null)
        {
            // No connection is made here, and callers always get false.
            return false;
        }

        public override bool Disconnect()
        {
            return false;
        }

        public override bool StopDownload(long aFileHandle, string filepath, string sender)
        {
            bool dwReturnFlag = false;

            try
            {
                // The long handle is cast to int for the SDK call.
                dwReturnFlag = DHClient.DHStopDownload((int)aFileHandle);
            }
            catch (Exception e)
            {
                // The exception is logged under the caller-supplied sender instead of the device's
                // LogPrefix.
                BRAVANIALogger.Debug(sender, e);
            }

            return dwReturnFlag;
        }

        public override bool CheckConnectivity()
        {
            // Connect makes no connection, so there is none to check.
            return false;
        }

        public override void Reset(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId, bool isManually)
        {
            Device.Reset(anAddress, aPort, anUser, aPassword, aRtspPort, deviceId, isManually);
        }

        public override Task<Tuple<long, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, string alarmUniqueID, string logPrefix, bool aWaitForVideo = false)
        {
            // No download is started through this wrapper.
            return Task.FromResult<Tuple<long, string>>(null);
        }

        public override int GetDownloadProgress(long aDownloadId, DateTime startTime, DateTime endTime, string logPrefix, string alarmUniqueID = "")
        {
            return 0;
        }

        public override DateTime GetCurrentTimeFromSDK(bool UTC_DST = true)
        {
            // The device time is not read through this wrapper.
            return DateTime.MinValue;
        }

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
            return DHClient.DHGetErrorText(errorCodeInt);
        }

        public override int NETDEV_GetLastError_Wrap(ref bool restartSDKs, string sender)
        {
            return DHClient.DHGetLastError();
        }
    }
}
