/*
 * Contract that callers use to drive a recorder without knowing its vendor: connection, arm state,
 * clock reads, downloads, disk checks and credential resets.
 */
using System;
using System.Threading.Tasks;
using DeviceLib.Events;

namespace DeviceLib.Interfaces {
    /// <summary>
    /// SDKWrapperBase implements this interface. Its cloud login, error-code and logging members
    /// are not part of the contract, so code that holds only the interface cannot reach them.
    /// </summary>
    public interface IDeviceOperations {
        Device Device { get; set; }
        bool StopDownload(long aFileHandle, string filepath, string sender);
        bool Connect(string anAppKey = null, string aSecretKey = null);
        bool Disconnect();
        Task DownloadVideoAndAttachAsync(string aFileName, int aChannelNumber, DateTime aStartTime, DateTime aStopTime, string alarmUniqueID,string logPrefix, GenericEventArgs args = null);

        /// <summary>
        /// GetCurrentTimeFromSDK defaults UTC_DST to true, while GetCurrentTime requires callers to
        /// pass it.
        /// </summary>
        DateTime GetCurrentTimeFromSDK(bool UTC_DST = true);
        bool CheckConnectivity();
        bool Arm();
        bool Disarm();
        void Reset(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId, bool isManually);
        bool SetStreamKey(string aStreamKey);
        DateTime GetCurrentTime(bool UTC_DST);
        Task<Tuple<long, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, string alarmUniqueID, string logPrefix, bool aWaitForVideo = false);
        int GetDownloadProgress(long aDownloadId, DateTime startTime, DateTime endTime,string logPrefix, string alarmUniqueID = "");
        void CheckDiskStatus();
    }
}
