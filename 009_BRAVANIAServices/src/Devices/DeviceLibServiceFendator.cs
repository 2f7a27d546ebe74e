/*
 * Forwards alarm, connection, stream-key and time operations for a Fendator device to an SDK
 * wrapper. Each wrapper is built around the current Device for a single call and disposed when
 * that call returns, so nothing stays open in this class between calls. The methods that check
 * Device return false without creating a wrapper when it is null.
 */
using DeviceLib;
using DeviceLib.Fendator;
using DeviceLib.FendatorSmart;
using BRAVANIA.DeviceLib.Hikvision;
using BRAVANIA.DeviceLib.Uniview;
using System;
using System.Threading.Tasks;

namespace BRAVANIA.Services.Devices
{
    public class DeviceLibServiceFendator : DeviceLibServiceBase
    {
        /// <summary>
        /// Typed as the base Device, so the setter accepts any device even though the constructor
        /// takes a FendatorDevice.
        /// </summary>
        public override Device Device { get; set; }
        /// <summary>
        /// Leaves Device null, which sends the null-checking methods down their false branch.
        /// </summary>
        public DeviceLibServiceFendator() { }
        /// <summary>
        /// The FendatorDevice is stored through the base-typed property.
        /// </summary>
        public DeviceLibServiceFendator(FendatorDevice device)
        {
            Device = device;
        }

        /// <summary>
        /// False comes back both when Device is null and whenever the wrapper reports false, so the
        /// two cases look the same to the caller.
        /// </summary>
        public override bool CheckConnectivity()
        {
            if (Device == null)
            {
                return false;
            }

            using (SDKWrapperFendator wrapper = new SDKWrapperFendator(Device))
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

            using (SDKWrapperFendator wrapper = new SDKWrapperFendator(Device))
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

            using (SDKWrapperFendator wrapper = new SDKWrapperFendator(Device))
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

            using (SDKWrapperFendator wrapper = new SDKWrapperFendator(Device))
            {
                return wrapper.SetStreamKey(aStreamKey);
            }
        }

        /// <summary>
        /// The caller's address, port, user, password, RTSP port, id and manual flag go straight to
        /// the wrapper; Device is used only to construct it.
        /// </summary>
        public override void Reset(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId, bool isManually)
        {
            using (SDKWrapperFendator wrapper = new SDKWrapperFendator(Device))
            {
                wrapper.Reset(anAddress, aPort, anUser, aPassword, aRtspPort, deviceId, isManually);
            }
        }

        /// <summary>
        /// The key arguments are not forwarded; the wrapper always receives null for both.
        /// </summary>
        public override bool Connect(string anAppKey = null, string aSecretKey = null)
        {
            if (Device == null)
            {
                return false;
            }

            using (SDKWrapperFendator wrapper = new SDKWrapperFendator(Device))
            {
                return wrapper.Connect(null, null);
            }
        }

        public override bool Disconnect()
        {
            if (Device == null)
            {
                return false;
            }

            using (SDKWrapperFendator wrapper = new SDKWrapperFendator(Device))
            {
                return wrapper.Disconnect();
            }
        }

        /// <summary>
        /// UTC_DST defaults to true when omitted and is passed to the wrapper unchanged.
        /// </summary>
        public override DateTime GetCurrentTimeFromSDK(bool UTC_DST = true)
        {
            using (SDKWrapperFendator wrapper = new SDKWrapperFendator(Device))
            {
                return wrapper.GetCurrentTimeFromSDK(UTC_DST);
            }
        }

        public override DateTime GetLatestRecordedTimeAvailable(int aChannel)
        {
            throw new NotImplementedException();
        }

        public override void InformOfChangeAlarmInputs()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The handle, path and sender go to the wrapper unchanged, and its boolean is returned as
        /// is.
        /// </summary>
        public override bool StopDownload(long aFileHandle, string filepath, string sender)
        {
            using (SDKWrapperFendator wrapper = new SDKWrapperFendator(Device))
            {
                return wrapper.StopDownload(aFileHandle, filepath, sender);
            }
        }

        public override DateTime GetCurrentTime(bool UTC_DST)
        {
            using (SDKWrapperFendator wrapper = new SDKWrapperFendator(Device))
            {
                return wrapper.GetCurrentTime(UTC_DST);
            }
        }

        public override Task<Tuple<long, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, string alarmUniqueId, string logPrefix, bool aWaitForVideo = false)
        {
            throw new NotImplementedException();
        }

        public override int GetDownloadProgress(long aDownloadId, DateTime startTime, DateTime endTime, string logPrefix, string alarmUniqueID = "")
        {
            throw new NotImplementedException();
        }
    }
}
