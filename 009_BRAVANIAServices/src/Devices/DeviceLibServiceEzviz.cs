/*
 * Implements device operations for one vendor by delegating to SDKWrapperEzviz. Most methods build
 * a new wrapper around the current Device, make one call and dispose the wrapper, so each call
 * goes through a different wrapper instance, including each progress poll of a single download.
 * Latest recorded time and alarm-input changes are not supported and throw, and GetEzvizDevices
 * calls the device object directly instead.
 */
using DeviceLib.Ezviz;
using BRAVANIA.Common.Extensions;
using BRAVANIA.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BRAVANIA.Services.Devices
{
    public class DeviceLibServiceEzviz : DeviceLibServiceBase, IDeviceLibServiceEzviz
    {
        public override global::DeviceLib.Device Device { get; set; }

        public DeviceLibServiceEzviz() { }
        /// <summary>
        /// The parameterless constructor leaves Device null; SetStreamKey, Connect and Disconnect
        /// then return false, while the other wrapper-based methods pass the null on.
        /// </summary>
        public DeviceLibServiceEzviz(EzvizDevice device)
        {
            Device = device;
        }

        #region Methods

        public override bool CheckConnectivity()
        {
            using (var SDK = new SDKWrapperEzviz(Device))
            {
                return SDK.CheckConnectivity();
            }
        }

        public override bool Arm()
        {
            using (var SDK = new SDKWrapperEzviz(Device))
            {
                return SDK.Arm();
            }
        }

        public override bool Disarm()
        {
            using (var SDK = new SDKWrapperEzviz(Device))
            {
                return SDK.Disarm();
            }
        }

        public override bool SetStreamKey(string aStreamKey)
        {
            if (Device == null)
            {
                return false;
            }

            using (var SDK = new SDKWrapperEzviz(Device))
            {
                return SDK.SetStreamKey(aStreamKey);
            }
        }

        public override void Reset(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId, bool isManually)
        {
            using (var SDK = new SDKWrapperEzviz(Device))
            {
                SDK.Reset(anAddress, aPort, anUser, aPassword, aRtspPort, deviceId, isManually);
            }

        }

        public override bool Connect(string anAppKey = null, string aSecretKey = null)
        {
            if (Device == null)
            {
                return false;
            }

            using (var SDK = new SDKWrapperEzviz(Device))
            {
                return SDK.Connect(anAppKey, aSecretKey);
            }
        }

        public override bool Disconnect()
        {
            if (Device == null)
            {
                return false;
            }

            using (var SDK = new SDKWrapperEzviz(Device))
            {
                return SDK.Disconnect();
            }
        }

        public override DateTime GetCurrentTimeFromSDK(bool UTC_DST = true)
        {
            using (var SDK = new SDKWrapperEzviz(Device))
            {
                return SDK.GetCurrentTimeFromSDK(UTC_DST);
            }
        }

        /// <summary>
        /// Not supported for this vendor; both this method and InformOfChangeAlarmInputs throw
        /// NotSupportedException rather than returning a default.
        /// </summary>
        public override DateTime GetLatestRecordedTimeAvailable(int aChannel)
        {
            throw new NotSupportedException();
        }

        public override void InformOfChangeAlarmInputs()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The wrapper here is not the one that started the download, so the handle and file path
        /// must be enough to stop it.
        /// </summary>
        public override bool StopDownload(long aFileHandle, string filepath, string sender)
        {
            using (var SDK = new SDKWrapperEzviz(Device))
            {
                return SDK.StopDownload(aFileHandle, filepath, sender);
            }
        }
        public override DateTime GetCurrentTime(bool UTC_DST)
        {
            using (var SDK = new SDKWrapperEzviz(Device))
            {
                return SDK.GetCurrentTime(UTC_DST);
            }
        }

        /// <summary>
        /// The using block spans the await, so the wrapper is disposed only after the download call
        /// completes; ConfigureAwait(false) lets the continuation resume without the caller's
        /// synchronization context.
        /// </summary>
        public override async Task<Tuple<long, string>> DownloadVideoAsync(int aChannel,
                                                                            DateTime aStartTime,
                                                                            DateTime aStopTime,
                                                                            string aFilePath,
                                                                            bool anAddExtension,
                                                                            int aDownloadAsyncWaiting,
                                                                            int aRtspPort,
                                                                            int aPageBit,
                                                                            string alarmUniqueId,
                                                                            string logPrefix,
                                                                            bool aWaitForVideo = false)
        {
            using (var wrapper = new SDKWrapperEzviz(Device))
            {
                return await wrapper.DownloadVideoAsync(aChannel, aStartTime, aStopTime, aFilePath, anAddExtension, aDownloadAsyncWaiting, aRtspPort, aPageBit, alarmUniqueId, logPrefix, aWaitForVideo).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Each poll from DownloadVideoAndAttachAsync arrives with a new wrapper, so a download
        /// started through one wrapper is queried through another.
        /// </summary>
        public override int GetDownloadProgress(long aDownloadId, DateTime startTime, DateTime endTime, string logPrefix, string alarmUniqueID = "")
        {
            using (var SDK = new SDKWrapperEzviz(Device))
            {
                return SDK.GetDownloadProgress(aDownloadId, startTime, endTime, logPrefix, alarmUniqueID);
            }
        }

        /// <summary>
        /// Returns null when no device is set or it is not an EzvizDevice; otherwise it runs the
        /// device's listing through the Run string extension and blocks until it finishes.
        /// </summary>
        public List<EzvizDeviceInfo> GetEzvizDevices()
        {
            if ((Device == null) || (!(Device is EzvizDevice)))
            {
                return null;
            }

            var task = "GetEzvizDevices".Run<List<EzvizDeviceInfo>>(() =>
            {
                return (Device as EzvizDevice).GetEzvizDevices();
            });
            // Wait blocks the calling thread, and a fault inside the task is rethrown here wrapped
            // in an AggregateException.
            task.Wait();
            return task.Result;
        }
        #endregion
    }
}
