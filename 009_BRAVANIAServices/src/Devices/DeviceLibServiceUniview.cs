/*
 * Routes service operations for a Uniview device through SDKWrapperUniview, building one wrapper
 * per call and disposing it in a using block before the method returns. The connection, alarm and
 * stream-key methods return false for a null Device without creating a wrapper; the rest hand
 * Device straight to a new wrapper. Connect forwards the app key and secret key, and
 * ConnectSqsVideoDownload offers a second connection path that is reachable only through this
 * concrete type. SetAllCallbacks registers three NetDEV SDK delegates: alarm messages, exceptions
 * and structured alarm messages.
 */
using DeviceLib;
using DeviceLib.Uniview;
using System;
using System.Threading.Tasks;
using static UNVSDK.UNNetSDKCS;

namespace BRAVANIA.Services.Devices
{
    public class DeviceLibServiceUniview : DeviceLibServiceBase
    {
        /// <summary>
        /// Typed as the base Device. DownloadVideoAsync and GetDownloadProgress cast it with 'as
        /// UniviewDevice', so any other subtype reaches those wrappers as null.
        /// </summary>
        public override Device Device { get; set; }
        public DeviceLibServiceUniview() { }
        public DeviceLibServiceUniview(UniviewDevice device) {
            Device = device;
        }

        /// <summary>
        /// Both keys, null by default, go to the wrapper exactly as given.
        /// </summary>
        public override bool Connect(string anAppKey = null, string aSecretKey = null)
        {
            if (Device == null)
            {
                return false;
            }

            using (SDKWrapperUniview wrapper = new SDKWrapperUniview(Device))
            {
                return wrapper.Connect(anAppKey, aSecretKey);
            }
        }

        /// <summary>
        /// Not an override, so it can only be called through a DeviceLibServiceUniview reference.
        /// It follows the same pattern as Connect but calls the wrapper's ConnectSqsVideoDownload
        /// with the same key arguments.
        /// </summary>
        public bool ConnectSqsVideoDownload(string anAppKey = null, string aSecretKey = null)
        {
            if (Device == null)
            {
                return false;
            }

            using (SDKWrapperUniview wrapper = new SDKWrapperUniview(Device))
            {
                return wrapper.ConnectSqsVideoDownload(anAppKey, aSecretKey);
            }
        }

        public override bool Disconnect()
        {
            if(Device == null)
            {
                return false;
            }

            using (SDKWrapperUniview wrapper = new SDKWrapperUniview(Device))
            {
                return wrapper.Disconnect();
            }
        }

        public override bool CheckConnectivity()
        {
            if(Device == null)
            {
                return false;
            }

            using (SDKWrapperUniview wrapper = new SDKWrapperUniview(Device))
            {
                return wrapper.CheckConnectivity();
            }
        }

        public override bool Arm()
        {
            if(Device == null)
            {
                return false;
            }

            using (SDKWrapperUniview wrapper = new SDKWrapperUniview(Device))
            {
                return wrapper.Arm();
            }
        }

        public override bool Disarm()
        {
            if(Device == null)
            {
                return false;
            }

            using (SDKWrapperUniview wrapper = new SDKWrapperUniview(Device))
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

            using (SDKWrapperUniview wrapper = new SDKWrapperUniview(Device))
            {
                return wrapper.SetStreamKey(aStreamKey);
            }
        }

        /// <summary>
        /// The caller's address, port, user, password, RTSP port, id and manual flag are passed to
        /// the wrapper unchanged; Device is used only to construct it.
        /// </summary>
        public override void Reset(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId, bool isManually)
        {
            using (SDKWrapperUniview wrapper = new SDKWrapperUniview(Device))
            {
                wrapper.Reset(anAddress, aPort, anUser, aPassword, aRtspPort, deviceId, isManually);
            }
        }

