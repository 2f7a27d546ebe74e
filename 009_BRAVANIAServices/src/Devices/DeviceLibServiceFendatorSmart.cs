/*
 * Adapts service operations for a FendatorSmart device onto SDKWrapperFendatorSmart. Each call builds
 * a new wrapper and disposes it through a using block when the call ends. Most calls pass Device
 * cast with 'as FendatorSmartDevice', so a Device of any other type reaches the wrapper as null;
 * StopDownload, CheckDiskStatus and SetAllCallbacks pass Device uncast. The connection, alarm and
 * stream-key methods return false for a null Device without building a wrapper. Besides those,
 * this service routes video download, download progress, disk checks and SDK callback registration
 * to the wrapper.
 */
using DeviceLib;
using DeviceLib.Fendator;
using DeviceLib.FendatorSmart;
using DeviceLib.Uniview;
using BRAVANIA.DeviceLib.Hikvision;
using System;
using System.Threading.Tasks;

namespace BRAVANIA.Services.Devices
{
    public class DeviceLibServiceFendatorSmart : DeviceLibServiceBase
    {
        /// <summary>
        /// Declared as the base Device, so any subtype can be assigned; the 'as' casts below then
        /// decide what the wrapper receives.
        /// </summary>
        public override Device Device { get; set; }
        public DeviceLibServiceFendatorSmart() { }
        /// <summary>
        /// Stores a FendatorSmartDevice, the type the casting methods expect.
        /// </summary>
        public DeviceLibServiceFendatorSmart(FendatorSmartDevice device)
        {
            Device = device;
        }

        public override bool CheckConnectivity()
        {
            if (Device == null)
            {
                return false;
            }

            // 'as' yields null instead of throwing when Device is another subtype, so no
            // InvalidCastException is raised in this method.
            using (SDKWrapperFendatorSmart wrapper = new SDKWrapperFendatorSmart(Device as FendatorSmartDevice))
            {
                return wrapper.CheckConnectivity();
            }
        }

        public override bool Arm()
        {
            if (Device == null)
            {
                return false;
            }

            using (SDKWrapperFendatorSmart wrapper = new SDKWrapperFendatorSmart(Device as FendatorSmartDevice))
            {
                return wrapper.Arm();
            }
        }

        public override bool Disarm()
        {
            if (Device == null)
            {
                return false;
            }

            using (SDKWrapperFendatorSmart wrapper = new SDKWrapperFendatorSmart(Device as FendatorSmartDevice))
            {
                return wrapper.Disarm();
            }
        }

        public override bool SetStreamKey(string aStreamKey)
        {
            if (Device == null)
            {
                return false;
            }

            using (SDKWrapperFendatorSmart wrapper = new SDKWrapperFendatorSmart(Device as FendatorSmartDevice))
            {
                return wrapper.SetStreamKey(aStreamKey);
            }
        }

        /// <summary>
        /// The key arguments are not forwarded; the wrapper receives null for both.
        /// </summary>
        public override bool Connect(string anAppKey = null, string aSecretKey = null)
        {
            if (Device == null)
            {
                return false;
            }

            using (SDKWrapperFendatorSmart wrapper = new SDKWrapperFendatorSmart(Device as FendatorSmartDevice))
            {
                return wrapper.Connect(null, null);
            }
        }

        /// <summary>
        /// The caller's address, port, user, password, RTSP port, id and manual flag are handed to
        /// the wrapper unchanged; Device is used only to construct it.
        /// </summary>
        public override void Reset(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId, bool isManually)
        {
            using (SDKWrapperFendatorSmart wrapper = new SDKWrapperFendatorSmart(Device as FendatorSmartDevice))
            {
                wrapper.Reset(anAddress, aPort, anUser, aPassword, aRtspPort, deviceId, isManually);
            }
        }

        public override bool Disconnect()
        {
            if (Device == null)
            {
                return false;
            }

            using (SDKWrapperFendatorSmart wrapper = new SDKWrapperFendatorSmart(Device as FendatorSmartDevice))
            {
                return wrapper.Disconnect();
            }
        }

