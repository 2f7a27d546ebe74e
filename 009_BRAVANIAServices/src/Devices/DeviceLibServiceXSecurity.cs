/*
 * Handles XSecurity devices. StopDownload is the one method here that reaches an SDK wrapper; that
 * wrapper is built without the Device and disposed after the call. Connect and Disconnect return
 * false at once without using Device.
 */
using DeviceLib;
using DeviceLib.Fendator;
using DeviceLib.XSecurity;
using BRAVANIA.DeviceLib.Hikvision;
using System;
using System.Threading.Tasks;

namespace BRAVANIA.Services.Devices
{
    public class DeviceLibServiceXSecurity : DeviceLibServiceBase
    {
        /// <summary>
        /// No method in this class reads this property; StopDownload builds its wrapper without any
        /// device.
        /// </summary>
        public override Device Device { get; set; }
        public DeviceLibServiceXSecurity() { }
        /// <summary>
        /// Stores the XSecurityDevice through the base-typed property.
        /// </summary>
        public DeviceLibServiceXSecurity(XSecurityDevice device)
        {
            Device = device;
        }

        public override bool CheckConnectivity()
        {
            throw new NotImplementedException();
        }

        public override bool Arm()
        {
            throw new NotImplementedException();
        }

        public override bool Disarm()
        {
            throw new NotImplementedException();
        }

        public override bool SetStreamKey(string aStreamKey)
        {
            throw new NotImplementedException();
        }

        public override void Reset(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId, bool isManually)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Both keys are ignored, and false is returned without any contact with the device.
        /// </summary>
        public override bool Connect(string anAppKey = null, string aSecretKey = null)
        {
            return false;
        }

        /// <summary>
        /// Returns false without building a wrapper or reading Device.
        /// </summary>
        public override bool Disconnect()
        {
            return false;
        }

        public override DateTime GetCurrentTimeFromSDK(bool UTC_DST = true)
        {
            throw new NotImplementedException();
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
        /// The wrapper is built with no arguments. The handle, file path and sender go to its
        /// StopDownload unchanged, and its boolean is returned.
        /// </summary>
        public override bool StopDownload(long aFileHandle, string filepath, string sender)
        {
            using (SDKWrapperXSecurity wrapper = new SDKWrapperXSecurity())
            {
                return wrapper.StopDownload(aFileHandle, filepath, sender);
            }
        }

        public override DateTime GetCurrentTime(bool UTC_DST)
        {
            throw new NotImplementedException();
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
