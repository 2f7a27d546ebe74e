/*
 * Forwards each device operation to a Hikvision SDK wrapper built around the current Device. Every
 * method first checks Device; if it is null, the call returns a neutral value (false, null,
 * DateTime.MinValue or 0) or does nothing, and no wrapper is created. Otherwise a fresh
 * SDKWrapperHikvision is constructed for that one call. The using block disposes the wrapper
 * before the result reaches the caller, so this class holds nothing open between calls. Device
 * must be set, by the constructor or the setter, before any operation does more than return its
 * null-case value.
 */
using DeviceLib;
using BRAVANIA.DeviceLib.Hikvision;
using System;
using System.Threading.Tasks;

namespace BRAVANIA.Services.Devices
{
    public class DeviceLibServiceHikvision : DeviceLibServiceBase
    {
        /// <summary>
        /// Leaves Device null, so every operation takes its null branch until the property is
        /// assigned.
        /// </summary>
        public DeviceLibServiceHikvision() { }
        /// <summary>
        /// Stores the given device; passing null gives the same state as the parameterless
        /// constructor.
        /// </summary>
        public DeviceLibServiceHikvision(Device device) {
            Device = device;
        }

        /// <summary>
        /// Each method reads this at the start of the call, so reassigning it sends all later
        /// operations to the new device without building a new service.
        /// </summary>
        public override Device Device { get; set; }
        public override bool Arm()
        {
            if(Device == null)
            {
                return false;
            }

            using (SDKWrapperHikvision wrapper = new SDKWrapperHikvision(Device))
            {
                return wrapper.Arm();
            }
        }

        public override bool CheckConnectivity()
        {
            if (Device == null)
            {
                return false;
            }

            using (SDKWrapperHikvision wrapper = new SDKWrapperHikvision(Device))
            {
                return wrapper.CheckConnectivity();
            }
        }

        /// <summary>
        /// Returns nothing, so whatever the wrapper finds about the disks is not passed back
        /// through this method.
        /// </summary>
        public override void CheckDiskStatus()
        {
            if (Device == null)
            {
                return;
            }

            using (SDKWrapperHikvision wrapper = new SDKWrapperHikvision(Device))
            {
                 wrapper.CheckDiskStatus();
            }
        }

        /// <summary>
        /// Both key arguments are ignored: the wrapper always receives null for each, whatever the
        /// caller passes.
        /// </summary>
        public override bool Connect(string anAppKey = null, string aSecretKey = null)
        {
            if (Device == null)
            {
                return false;
            }

            using (SDKWrapperHikvision wrapper = new SDKWrapperHikvision(Device))
            {
                return wrapper.Connect(null, null);
            }
        }

        public override bool Disarm()
        {
            if (Device == null)
            {
                return false;
            }

            using (SDKWrapperHikvision wrapper = new SDKWrapperHikvision(Device))
            {
                return wrapper.Disarm();
            }
        }

        public override bool Disconnect()
        {
            if (Device == null)
            {
                return false;
            }

            using (SDKWrapperHikvision wrapper = new SDKWrapperHikvision(Device))
            {
                return wrapper.Disconnect();
            }
        }

        /// <summary>
        /// All eleven arguments are handed to the wrapper unchanged, in the same order.
        /// </summary>
        public override async Task<Tuple<long, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, string alarmUniqueID, string logPrefix, bool aWaitForVideo = false)
        {
            if (Device == null)
            {
                // Because the method is async, this null becomes the result of a completed task,
                // so an awaiting caller gets null rather than a tuple.
                return null;
            }

            using (SDKWrapperHikvision wrapper = new SDKWrapperHikvision(Device))
            {
                // The await sits inside the using block, so the wrapper is disposed only after the
                // download task has finished. ConfigureAwait(false) lets that continuation run
                // without returning to the caller's synchronization context.
                return await wrapper
                    .DownloadVideoAsync(aChannel, aStartTime, aStopTime, aFilePath, anAddExtension, aDownloadAsyncWaiting, aRtspPort, aPageBit, alarmUniqueID, logPrefix, aWaitForVideo)
                    .ConfigureAwait(false);
            }
        }

        public override DateTime GetCurrentTime(bool UTC_DST)
        {
            if (Device == null)
            {
                // DateTime.MinValue is the no-device answer, shared with GetCurrentTimeFromSDK and
                // GetLatestRecordedTimeAvailable.
                return DateTime.MinValue;
            }

            using (SDKWrapperHikvision wrapper = new SDKWrapperHikvision(Device))
            {
                return wrapper.GetCurrentTime(UTC_DST);
            }
        }

        /// <summary>
        /// Unlike GetCurrentTime, UTC_DST defaults to true here when the caller omits it.
        /// </summary>
        public override DateTime GetCurrentTimeFromSDK(bool UTC_DST = true)
        {
            if (Device == null)
            {
                return DateTime.MinValue;
            }

            using (SDKWrapperHikvision wrapper = new SDKWrapperHikvision(Device))
            {
                return wrapper.GetCurrentTimeFromSDK(UTC_DST);
            }
        }

        public override int GetDownloadProgress(long aDownloadId, DateTime startTime, DateTime endTime, string logPrefix, string alarmUniqueID = "")
        {
            if (Device == null)
            {
                // A progress of 0 is the answer when no device is set.
                return 0;
            }

            using (SDKWrapperHikvision wrapper = new SDKWrapperHikvision(Device))
            {
                return wrapper.GetDownloadProgress(aDownloadId, startTime, endTime, logPrefix, alarmUniqueID);
            }
        }

        public override DateTime GetLatestRecordedTimeAvailable(int aChannel)
        {
            if (Device == null)
            {
                return DateTime.MinValue;
            }

            using (SDKWrapperHikvision wrapper = new SDKWrapperHikvision(Device))
            {
                return wrapper.GetLatestRecordedTimeAvailable(aChannel);
            }
        }

        public override void InformOfChangeAlarmInputs()
        {
            if(Device == null)
            {
                return;
            }

            using (SDKWrapperHikvision wrapper = new SDKWrapperHikvision(Device))
            {
                // The wrapper receives Device again as an argument, together with a newly
                // generated GUID string, so each call carries its own identifier.
                wrapper.InformOfChangeAlarmInputs(Device, Guid.NewGuid().ToString());
            }
        }

        public override void Reset(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId, bool isManually)
        {
            if (Device == null)
            {
                return;
            }

            // The address, port, user, password, RTSP port, id and manual flag come from the
            // arguments, not from Device, and are handed to the wrapper unchanged.
            using (SDKWrapperHikvision wrapper = new SDKWrapperHikvision(Device))
            {
                    wrapper.Reset(anAddress, aPort, anUser, aPassword, aRtspPort, deviceId, isManually);
            }
        }

        public override bool SetStreamKey(string aStreamKey)
        {
            if (Device == null)
            {
                return false;
            }

            using (SDKWrapperHikvision wrapper = new SDKWrapperHikvision(Device))
            {
                return wrapper.SetStreamKey(aStreamKey);
            }
        }

        public override bool StopDownload(long aFileHandle, string filepath, string sender)
        {
            if (Device == null)
            {
                return false;
            }

            using (SDKWrapperHikvision wrapper = new SDKWrapperHikvision(Device))
            {
                // The handle, file path and sender pass through untouched, and the wrapper's
                // boolean is returned as is.
                return wrapper.StopDownload(aFileHandle, filepath, sender);
            }
            
        }
    }
}
