/*
 * Handles devices of an unrecognised brand: every operation answers at once with a fixed value and
 * never contacts a device or SDK. Boolean calls return false, the time calls return
 * DateTime.MinValue, GetDownloadProgress returns 0, and void calls simply return, whatever Device
 * holds.
 */
using DeviceLib;
using System;
using System.Threading.Tasks;

namespace BRAVANIA.Services.Devices
{
    public class DeviceLibServiceUnknown : DeviceLibServiceBase
    {
        /// <summary>
        /// No method in this class reads this property; it only keeps the device available for
        /// callers to read back.
        /// </summary>
        public override Device Device { get; set; }
        public DeviceLibServiceUnknown() { }
        /// <summary>
        /// Stores the UnknownDevice; every answer below is the same with or without it.
        /// </summary>
        public DeviceLibServiceUnknown(UnknownDevice device) {
            Device = device;
        }

        public override bool CheckConnectivity()
        {
            return false;
        }

        public override bool Arm()
        {
            return false;
        }

        public override bool Disarm()
        {
            return false;
        }

        public override bool SetStreamKey(string aStreamKey)
        {
            return false;
        }

        public override void Reset(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId, bool isManually)
        {
            return;
        }

        /// <summary>
        /// Both keys are ignored and false is returned.
        /// </summary>
        public override bool Connect(string anAppKey = null, string aSecretKey = null)
        {
            return false;
        }

        public override bool Disconnect()
        {
            return false;
        }

        public override DateTime GetCurrentTimeFromSDK(bool UTC_DST = true)
        {
            return DateTime.MinValue;
        }

        public override DateTime GetLatestRecordedTimeAvailable(int aChannel)
        {
            return DateTime.MinValue;
        }

        public override void InformOfChangeAlarmInputs()
        {
            return;
        }

        public override bool StopDownload(long aFileHandle, string filepath, string sender)
        {
            return false;
        }

        /// <summary>
        /// Returns the same DateTime.MinValue as the other two time methods, regardless of UTC_DST.
        /// </summary>
        public override DateTime GetCurrentTime(bool UTC_DST)
        {
            return DateTime.MinValue;
        }

        public override Task<Tuple<long, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, string alarmUniqueId, string logPrefix, bool aWaitForVideo = false)
        {
            return Task.FromResult<Tuple<long, string>>(null);
        }

        public override int GetDownloadProgress(long aDownloadId, DateTime startTime, DateTime endTime, string logPrefix, string alarmUniqueID = "")
        {
            return 0;
        }
    }
}
