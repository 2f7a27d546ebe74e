// Stand-in for the vendor NetSDK client library (namespace DHNetSDK) used by the XSecurity device
// wrapper. No real recorder is reached: it is a simulated device. A test adds recorders to
// SimulatedDHDevices, logs in there for a session handle, and changes the recorder's own arrays;
// DHClient answers state queries for a session from those arrays. Only the members the program
// calls are here, plus the last-error lookup the wrapper's error methods read.
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;

namespace DHNetSDK
{
    /// <summary>One simulated recorder: its credentials and the state it reports.</summary>
    public class SimulatedDHDevice
    {
        public string Address;
        public int Port;
        public string User;
        public string Password;
        public int ProtocolVersion = 5;
        public byte[] AlarmIn = new byte[DHClient.DH_MAX_CHANNUM];
        public byte[] VideoLost = new byte[DHClient.DH_MAX_CHANNUM];
        public byte[] Shelter = new byte[16];
        /// <summary>One status byte per installed disk; its length is the number of disks.</summary>
        public byte[] DiskStatus = new byte[0];
    }

    /// <summary>Registry of simulated recorders and of the sessions open on them.</summary>
    public static class SimulatedDHDevices
    {
        internal static readonly ConcurrentDictionary<string, SimulatedDHDevice> Devices = new ConcurrentDictionary<string, SimulatedDHDevice>();
        internal static readonly ConcurrentDictionary<int, SimulatedDHDevice> Sessions = new ConcurrentDictionary<int, SimulatedDHDevice>();
        internal static readonly ConcurrentDictionary<int, bool> Listening = new ConcurrentDictionary<int, bool>();
        private static int lastHandle = 0;

        public static SimulatedDHDevice Add(string address, int port, string user, string password)
        {
            var device = new SimulatedDHDevice { Address = address, Port = port, User = user, Password = password };
            Devices[address + ":" + port] = device;
            return device;
        }

        /// <summary>Returns a new session handle, or -1 with the last error set.</summary>
        public static int Login(string address, int port, string user, string password)
        {
            if (!Devices.TryGetValue(address + ":" + port, out var device))
            {
                DHClient.LastError = DHClient.ERR_NO_DEVICE;
                return -1;
            }
            if (device.User != user || device.Password != password)
            {
                DHClient.LastError = DHClient.ERR_PASSWORD;
                return -1;
            }
            int handle = Interlocked.Increment(ref lastHandle);
            Sessions[handle] = device;
            DHClient.LastError = DHClient.ERR_NONE;
            return handle;
        }

        public static bool Logout(int loginId)
        {
            Listening.TryRemove(loginId, out _);
            return Sessions.TryRemove(loginId, out _);
        }

