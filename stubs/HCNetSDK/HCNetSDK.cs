/*
 * Stand-in for the vendor's HCNetSDK recorder SDK used by the Fendator and Hikvision wrappers and
 * the device manager: a simulated device. Tests add SimulatedDevice entries to Devices and open a
 * session with Login, which checks the credentials and returns a new handle (or -1 and sets
 * LastError, whose text GetErrorMessage gives). The work-state and time queries answer from the
 * session's SimulatedDevice, alarm channels are kept per session, Logout ends one session, and
 * Cleanup drops all sessions and channels. RaiseAlarm lets a test change an alarm input; every
 * session of that device with an open alarm channel then gets the inputs through the registered
 * alarm callback. Array sizes of the work-state struct are this stand-in's own choice. Only the
 * members the code calls, plus the test-facing registry.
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
        public const int ERROR_NONE = 0, ERROR_BAD_CREDENTIALS = 1, ERROR_NO_DEVICE = 2, ERROR_BAD_HANDLE = 3, ERROR_DEVICE_OFFLINE = 4;

        public class SimulatedDevice
        {
            public string Address;
            public int Port;
            public string User;
            public string Password;
            public bool Online = true;
            public uint[] DiskVolumes = new uint[DISK_SLOTS];
            public uint[] DiskStates = new uint[DISK_SLOTS];
            public byte[] ChannelSignal = new byte[CHANNEL_SLOTS];
            public byte[] AlarmInputs = new byte[ALARM_IN_SLOTS];
            /// <summary>How far the device's clock is from this machine's local clock.</summary>
            public TimeSpan ClockOffset = TimeSpan.Zero;
        }

        /// <summary>Receives the alarm-input state of a device for one session.</summary>
        public delegate void AlarmCallback(int lUserID, byte[] alarmInputs);

        public static readonly ConcurrentBag<SimulatedDevice> Devices = new ConcurrentBag<SimulatedDevice>();
        public static readonly ConcurrentDictionary<int, SimulatedDevice> Sessions = new ConcurrentDictionary<int, SimulatedDevice>();
        public static readonly ConcurrentDictionary<int, int> AlarmChannels = new ConcurrentDictionary<int, int>();
        public static int LastError = ERROR_NONE;
        public static AlarmCallback AlarmHandler;
        private static int nextHandle = 0;

        /// <summary>Test-facing login: a new session handle, or -1 with LastError set.</summary>
        public static int Login(string address, int port, string user, string password)
        {
            foreach (var device in Devices)
            {
                if (device.Address == address && device.Port == port)
                {
                    if (!device.Online)
                    {
                        LastError = ERROR_DEVICE_OFFLINE;
                        return -1;
                    }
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

        /// <summary>Ends the session and closes its alarm channels.</summary>
        public static bool Logout(int lUserID)
        {
            if (!Sessions.TryRemove(lUserID, out _))
            {
                LastError = ERROR_BAD_HANDLE;
                return false;
            }
            foreach (var channel in AlarmChannels)
            {
                if (channel.Value == lUserID) AlarmChannels.TryRemove(channel.Key, out _);
            }
            LastError = ERROR_NONE;
            return true;
        }

        /// <summary>The device's own clock: local time moved by its ClockOffset.</summary>
        public static bool GetDeviceTime(int lUserID, out DateTime deviceTime)
        {
            deviceTime = DateTime.MinValue;
            if (!Sessions.TryGetValue(lUserID, out var device))
            {
                LastError = ERROR_BAD_HANDLE;
                return false;
            }
            deviceTime = DateTime.Now + device.ClockOffset;
            return true;
        }

        public static int GetLastError()
        {
            return LastError;
        }

        public static string GetErrorMessage(int errorCode)
        {
            switch (errorCode)
            {
                case ERROR_NONE: return "No error";
                case ERROR_BAD_CREDENTIALS: return "User name or password is wrong";
                case ERROR_NO_DEVICE: return "No device answers at this address and port";
                case ERROR_BAD_HANDLE: return "Unknown session or handle";
                case ERROR_DEVICE_OFFLINE: return "Device offline, the login timed out";
                default: return "Unknown error";
            }
        }

        /// <summary>Keeps the one callback that alarms are delivered to.</summary>
        public static bool SetAlarmCallback(AlarmCallback callback)
        {
            AlarmHandler = callback;
            return true;
        }

        /// <summary>
        /// Test-facing: sets one alarm input of the device, then hands the device's inputs to the
        /// callback once for every session of it that has an alarm channel open.
        /// </summary>
        public static void RaiseAlarm(SimulatedDevice device, int alarmInput, bool active)
        {
            device.AlarmInputs[alarmInput] = (byte)(active ? 1 : 0);
            foreach (var channel in AlarmChannels)
            {
                if (Sessions.TryGetValue(channel.Value, out var owner) && owner == device)
                {
                    AlarmHandler?.Invoke(channel.Value, (byte[])device.AlarmInputs.Clone());
                }
            }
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