        public override DateTime GetCurrentTimeFromSDK(bool UTC_DST = true)
        {
            using (SDKWrapperFendatorSmart wrapper = new SDKWrapperFendatorSmart(Device as FendatorSmartDevice))
            {
                return wrapper.GetCurrentTimeFromSDK(UTC_DST);
            }
        }

        public override DateTime GetLatestRecordedTimeAvailable(int aChannel)
        {
            using (SDKWrapperFendatorSmart wrapper = new SDKWrapperFendatorSmart(Device as FendatorSmartDevice))
            {
                return wrapper.GetLatestRecordedTimeAvailable(aChannel);
            }
        }

        /// <summary>
        /// Empty body: the call returns without building a wrapper or contacting the device.
        /// </summary>
        public override void InformOfChangeAlarmInputs()
        {
        }

        public override bool StopDownload(long aFileHandle, string filepath, string sender)
        {
            using (SDKWrapperFendatorSmart wrapper = new SDKWrapperFendatorSmart(Device))
            {
                return wrapper.StopDownload(aFileHandle, filepath, sender);
            }
        }

        public override DateTime GetCurrentTime(bool UTC_DST)
        {
            using (SDKWrapperFendatorSmart wrapper = new SDKWrapperFendatorSmart(Device as FendatorSmartDevice))
            {
                return wrapper.GetCurrentTime(UTC_DST);
            }
        }

        /// <summary>
        /// All eleven arguments are forwarded in order to the wrapper's own DownloadVideoAsync.
        /// </summary>
        public override async Task<Tuple<long, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, string alarmUniqueId, string logPrefix, bool aWaitForVideo = false)
        {
            using (SDKWrapperFendatorSmart wrapper = new SDKWrapperFendatorSmart(Device as FendatorSmartDevice))
            {
                // The await inside the using keeps the wrapper undisposed until the download task
                // completes, and the wrapper's tuple is returned unchanged. ConfigureAwait(false)
                // avoids resuming on the caller's context.
                return await wrapper.DownloadVideoAsync(aChannel, aStartTime, aStopTime, aFilePath, anAddExtension, aDownloadAsyncWaiting, aRtspPort, aPageBit, alarmUniqueId, logPrefix, aWaitForVideo).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The download id and the start and end times are handed to the wrapper, and the integer
        /// it produces is returned here.
        /// </summary>
        public override int GetDownloadProgress(long aDownloadId, DateTime startTime, DateTime endTime, string logPrefix, string alarmUniqueID = "")
        {
            using (SDKWrapperFendatorSmart wrapper = new SDKWrapperFendatorSmart(Device as FendatorSmartDevice))
            {
                return wrapper.GetDownloadProgress(aDownloadId, startTime, endTime, logPrefix, alarmUniqueID);
            }
        }

        /// <summary>
        /// Returns nothing, so the results of the disk check are not passed back to the caller.
        /// </summary>
        public override void CheckDiskStatus()
        {
            using (SDKWrapperFendatorSmart wrapper = new SDKWrapperFendatorSmart(Device))
            {
                wrapper.CheckDiskStatus();
            }
        }

        /// <summary>
        /// Registers the alarm-message and exception callbacks through a wrapper that is disposed
        /// right after registration, and returns the wrapper's boolean. The parameters use the
        /// FendatorSmart SDK delegate types.
        /// </summary>
        public override bool SetAllCallbacks(SASMSDK.SASMSDKCS.NET_MESSAGE_CALLBACK_EX alarmCallback, SASMSDK.SASMSDKCS.EXCEPTION_CALLBACK exceptionCallback)
        {
            using (SDKWrapperFendatorSmart wrapper = new SDKWrapperFendatorSmart(Device))
            {
                return wrapper.SetAllCallbacks(alarmCallback, exceptionCallback);
            }
        }
    }
}