        /// <summary>
        /// The handle, file path and sender reach the wrapper untouched, and its boolean is
        /// returned as is.
        /// </summary>
        public override bool StopDownload(long aFileHandle, string filepath, string sender)
        {
            using (SDKWrapperUniview wrapper = new SDKWrapperUniview(Device))
            {
                return wrapper.StopDownload(aFileHandle, filepath, sender);
            }
        }

        /// <summary>
        /// UTC_DST defaults to true when omitted and goes to the wrapper unchanged.
        /// </summary>
        public override DateTime GetCurrentTimeFromSDK(bool UTC_DST = true)
        {
            using (SDKWrapperUniview wrapper = new SDKWrapperUniview(Device))
            {
                return wrapper.GetCurrentTimeFromSDK(UTC_DST);
            }
        }

        public override DateTime GetLatestRecordedTimeAvailable(int aChannel)
        {
            using (SDKWrapperUniview wrapper = new SDKWrapperUniview(Device))
            {
                return wrapper.GetLatestRecordedTimeAvailable(aChannel);
            }
        }
        /// <summary>
        /// Device is passed again as an argument, together with a newly generated GUID string, so
        /// every notification carries its own identifier.
        /// </summary>
        public override void InformOfChangeAlarmInputs()
        {
            using (SDKWrapperUniview wrapper = new SDKWrapperUniview(Device))
            {
                wrapper.InformOfChangeAlarmInputs(Device, Guid.NewGuid().ToString());
            }
        }

        public override DateTime GetCurrentTime(bool UTC_DST)
        {
            using (SDKWrapperUniview wrapper = new SDKWrapperUniview(Device))
            {
                return wrapper.GetCurrentTime(UTC_DST);
            }
        }

        /// <summary>
        /// All eleven arguments are forwarded in order to the wrapper's own DownloadVideoAsync.
        /// </summary>
        public override async Task<Tuple<long, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, string alarmUniqueId, string logPrefix, bool aWaitForVideo = false)
        {
            using (SDKWrapperUniview wrapper = new SDKWrapperUniview(Device as UniviewDevice))
            {
                // The await inside the using keeps the wrapper undisposed until the download task
                // finishes, and ConfigureAwait(false) avoids resuming on the caller's context.
                return await wrapper.DownloadVideoAsync(aChannel, aStartTime, aStopTime, aFilePath, anAddExtension, aDownloadAsyncWaiting, aRtspPort,  aPageBit, alarmUniqueId,logPrefix, aWaitForVideo).ConfigureAwait(false);
            }
        }

        public override int GetDownloadProgress(long aDownloadId, DateTime startTime, DateTime endTime, string logPrefix, string alarmUniqueID = "")
        {
            using (SDKWrapperUniview wrapper = new SDKWrapperUniview(Device as UniviewDevice))
            {
                return wrapper.GetDownloadProgress(aDownloadId, startTime, endTime, logPrefix, alarmUniqueID);
            }
        }

        /// <summary>
        /// Returns nothing, so the outcome of the disk check is not reported back through this
        /// method.
        /// </summary>
        public override void CheckDiskStatus()
        {
            using (SDKWrapperUniview wrapper = new SDKWrapperUniview(Device))
            {
                wrapper.CheckDiskStatus();
            }
        }

        /// <summary>
        /// Takes the Uniview SDK's three NETDEV delegate types. The wrapper that registers them is
        /// disposed as soon as registration returns, and its boolean is passed back.
        /// </summary>
        public override bool SetAllCallbacks(NETDEV_AlarmMessCallBack_PF_V30 alarmCallback, NETDEV_ExceptionCallBack_PF exceptionCallback, NETDEV_StructAlarmMessCallBack_PF structAlarmCallback)
        {
            using (SDKWrapperUniview wrapper = new SDKWrapperUniview(Device))
            {
                return wrapper.SetAllCallbacks(alarmCallback, exceptionCallback, structAlarmCallback);
            }
        }
    }

}