        public static bool IsListening(int loginId)
        {
            return Listening.ContainsKey(loginId);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_CLIENT_STATE_EX
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = DHClient.DH_MAX_CHANNUM)]
        public byte[] alarm;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = DHClient.DH_MAX_CHANNUM)]
        public byte[] videolost;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DH_DISK_STATE
    {
        public byte bStatus;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DH_HARDDISK_STATE
    {
        /// <summary>Number of disks installed; only that many stDisks entries are filled.</summary>
        public int dwDiskNum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = DHClient.DH_MAX_DISKNUM)]
        public DH_DISK_STATE[] stDisks;
    }

    public static class DHClient
    {
        public const int DH_MAX_CHANNUM = 32;
        public const int DH_MAX_DISKNUM = 16;

        public const int DH_DEVSTATE_PROTOCAL_VER = 1;
        public const int DH_DEVSTATE_COMM_ALARM = 2;
        public const int DH_DEVSTATE_SHELTER_ALARM = 3;
        public const int DH_DEVSTATE_DISK = 4;

        public const int ERR_NONE = 0;
        public const int ERR_NO_DEVICE = 1;
        public const int ERR_PASSWORD = 2;
        public const int ERR_INVALID_HANDLE = 3;
        public const int ERR_BUFFER_SMALL = 4;
        public const int ERR_UNSUPPORTED = 5;

        public static int LastError = ERR_NONE;

        public static int DHGetLastError()
        {
            return LastError;
        }

        public static string DHGetErrorText(int errorCode)
        {
            switch (errorCode)
            {
                case ERR_NONE: return "No error";
                case ERR_NO_DEVICE: return "Device not found";
                case ERR_PASSWORD: return "Wrong user or password";
                case ERR_INVALID_HANDLE: return "Invalid handle";
                case ERR_BUFFER_SMALL: return "Buffer too small";
                case ERR_UNSUPPORTED: return "Unsupported query";
                default: return "Unknown error";
            }
        }

        private static SimulatedDHDevice Session(int loginId)
        {
            if (SimulatedDHDevices.Sessions.TryGetValue(loginId, out var device))
            {
                return device;
            }
            LastError = ERR_INVALID_HANDLE;
            return null;
        }

        /// <summary>Writes the session's recorder state of the given type into pBuf.</summary>
        public static bool DHQueryDevState(int lLoginID, int nType, IntPtr pBuf, int nBufLen, ref int pRetLen, int waittime)
        {
            var device = Session(lLoginID);
            if (device == null)
            {
                return false;
            }

            int size;
            switch (nType)
            {
                case DH_DEVSTATE_PROTOCAL_VER:
                    size = sizeof(int);
                    if (nBufLen < size) break;
                    Marshal.WriteInt32(pBuf, device.ProtocolVersion);
                    pRetLen = size;
                    return true;
                case DH_DEVSTATE_COMM_ALARM:
                    size = Marshal.SizeOf(typeof(NET_CLIENT_STATE_EX));
                    if (nBufLen < size) break;
                    var client = new NET_CLIENT_STATE_EX { alarm = new byte[DH_MAX_CHANNUM], videolost = new byte[DH_MAX_CHANNUM] };
                    Array.Copy(device.AlarmIn, client.alarm, Math.Min(device.AlarmIn.Length, DH_MAX_CHANNUM));
                    Array.Copy(device.VideoLost, client.videolost, Math.Min(device.VideoLost.Length, DH_MAX_CHANNUM));
                    Marshal.StructureToPtr(client, pBuf, false);
                    pRetLen = size;
                    return true;
                case DH_DEVSTATE_SHELTER_ALARM:
                    size = device.Shelter.Length;
                    if (nBufLen < size) break;
                    Marshal.Copy(device.Shelter, 0, pBuf, size);
                    pRetLen = size;
                    return true;
                case DH_DEVSTATE_DISK:
                    size = Marshal.SizeOf(typeof(DH_HARDDISK_STATE));
                    if (nBufLen < size) break;
                    int count = Math.Min(device.DiskStatus.Length, DH_MAX_DISKNUM);
                    var disks = new DH_HARDDISK_STATE { dwDiskNum = count, stDisks = new DH_DISK_STATE[DH_MAX_DISKNUM] };
                    for (int i = 0; i < count; i++)
                    {
                        disks.stDisks[i].bStatus = device.DiskStatus[i];
                    }
                    Marshal.StructureToPtr(disks, pBuf, false);
                    pRetLen = size;
                    return true;
                default:
                    LastError = ERR_UNSUPPORTED;
                    return false;
            }

            LastError = ERR_BUFFER_SMALL;
            return false;
        }

        public static bool DHStartListen(int lLoginID)
        {
            if (Session(lLoginID) == null)
            {
                return false;
            }
            SimulatedDHDevices.Listening[lLoginID] = true;
            return true;
        }

        public static bool DHStartListenEx(int lLoginID)
        {
            return DHStartListen(lLoginID);
        }

        public static bool DHStopListen(int lLoginID)
        {
            if (Session(lLoginID) == null)
            {
                return false;
            }
            return SimulatedDHDevices.Listening.TryRemove(lLoginID, out _);
        }

        /// <summary>No download is ever started on the simulated recorder, so every handle is unknown.</summary>
        public static bool DHStopDownload(int lFileHandle)
        {
            LastError = ERR_INVALID_HANDLE;
            return false;
        }

        /// <summary>Closes every session; the registered recorders stay.</summary>
        public static void DHCleanup()
        {
            SimulatedDHDevices.Sessions.Clear();
            SimulatedDHDevices.Listening.Clear();
        }
    }
}
