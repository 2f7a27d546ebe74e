/*
 * Stand-in for the vendor's HCNetSDK recorder SDK used by the Fendator wrapper and the device
 * manager: a simulated device. Tests add SimulatedDevice entries to Devices and open a session with
 * Login, which checks the credentials and returns a new handle (or -1 and sets LastError). The
 * work-state query answers from the session's SimulatedDevice, alarm channels are kept per session,
 * and Cleanup drops all sessions and channels. Array sizes of the work-state struct are this
 * stand-in's own choice. Only the members the code calls, plus the test-facing registry.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;

namespace HCNetSDK
{
    public static class HCNetSDK
    {
        public const int DISK_SLOTS = 16;
        public const int CHANNEL_SLOTS = 64;
        public const int ALARM_IN_SLOTS = 32;

        /// <summary>Error codes this stand-in sets.</summary>
        public const int ERROR_NONE = 0, ERROR_BAD_CREDENTIALS = 1, ERROR_NO_DEVICE = 2, ERROR_BAD_HANDLE = 3;

        public class SimulatedDevice
        {
            public string Address;
            public int Port;
            public string User;
            public string Password;
            public uint[] DiskVolumes = new uint[DISK_SLOTS];
            public uint[] DiskStates = new uint[DISK_SLOTS];
            public byte[] ChannelSignal = new byte[CHANNEL_SLOTS];
            public byte[] AlarmInputs = new byte[ALARM_IN_SLOTS];
        }

        public static readonly ConcurrentBag<SimulatedDevice> Devices = new ConcurrentBag<SimulatedDevice>();
        public static readonly ConcurrentDictionary<int, SimulatedDevice> Sessions = new ConcurrentDictionary<int, SimulatedDevice>();
        public static readonly ConcurrentDictionary<int, int> AlarmChannels = new ConcurrentDictionary<int, int>();
        public static int LastError = ERROR_NONE;
        private static int nextHandle = 0;

        /// <summary>Test-facing login: a new session handle, or -1 with LastError set.</summary>
        public static int Login(string address, int port, string user, string password)
        {
            foreach (var device in Devices)
            {
                if (device.Address == address && device.Port == port)
                {
                    if (device.User != user || device.Password != password)
                    {
                        LastError = ERROR_BAD_CREDENTIALS;
                        return -1;
                    }
                    int handle = Interlocked.Increment(ref nextHandle);
                    Sessions[handle] = device;
                    LastError = ERROR_NONE;
                    return handle;
                }
            }
            LastError = ERROR_NO_DEVICE;
            return -1;
        }

        public static int NET_DVR_SetupAlarmChan_V30(int lUserID)
        {
            if (!Sessions.ContainsKey(lUserID))
            {
                LastError = ERROR_BAD_HANDLE;
                return -1;
            }
            int channel = Interlocked.Increment(ref nextHandle);
            AlarmChannels[channel] = lUserID;
            return channel;
        }

        public static bool NET_DVR_CloseAlarmChan_V30(int lAlarmHandle)
        {
            if (AlarmChannels.TryRemove(lAlarmHandle, out _)) return true;
            LastError = ERROR_BAD_HANDLE;
            return false;
        }

        /// <summary>No downloads are simulated, so every file handle is unknown.</summary>
        public static bool NET_DVR_StopGetFile(int lFileHandle)
        {
            LastError = ERROR_BAD_HANDLE;
            return false;
        }

        public static bool NET_DVR_Cleanup()
        {
            Sessions.Clear();
            AlarmChannels.Clear();
            return true;
        }

        public static bool NET_DVR_GetDVRWorkState_V30(int lUserID, IntPtr lpWorkState)
        {
            if (!Sessions.TryGetValue(lUserID, out var device))
            {
                LastError = ERROR_BAD_HANDLE;
                return false;
            }
            var state = new NET_DVR_WORKSTATE_V30
            {
                struHardDiskStatic = new DISK_STATE[DISK_SLOTS],
                struChanStatic = new CHANNEL_STATE[CHANNEL_SLOTS],
                byAlarmInStatic = (byte[])device.AlarmInputs.Clone()
            };
            for (int i = 0; i < DISK_SLOTS; i++)
            {
                state.struHardDiskStatic[i].dwVolume = device.DiskVolumes[i];
                state.struHardDiskStatic[i].dwHardDiskStatic = device.DiskStates[i];
            }
            for (int i = 0; i < CHANNEL_SLOTS; i++)
            {
                state.struChanStatic[i].bySignalStatic = device.ChannelSignal[i];
            }
            Marshal.StructureToPtr(state, lpWorkState, false);
            return true;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DISK_STATE
        {
            public uint dwVolume;
            public uint dwHardDiskStatic;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CHANNEL_STATE
        {
            public byte bySignalStatic;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_WORKSTATE_V30
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = DISK_SLOTS)]
            public DISK_STATE[] struHardDiskStatic;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = CHANNEL_SLOTS)]
            public CHANNEL_STATE[] struChanStatic;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ALARM_IN_SLOTS)]
            public byte[] byAlarmInStatic;
        }
    }
}
