/*
 * Device model for Fendator recorders: a 32-bit login handle, the alarm channel that
 * SDKWrapperFendator.Arm opens (-1 while none is open) and the idle timers Arm creates. When a
 * timer fires, its callback clears the matching status array (for an alarm-input timer only the
 * input given as state) and raises the matching Device event with the changes, if there are any.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DeviceLib.Events;

namespace DeviceLib.Fendator
{
    public class FendatorDevice : DeviceX32
    {
        public int alarmChannelID = -1;
        public Timer[] theAlarmInTimers;
        public Timer theDiskErrorTimer;
        public Timer theChannelVLossTimer;
        public Timer theChannelVMaskingTimer;
        public Timer theChannelMDTimer;

        public FendatorDevice()
        {
            DevVendor = DeviceVendor.FENDATOR;
        }

        /// <summary>
        /// State is the alarm-input index the timer was created with.
        /// </summary>
        public void AlarmInTimerCallback(object state)
        {
            int aNum = (int)state;
            if (theAlarmInStatus == null || aNum >= theAlarmInStatus.Length) return;

            byte[] cleared = (byte[])theAlarmInStatus.Clone();
            cleared[aNum] = 0;
            var changeset = CalculateChangeset(theAlarmInStatus, cleared, 0);
            theAlarmInStatus = cleared;
            if (changeset.Count > 0) RaiseAlarmEvent(changeset, Guid.NewGuid().ToString(), LoginId);
        }

        public void DiskErrorTimerCallback(object state)
        {
            var changeset = ClearStatus(ref theDiskErrorStatus);
            if (changeset.Count > 0) RaiseHardDiskEvent(HardDiskEventArgs.HardDiskEvent.ERR_OFF, changeset, LoginId);
        }

        public void ChannelVLossTimerCallback(object state)
        {
            var changeset = ClearStatus(ref theChannelVLossStatus);
            if (changeset.Count > 0) RaiseVideoLossEvent(changeset, LoginId);
        }

        public void ChannelVMaskingTimerCallback(object state)
        {
            var changeset = ClearStatus(ref theChannelVMaskingStatus);
            if (changeset.Count > 0) RaiseVideoMaskingEvent(changeset, Guid.NewGuid().ToString(), LoginId);
        }

        public void ChannelMDTimerCallback(object state)
        {
            var changeset = ClearStatus(ref theChannelMDStatus);
            if (changeset.Count > 0) RaiseVideoMotionDetectionEvent(changeset, Guid.NewGuid().ToString(), LoginId);
        }

        /// <summary>
        /// Replaces the array with an all-zero one of the same length and returns what changed; a
        /// null array stays null and gives no changes.
        /// </summary>
        private List<Tuple<int, bool, int>> ClearStatus(ref byte[] status)
        {
            if (status == null) return new List<Tuple<int, bool, int>>();

            byte[] cleared = new byte[status.Length];
            var changeset = CalculateChangeset(status, cleared, 0);
            status = cleared;
            return changeset;
        }
    }
}
