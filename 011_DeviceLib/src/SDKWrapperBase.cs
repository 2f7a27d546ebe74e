/*
 * Defines the abstract base that every vendor recorder wrapper derives from. The device
 * operations, the cloud login hooks and the SDK error-code lookup are all left to the subclass,
 * and the shared code is logging. BRAVANIALog writes a message under the device's log prefix and,
 * on request, adds the SDK's last error. GetSDKLastErrorMessage builds that error by calling the
 * subclass's NETDEV_GetLastError_Wrap and then GetErrorMessage. Device.RestartSDKs is the shared
 * state: the error lookup passes it by ref so the subclass can set it, and once it is set
 * BRAVANIALog writes nothing more.
 */
using System;
using System.Threading.Tasks;
using DeviceLib.Events;
using DeviceLib.Interfaces;
using BRAVANIA;
using static BRAVANIA.DeviceLib.DeviceDataStructure;
namespace DeviceLib {
    public abstract class SDKWrapperBase: IDisposable, IDeviceOperations {
        #region IDisposable Support

        /// <summary>
        /// Set by the first Dispose(true), so later calls skip the body; nothing in the base
        /// releases resources.
        /// </summary>
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Virtual method to dispose internal fields
        /// </summary>
        /// <param name="disposing">True if invoked from within the class</param>
        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                disposedValue = true;
            }
        }
        /// <summary>
        /// Forwards to the virtual overload with disposing true, so any cleanup a subclass adds
        /// runs there.
        /// </summary>
        public void Dispose() {
            Dispose(true);
        }
        #endregion


        /// <summary>
        /// SDK wrapper devices. 
        /// Abstract class per vendor using device sdk (Dahua, Hanwha) 
        /// </summary>
        protected SDKWrapperBase() { }
        /// <summary>
        /// Device object containing credential for device.
        /// </summary>
        public abstract Device Device { get; set; }
        /// <summary>
        /// Stop downloading file.
        /// </summary>
        public abstract bool StopDownload(long aFileHandle, string filepath, string sender);
        /// <summary>
        /// Get device download progress status.
        /// </summary>
        public abstract int GetDownloadProgress(long aDownloadId, DateTime startTime, DateTime endTime,string logPrefix, string alarmUniqueID = "");
        /// <summary>
        /// Connect to device using sdk.
        /// </summary>
        public abstract bool Connect(string anAppKey = null, string aSecretKey = null);
        /// <summary>
        /// Check connectivity status of device SDK connection.
        /// </summary>
        public abstract bool CheckConnectivity();
        /// <summary>
        /// Place device to arm state.
        /// </summary>
        public abstract bool Arm();
        /// <summary>
        /// Place device to disarm state.
        /// </summary>
        public abstract bool Disarm();
        /// <summary>
        /// Reset device with new credentials.
        /// </summary>
        public abstract void Reset(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId, bool isManually);
        /// <summary>
        /// Set a secret key for owning device.
        /// </summary>
        public abstract bool SetStreamKey(string aStreamKey);
        /// <summary>
        /// Cloud account hooks with no base behaviour; each concrete wrapper supplies them, and
        /// IDeviceOperations does not expose them.
        /// </summary>
        public abstract bool LoginCloudDevice(IntPtr CloudHandle);
        public abstract void LoadCloudToDictionary(string userAccCloud, string passAccCloud);
        public abstract bool SearchDeviceDictionary(string userAccCloud, string address);
        /// <summary>
        /// Disconnect device from SDK connection.
        /// </summary>
        public abstract bool Disconnect();
        /// <summary>
        /// Download video from dvr/nvr device.
        /// </summary>
        public abstract Task<Tuple<long, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, string alarmUniqueID, string logPrefix, bool aWaitForVideo = false);
        /// <summary>
        /// Get device current time from SDK.
        /// </summary>
        public abstract DateTime GetCurrentTimeFromSDK(bool UTC_DST = true);
        /// <summary>
        /// Get device current time returns formatted date.
        /// </summary>
        public abstract DateTime GetCurrentTime(bool UTC_DST );
        /// <summary>
        /// Get device last error message.
        /// </summary>
        public abstract string GetErrorMessage(int errorCodeInt);
        /// <summary>
        /// Returns the SDK's last error code. GetSDKLastErrorMessage passes Device.RestartSDKs here
        /// by ref, so an implementation can set that flag, which silences BRAVANIALog for this
        /// device.
        /// </summary>
        public abstract int NETDEV_GetLastError_Wrap(ref bool restartSDKs, string sender);
        /// <summary>
        /// Check disk status.
        /// </summary>
        public virtual void CheckDiskStatus() { }
        /// <summary>
        /// download and upload video
        /// </summary>
        public virtual Task DownloadVideoAndAttachAsync(string aFileName, int aChannelNumber, DateTime aStartTime, DateTime aStopTime, string alarmUniqueID,string logPrefix, GenericEventArgs args = null) => Task.CompletedTask;
        /// <summary>
        /// Logs under logPrefix, falling back to the device's prefix. Exceptions go to Error;
        /// otherwise sendToDatadog picks InfoStatus over Info. With includeSDKLastError it also
        /// logs the SDK error under a "-&gt; [SDK]" prefix, and skips it when the message is blank.
        /// </summary>
        public void BRAVANIALog(string text, bool includeSDKLastError = false, Exception exLog = null, string? logPrefix = null, bool sendToDatadog = false) {
            // Returns silently when there is no device or RestartSDKs is set, so even passed-in
            // exceptions are not logged in that state.
            if (Device == null || Device.RestartSDKs) return;
            string prefix = logPrefix ?? Device.LogPrefix;

            if (exLog == null) {
                if (sendToDatadog) BRAVANIALogger.InfoStatus(prefix, text);
                else BRAVANIALogger.Info(prefix, text);
            } else {
                BRAVANIALogger.Error(prefix, text, exLog);
            }

            if (includeSDKLastError) {
                try {
                    string lastErrorMessage = GetSDKLastErrorMessage(prefix);
                    if (sendToDatadog && !string.IsNullOrWhiteSpace(lastErrorMessage)) {
                        BRAVANIALogger.ErrorStatus($"{prefix} -> [SDK]", lastErrorMessage ?? "");
                    } else if (!string.IsNullOrWhiteSpace(lastErrorMessage)) {
                        BRAVANIALogger.Error($"{prefix} -> [SDK]", lastErrorMessage ?? "");
                    }
                } catch (Exception ex) {
                    // The error lookup must not break the caller's own logging, so a failure there
                    // is logged and swallowed.
                    BRAVANIALogger.Error($"{prefix} -> [SDK]", "sdk_last_error Unknown.", ex);
                }
            }
        }

        /// <summary>
        /// Uses errorCode when it is given and asks the SDK otherwise; for example, code 7 with
        /// message "Timeout" gives "sdk_last_error: code: 7 - Timeout".
        /// </summary>
        public string GetSDKLastErrorMessage(string logPrefix, int? errorCode = null) {
            try {
                var prefix = logPrefix ?? Device.LogPrefix;
                // Only the SDK path can change Device.RestartSDKs; a caller-supplied code leaves
                // it alone.
                int errorCodeInt = errorCode ?? NETDEV_GetLastError_Wrap(ref Device.RestartSDKs, prefix);
                string errorMessage = GetErrorMessage(errorCodeInt);
                // "No error" in any letter case maps to an empty string, which BRAVANIALog treats
                // as nothing to report.
                if (!string.IsNullOrWhiteSpace(errorMessage) && errorMessage.Equals("No error",StringComparison.InvariantCultureIgnoreCase)) return string.Empty;
                return $"sdk_last_error: code: {errorCodeInt} - {errorMessage}";
            } catch (Exception ex) {
                BRAVANIALogger.Error($"{logPrefix} -> [SDK]", "GetSDKLastErrorMessage Exception.", ex);
            }
            // Reached only when the lookup threw, for example when Device is null and the prefix
            // or code has to come from it.
            return "sdk_last_error: code: unknown";
        }
    
        /// <summary>
        /// True means operations should stop: a missing device counts as stopped, and otherwise the
        /// device decides.
        /// </summary>
        public bool StopDueOffline() {
            if (Device == null) {
                // Device is always null here, so the prefix falls back to the class name.
                BRAVANIALogger.Info(Device?.LogPrefix ?? nameof(SDKWrapperBase), $"[StopDueOffline] Device is null, stopping SDK operations.");
                return true;
            }

            return Device.StopDueOffline();
        }
    }
}
