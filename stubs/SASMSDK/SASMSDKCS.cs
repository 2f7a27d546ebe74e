/*
 * Stand-in for the FendatorSmart (SASM) recorder SDK wrapper SASMSDK.SASMSDKCS, used by the device
 * manager and SDKWrapperFendatorSmart: a simulated device. Tests add SimulatedDevice entries to
 * Devices; NET_SDK_Login checks the credentials and returns a new session handle (or -1 and sets
 * the last error, whose text NET_SDK_GetErrorMsg gives). Time, online state, disk state, recordings
 * and downloads are answered from the session's SimulatedDevice. The registered message and
 * exception callbacks are kept, and a test raises them through RaiseAlarmMessage and
 * RaiseException. Command, exception and error numbers are this stand-in's own choice. Only the
 * members the code calls, plus the test-facing registry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace SASMSDK
{
    public static class SASMSDKCS
    {
        /// <summary>Error codes this stand-in sets.</summary>
        public const int ERROR_NONE = 0, ERROR_NO_DEVICE = 1, ERROR_WRONG_PASSWORD = 2, ERROR_DEVICE_OFFLINE = 3,
            ERROR_BAD_HANDLE = 4, ERROR_NO_RECORD = 5;

        /// <summary>lCommand values of the message callback; the buffer holds one status byte per input, channel or disk.</summary>
        public const int COMM_ALARM_INPUT = 1, COMM_MOTION_DETECTION = 2, COMM_VIDEO_LOSS = 3, COMM_DISK_ERROR = 4;

        /// <summary>dwType values of the exception callback.</summary>
        public const uint EXCEPTION_DISCONNECTED = 1, EXCEPTION_RECONNECTED = 2;

        public delegate void NET_MESSAGE_CALLBACK_EX(int lCommand, int lUserID, IntPtr pBuf, uint dwBufLen, IntPtr pUser);
        public delegate void EXCEPTION_CALLBACK(uint dwType, int lUserID, int lHandle, IntPtr pUser);

        public class SimulatedDevice
        {
            public string Address;
            public int Port;
            public string User;
            public string Password;
            public bool Online = true;
            /// <summary>The device clock is the local clock plus this offset.</summary>
            public TimeSpan ClockOffset = TimeSpan.Zero;
            /// <summary>One byte per disk, 1 meaning the disk is in error.</summary>
            public byte[] DiskErrors = new byte[0];
            /// <summary>Channel -> end of the latest recording on it.</summary>
            public ConcurrentDictionary<int, DateTime> LatestRecord = new ConcurrentDictionary<int, DateTime>();
            /// <summary>Bytes a download writes to the destination file.</summary>
            public byte[] RecordingData = new byte[0];
        }

        public static readonly ConcurrentBag<SimulatedDevice> Devices = new ConcurrentBag<SimulatedDevice>();
        public static readonly ConcurrentDictionary<int, SimulatedDevice> Sessions = new ConcurrentDictionary<int, SimulatedDevice>();
        /// <summary>Alarm channel handle -> session handle.</summary>
        public static readonly ConcurrentDictionary<int, int> AlarmChannels = new ConcurrentDictionary<int, int>();
        /// <summary>Download handle -> progress in percent.</summary>
        public static readonly ConcurrentDictionary<int, int> Downloads = new ConcurrentDictionary<int, int>();
        public static bool Initialized { get; private set; }
        public static string Nat2Address { get; private set; }
        public static int Nat2Port { get; private set; }
        public static string LogDirectory { get; private set; }
        private static int lastError = ERROR_NONE;
        private static int nextHandle = 0;
        private static NET_MESSAGE_CALLBACK_EX messageCallback;
        private static IntPtr messageUser;
        private static EXCEPTION_CALLBACK exceptionCallback;
        private static IntPtr exceptionUser;

        private static readonly Dictionary<int, string> ErrorTexts = new Dictionary<int, string>
        {
            { ERROR_NONE, "No error" },
            { ERROR_NO_DEVICE, "No device at this address and port" },
            { ERROR_WRONG_PASSWORD, "Wrong user name or password" },
            { ERROR_DEVICE_OFFLINE, "Device offline" },
            { ERROR_BAD_HANDLE, "Invalid handle" },
            { ERROR_NO_RECORD, "No recording in the requested range" },
        };

        public static bool NET_SDK_Init()
        {
            Initialized = true;
            return true;
        }

        public static bool NET_SDK_SetNat2Addr(string sServerAddr, int wPort)
        {
            Nat2Address = sServerAddr;
            Nat2Port = wPort;
            return true;
        }

        public static bool NET_SDK_SetLogToFile(bool bLogEnable, string strLogDir, bool bAutoDel, int logLevel)
        {
            LogDirectory = bLogEnable ? strLogDir : null;
            return true;
        }

        /// <summary>Drops every session, alarm channel, download and callback.</summary>
        public static bool NET_SDK_Cleanup()
        {
            Sessions.Clear();
            AlarmChannels.Clear();
            Downloads.Clear();
            messageCallback = null;
            exceptionCallback = null;
            Initialized = false;
            return true;
        }

        /// <summary>A new session handle, or -1 with the last error set.</summary>
        public static int NET_SDK_Login(string sDVRIP, int wDVRPort, string sUserName, string sPassword)
        {
            foreach (var device in Devices)
            {
                if (device.Address == sDVRIP && device.Port == wDVRPort)
                {
                    if (!device.Online) return Fail(ERROR_DEVICE_OFFLINE, -1);
                    if (device.User != sUserName || device.Password != sPassword) return Fail(ERROR_WRONG_PASSWORD, -1);
                    int handle = Interlocked.Increment(ref nextHandle);
                    Sessions[handle] = device;
                    lastError = ERROR_NONE;
                    return handle;
                }
            }
            return Fail(ERROR_NO_DEVICE, -1);
        }

        public static bool NET_SDK_Logout(int lUserID)
        {
            if (!Sessions.TryRemove(lUserID, out _)) return Fail(ERROR_BAD_HANDLE, false);
            foreach (var channel in AlarmChannels)
            {
                if (channel.Value == lUserID) AlarmChannels.TryRemove(channel.Key, out _);
            }
            lastError = ERROR_NONE;
            return true;
        }

        public static int NET_SDK_GetLastError()
        {
            return lastError;
        }

        public static string NET_SDK_GetErrorMsg(int errorCode)
        {
            return ErrorTexts.TryGetValue(errorCode, out var text) ? text : "Unknown error";
        }

        /// <summary>True while the session is open and its device online.</summary>
        public static bool NET_SDK_GetDeviceOnline(int lUserID)
        {
            if (!TryGetOnlineDevice(lUserID, out _)) return false;
            lastError = ERROR_NONE;
            return true;
        }

        public static bool NET_SDK_GetDeviceTime(int lUserID, out DateTime deviceTime)
        {
            deviceTime = DateTime.MinValue;
            if (!TryGetOnlineDevice(lUserID, out var device)) return false;
            deviceTime = DateTime.Now + device.ClockOffset;
            lastError = ERROR_NONE;
            return true;
        }

        /// <summary>A copy of the device's disk error bytes.</summary>
        public static bool NET_SDK_GetDiskState(int lUserID, out byte[] diskErrors)
        {
            diskErrors = null;
            if (!TryGetOnlineDevice(lUserID, out var device)) return false;
            diskErrors = (byte[])device.DiskErrors.Clone();
            lastError = ERROR_NONE;
            return true;
        }

        public static bool NET_SDK_GetLatestRecordTime(int lUserID, int lChannel, out DateTime recordTime)
        {
            recordTime = DateTime.MinValue;
            if (!TryGetOnlineDevice(lUserID, out var device)) return false;
            if (!device.LatestRecord.TryGetValue(lChannel, out recordTime)) return Fail(ERROR_NO_RECORD, false);
            lastError = ERROR_NONE;
            return true;
        }

        /// <summary>
        /// Writes the device's RecordingData to sSavedFileName when the channel has a recording
        /// reaching startTime, and returns a download handle at 100 percent; otherwise -1.
        /// </summary>
        public static int NET_SDK_GetFileByTime(int lUserID, int lChannel, DateTime startTime, DateTime stopTime, string sSavedFileName)
        {
            if (!TryGetOnlineDevice(lUserID, out var device)) return -1;
            if (!device.LatestRecord.TryGetValue(lChannel, out var latest) || latest < startTime) return Fail(ERROR_NO_RECORD, -1);
            File.WriteAllBytes(sSavedFileName, device.RecordingData);
            int handle = Interlocked.Increment(ref nextHandle);
            Downloads[handle] = 100;
            lastError = ERROR_NONE;
            return handle;
        }

        /// <summary>Progress in percent, or -1 for an unknown handle.</summary>
        public static int NET_SDK_GetDownloadPos(int lFileHandle)
        {
            return Downloads.TryGetValue(lFileHandle, out var pos) ? pos : Fail(ERROR_BAD_HANDLE, -1);
        }

        public static bool NET_SDK_StopGetFile(int lFileHandle)
        {
            return Downloads.TryRemove(lFileHandle, out _) || Fail(ERROR_BAD_HANDLE, false);
        }

        /// <summary>A new alarm channel handle for the session, or -1.</summary>
        public static int NET_SDK_SetupAlarmChan(int lUserID)
        {
            if (!TryGetOnlineDevice(lUserID, out _)) return -1;
            int handle = Interlocked.Increment(ref nextHandle);
            AlarmChannels[handle] = lUserID;
            lastError = ERROR_NONE;
            return handle;
        }

        public static bool NET_SDK_CloseAlarmChan(int lAlarmHandle)
        {
            return AlarmChannels.TryRemove(lAlarmHandle, out _) || Fail(ERROR_BAD_HANDLE, false);
        }

        public static bool NET_SDK_SetDVRMessageCallBack(NET_MESSAGE_CALLBACK_EX fMessageCallBack, IntPtr pUser)
        {
            messageCallback = fMessageCallBack;
            messageUser = pUser;
            return true;
        }

        public static bool NET_SDK_SetExceptionCallBack(EXCEPTION_CALLBACK fExceptionCallBack, IntPtr pUser)
        {
            exceptionCallback = fExceptionCallBack;
            exceptionUser = pUser;
            return true;
        }

        /// <summary>
        /// Test-facing: hands the payload to the registered message callback as an unmanaged
        /// buffer. False when no callback is registered.
        /// </summary>
        public static bool RaiseAlarmMessage(int lUserID, int lCommand, byte[] payload)
        {
            var callback = messageCallback;
            if (callback == null) return false;
            IntPtr buffer = Marshal.AllocHGlobal(Math.Max(payload.Length, 1));
            try
            {
                Marshal.Copy(payload, 0, buffer, payload.Length);
                callback(lCommand, lUserID, buffer, (uint)payload.Length, messageUser);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return true;
        }

        /// <summary>Test-facing: calls the registered exception callback. False when none is registered.</summary>
        public static bool RaiseException(int lUserID, uint dwType, int lHandle = 0)
        {
            var callback = exceptionCallback;
            if (callback == null) return false;
            callback(dwType, lUserID, lHandle, exceptionUser);
            return true;
        }

        private static bool TryGetOnlineDevice(int lUserID, out SimulatedDevice device)
        {
            if (!Sessions.TryGetValue(lUserID, out device)) return Fail(ERROR_BAD_HANDLE, false);
            if (!device.Online) return Fail(ERROR_DEVICE_OFFLINE, false);
            return true;
        }

        private static T Fail<T>(int errorCode, T result)
        {
            lastError = errorCode;
            return result;
        }
    }
}
