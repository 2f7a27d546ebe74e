/*
 * Device model for Hikvision recorders: a 32-bit login handle and the alarm channel that
 * SDKWrapperHikvision.Arm opens (-1 while none is open). The SDK has one alarm callback for all
 * sessions, so logged-in devices are kept by login handle in LoggedIn and OnAlarm hands each alarm
 * to the device of that session, which compares it with its alarm-input status and raises
 * AlarmEvent with the changes, if there are any.
 */
using System;
using System.Collections.Concurrent;
using DeviceLib;

namespace BRAVANIA.DeviceLib.Hikvision
{
    public class HikvisionDevice : DeviceX32
    {
        public int alarmChannelID = -1;

        /// <summary>
        /// Logged-in devices by login handle; SDKWrapperHikvision adds them on Connect and removes
        /// them on Disconnect.
        /// </summary>
        public static readonly ConcurrentDictionary<int, HikvisionDevice> LoggedIn = new ConcurrentDictionary<int, HikvisionDevice>();

        public HikvisionDevice(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId)
            : base(anAddress, aPort, anUser, aPassword, aRtspPort)
        {
            SetVendor(DeviceVendor.HIKVISION);
            DeviceId = deviceId;
        }

        /// <summary>
        /// The alarm callback SDKWrapperHikvision registers; alarms for unknown handles are dropped.
        /// </summary>
        public static void OnAlarm(int lUserID, byte[] alarmInputs)
        {
            if (LoggedIn.TryGetValue(lUserID, out var device))
            {
                device.LastAlarmCallbackUtc = DateTime.UtcNow;
                device.UpdateAlarmInputs(alarmInputs, Guid.NewGuid().ToString());
            }
        }

        /// <summary>
        /// Stores the inputs as the new alarm-input status and raises AlarmEvent with what changed.
        /// With no status yet, every input counts as having been off.
        /// </summary>
        public void UpdateAlarmInputs(byte[] alarmInputs, string alarmUniqueId)
        {
            var changeset = CalculateChangeset(theAlarmInStatus ?? new byte[alarmInputs.Length], alarmInputs, 0);
            theAlarmInStatus = alarmInputs;
            if (changeset.Count > 0) RaiseAlarmEvent(changeset, alarmUniqueId, LoginId);
        }
    }
}
