/*
 * Stand-in for the Uniview NetDEV SDK wrapper (UNVSDK.UNNetSDKCS) used by the device manager and
 * the Uniview wrapper: a simulated device. Tests add SimulatedDevice entries to Devices; Login
 * checks the credentials and returns a new session handle (or IntPtr.Zero and sets the last error,
 * whose text GetErrorText gives). Time, online state, alarm inputs, disks and recordings are
 * answered from the session's SimulatedDevice; a download writes a file for the recorded part of
 * the range. The callbacks the code registers are kept, and a test fires them with RaiseAlarm,
 * RaiseException and RaiseStructAlarm. Struct fields, alarm and exception type values and error
 * codes are this stand-in's own choice. Only the members the code calls, plus the test-facing
 * registry.
 * A simulated cloud account (CloudAccounts: user, password and its devices with name, serial and
 * online state) answers the cloud login, the list of its devices and the login to one of them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace UNVSDK
{
    public static class UNNetSDKCS
    {
        /// <summary>Error codes this stand-in sets.</summary>
        public const int ERROR_NONE = 0, ERROR_BAD_CREDENTIALS = 1, ERROR_NO_DEVICE = 2, ERROR_BAD_HANDLE = 3, ERROR_NO_RECORD = 4, ERROR_DEVICE_OFFLINE = 5;

        /// <summary>Report type of an alarm in NETDEV_REPORT_INFO_S.</summary>
        public const int REPORT_TYPE_ALARM = 0;

        /// <summary>Alarm types of NETDEV_ALARM_INFO_S.dwAlarmType.</summary>
        public const int ALARM_TYPE_INPUT = 1, ALARM_TYPE_MOTION = 2, ALARM_TYPE_VIDEO_LOSS = 3, ALARM_TYPE_DISK_ERROR = 4;

        /// <summary>Alarm types of NETDEV_STRUCT_ALARM_INFO_S.dwAlarmType.</summary>
        public const int STRUCT_ALARM_LINE_CROSSING = 1, STRUCT_ALARM_INTRUSION = 2, STRUCT_ALARM_ENTER_REGION = 3, STRUCT_ALARM_EXIT_REGION = 4;

        /// <summary>Exception types passed to NETDEV_ExceptionCallBack_PF.</summary>
        public const int EXCEPTION_OFFLINE = 1, EXCEPTION_RECONNECTED = 2;

        public class SimulatedDevice
        {
            public string Address;
            public int Port;
            public string User;
            public string Password;
            public bool Online = true;
            /// <summary>The device's UTC clock and its time zone offset.</summary>
            public Func<DateTime> Clock = () => DateTime.UtcNow;
            public int TimeZoneSeconds;
            public int Channels = 4;
            public byte[] AlarmInputs = new byte[4];
            /// <summary>One byte per disk, 1 = error.</summary>
            public byte[] DiskErrors = new byte[1];
            /// <summary>Recorded ranges, in device local time, per channel.</summary>
            public ConcurrentDictionary<int, List<Tuple<DateTime, DateTime>>> Recordings = new ConcurrentDictionary<int, List<Tuple<DateTime, DateTime>>>();
        }

        public static readonly ConcurrentBag<SimulatedDevice> Devices = new ConcurrentBag<SimulatedDevice>();
        public static readonly ConcurrentDictionary<IntPtr, SimulatedDevice> Sessions = new ConcurrentDictionary<IntPtr, SimulatedDevice>();
        /// <summary>Download handle -> progress (0..100).</summary>
        public static readonly ConcurrentDictionary<IntPtr, int> Downloads = new ConcurrentDictionary<IntPtr, int>();
        public static readonly ConcurrentDictionary<IntPtr, NETDEV_AlarmMessCallBack_PF_V30> AlarmCallbacks = new ConcurrentDictionary<IntPtr, NETDEV_AlarmMessCallBack_PF_V30>();
        public static readonly ConcurrentDictionary<IntPtr, NETDEV_StructAlarmMessCallBack_PF> StructAlarmCallbacks = new ConcurrentDictionary<IntPtr, NETDEV_StructAlarmMessCallBack_PF>();
        public static NETDEV_ExceptionCallBack_PF ExceptionCallback;
        public static bool Initialized;
        public static string LogPath;
        public static int ConnectTimeSeconds, ConnectTryTimes;
        public static NETDEV_REV_TIMEOUT_S RevTimeOut;
        public static int LastError = ERROR_NONE;
        private static long nextHandle = 0;

        public delegate void NETDEV_AlarmMessCallBack_PF_V30(IntPtr lpUserID, ref NETDEV_REPORT_INFO_S pstReportInfo, IntPtr lpBuf, int dwBufLen, IntPtr lpUserData);
        public delegate void NETDEV_ExceptionCallBack_PF(IntPtr lpUserID, int dwType, IntPtr lpExpHandle, IntPtr lpUserData);
        public delegate void NETDEV_StructAlarmMessCallBack_PF(IntPtr lpUserID, ref NETDEV_STRUCT_ALARM_INFO_S pstAlarmInfo, ref NETDEV_STRUCT_DATA_INFO_S pstAlarmData, IntPtr lpUserData);

        public struct NETDEV_REV_TIMEOUT_S
        {
            public int dwRevTimeOut;
            public int dwFileReportTimeOut;
        }

        public struct NETDEV_ALARM_INFO_S
        {
            public int dwAlarmType;
            public int dwChannelID;
            /// <summary>1 = the alarm starts, 0 = it ends.</summary>
            public int dwActive;
        }

        public struct NETDEV_REPORT_INFO_S
        {
            public int dwReportType;
            public NETDEV_ALARM_INFO_S stAlarmInfo;
        }

        public struct NETDEV_STRUCT_ALARM_INFO_S
        {
            public int dwAlarmType;
            public int dwChannelID;
        }

        public struct NETDEV_STRUCT_DATA_INFO_S
        {
            public int dwTargetNum;
        }

        public struct NETDEV_DEVICE_INFO_S
        {
            public int dwChannelNum;
            public int dwAlarmInNum;
            public int dwDiskNum;
        }

        public struct NETDEV_TIME_S
        {
            public int dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond;
            public int dwTimeZoneSeconds;
        }

        public static bool NETDEV_Init()
        {
            Initialized = true;
            return true;
        }

        public static bool NETDEV_SetLogPath(string strLogPath)
        {
            LogPath = strLogPath;
            return true;
        }

        public static bool NETDEV_SetConnectTime(int dwWaitTime, int dwTryTimes)
        {
            ConnectTimeSeconds = dwWaitTime;
            ConnectTryTimes = dwTryTimes;
            return true;
        }

        public static bool NETDEV_SetRevTimeOut(ref NETDEV_REV_TIMEOUT_S pstRevTimeout)
        {
            RevTimeOut = pstRevTimeout;
            return true;
        }

        /// <summary>Drops every session, download and registered callback.</summary>
        public static bool NETDEV_Cleanup()
        {
            Sessions.Clear();
            Downloads.Clear();
            AlarmCallbacks.Clear();
            StructAlarmCallbacks.Clear();
            ExceptionCallback = null;
            Initialized = false;
            return true;
        }

        /// <summary>A new session handle, or IntPtr.Zero with LastError set.</summary>
        public static IntPtr NETDEV_Login(string pszDevIP, int wDevPort, string pszUserName, string pszPassword, ref NETDEV_DEVICE_INFO_S pstDevInfo)
        {
            var device = Devices.FirstOrDefault(d => d.Address == pszDevIP && d.Port == wDevPort);
            if (device == null)
            {
                LastError = ERROR_NO_DEVICE;
                return IntPtr.Zero;
            }
            if (!device.Online)
            {
                LastError = ERROR_DEVICE_OFFLINE;
                return IntPtr.Zero;
            }
            if (device.User != pszUserName || device.Password != pszPassword)
            {
                LastError = ERROR_BAD_CREDENTIALS;
                return IntPtr.Zero;
            }
            return OpenSession(device, ref pstDevInfo);
        }

        /// <summary>A new session handle on the device, with its channel, alarm input and disk counts.</summary>
        private static IntPtr OpenSession(SimulatedDevice device, ref NETDEV_DEVICE_INFO_S pstDevInfo)
        {
            var handle = new IntPtr(Interlocked.Increment(ref nextHandle));
            Sessions[handle] = device;
            pstDevInfo = new NETDEV_DEVICE_INFO_S { dwChannelNum = device.Channels, dwAlarmInNum = device.AlarmInputs.Length, dwDiskNum = device.DiskErrors.Length };
            LastError = ERROR_NONE;
            return handle;
        }

        public static bool NETDEV_Logout(IntPtr lpUserID)
        {
            if (CloudSessions.TryRemove(lpUserID, out _)) return true;
            AlarmCallbacks.TryRemove(lpUserID, out _);
            StructAlarmCallbacks.TryRemove(lpUserID, out _);
            return Session(lpUserID, out _) && Sessions.TryRemove(lpUserID, out _);
        }

        public static int NETDEV_GetLastError()
        {
            return LastError;
        }

        public static string GetErrorText(int dwErrorCode)
        {
            switch (dwErrorCode)
            {
                case ERROR_NONE: return "No error";
                case ERROR_BAD_CREDENTIALS: return "User name or password error";
                case ERROR_NO_DEVICE: return "No device answers at this address and port";
                case ERROR_DEVICE_OFFLINE: return "Device not reachable";
                case ERROR_BAD_HANDLE: return "Invalid session handle";
                case ERROR_NO_RECORD: return "No recording in the time range";
                default: return "Unknown error";
            }
        }

        /// <summary>True while the session exists and its device is online.</summary>
        public static bool NETDEV_GetOnlineState(IntPtr lpUserID)
        {
            if (!Session(lpUserID, out var device)) return false;
            if (!device.Online) LastError = ERROR_DEVICE_OFFLINE;
            return device.Online;
        }

        /// <summary>The device's local time (UTC clock plus its zone) and the zone offset.</summary>
        public static bool NETDEV_GetSystemTime(IntPtr lpUserID, ref NETDEV_TIME_S pstSystemTime)
        {
            if (!Session(lpUserID, out var device)) return false;
            DateTime local = device.Clock().AddSeconds(device.TimeZoneSeconds);
            pstSystemTime = new NETDEV_TIME_S
            {
                dwYear = local.Year, dwMonth = local.Month, dwDay = local.Day,
                dwHour = local.Hour, dwMinute = local.Minute, dwSecond = local.Second,
                dwTimeZoneSeconds = device.TimeZoneSeconds
            };
            return true;
        }

        /// <summary>Copies the device's alarm input states into abyStatus (as many as fit).</summary>
        public static bool NETDEV_GetAlarmInputState(IntPtr lpUserID, byte[] abyStatus)
        {
            if (!Session(lpUserID, out var device)) return false;
            Array.Copy(device.AlarmInputs, abyStatus, Math.Min(abyStatus.Length, device.AlarmInputs.Length));
            return true;
        }

        /// <summary>Copies the device's disk error states into abyStatus (as many as fit).</summary>
        public static bool NETDEV_GetDiskState(IntPtr lpUserID, byte[] abyStatus)
        {
            if (!Session(lpUserID, out var device)) return false;
            Array.Copy(device.DiskErrors, abyStatus, Math.Min(abyStatus.Length, device.DiskErrors.Length));
            return true;
        }

        /// <summary>End of the latest recording on the channel, or DateTime.MinValue when there is none.</summary>
        public static bool NETDEV_GetLatestRecordTime(IntPtr lpUserID, int dwChannelID, ref DateTime tEndTime)
        {
            if (!Session(lpUserID, out var device)) return false;
            tEndTime = device.Recordings.TryGetValue(dwChannelID, out var ranges) && ranges.Count > 0
                ? ranges.Max(r => r.Item2) : DateTime.MinValue;
            return true;
        }

        /// <summary>
        /// Writes 1 KiB per recorded second of the range to pszFileName and returns a download
        /// handle at progress 100; IntPtr.Zero with ERROR_NO_RECORD when nothing is recorded there.
        /// </summary>
        public static IntPtr NETDEV_GetFileByTime(IntPtr lpUserID, int dwChannelID, DateTime tBeginTime, DateTime tEndTime, string pszFileName)
        {
            if (!Session(lpUserID, out var device)) return IntPtr.Zero;
            double seconds = 0;
            if (device.Recordings.TryGetValue(dwChannelID, out var ranges))
            {
                foreach (var range in ranges)
                {
                    DateTime from = range.Item1 > tBeginTime ? range.Item1 : tBeginTime;
                    DateTime to = range.Item2 < tEndTime ? range.Item2 : tEndTime;
                    if (to > from) seconds += (to - from).TotalSeconds;
                }
            }
            if (seconds <= 0)
            {
                LastError = ERROR_NO_RECORD;
                return IntPtr.Zero;
            }
            File.WriteAllBytes(pszFileName, new byte[(int)seconds * 1024]);
            var handle = new IntPtr(Interlocked.Increment(ref nextHandle));
            Downloads[handle] = 100;
            return handle;
        }

        public static bool NETDEV_GetDownloadPos(IntPtr lpPlayHandle, ref int pulPos)
        {
            if (!Downloads.TryGetValue(lpPlayHandle, out pulPos))
            {
                LastError = ERROR_BAD_HANDLE;
                return false;
            }
            return true;
        }

        public static bool NETDEV_StopGetFile(IntPtr lpPlayHandle)
        {
            if (Downloads.TryRemove(lpPlayHandle, out _)) return true;
            LastError = ERROR_BAD_HANDLE;
            return false;
        }

        public static bool NETDEV_SetAlarmCallBack_V30(IntPtr lpUserID, NETDEV_AlarmMessCallBack_PF_V30 cbAlarmMessCallBack, IntPtr lpUserData)
        {
            if (!Session(lpUserID, out _)) return false;
            AlarmCallbacks[lpUserID] = cbAlarmMessCallBack;
            return true;
        }

        public static bool NETDEV_SetStructAlarmCallBack(IntPtr lpUserID, NETDEV_StructAlarmMessCallBack_PF cbAlarmMessCallBack, IntPtr lpUserData)
        {
            if (!Session(lpUserID, out _)) return false;
            StructAlarmCallbacks[lpUserID] = cbAlarmMessCallBack;
            return true;
        }

        public static bool NETDEV_SetExceptionCallBack(NETDEV_ExceptionCallBack_PF cbExceptionCallBack, IntPtr lpUserData)
        {
            ExceptionCallback = cbExceptionCallBack;
            return true;
        }

        /// <summary>Test-facing: fires the alarm callback registered for the session; false if none.</summary>
        public static bool RaiseAlarm(IntPtr lpUserID, NETDEV_REPORT_INFO_S stReportInfo)
        {
            if (!AlarmCallbacks.TryGetValue(lpUserID, out var callback) || callback == null) return false;
            callback(lpUserID, ref stReportInfo, IntPtr.Zero, 0, IntPtr.Zero);
            return true;
        }

        /// <summary>Test-facing: fires the structured alarm callback registered for the session; false if none.</summary>
        public static bool RaiseStructAlarm(IntPtr lpUserID, NETDEV_STRUCT_ALARM_INFO_S stAlarmInfo, NETDEV_STRUCT_DATA_INFO_S stAlarmData)
        {
            if (!StructAlarmCallbacks.TryGetValue(lpUserID, out var callback) || callback == null) return false;
            callback(lpUserID, ref stAlarmInfo, ref stAlarmData, IntPtr.Zero);
            return true;
        }

        /// <summary>
        /// Test-facing: fires the exception callback. An offline exception also marks the session's
        /// device offline and a reconnect marks it online.
        /// </summary>
        public static bool RaiseException(IntPtr lpUserID, int dwType)
        {
            if (Session(lpUserID, out var device))
            {
                if (dwType == EXCEPTION_OFFLINE) device.Online = false;
                if (dwType == EXCEPTION_RECONNECTED) device.Online = true;
            }
            var callback = ExceptionCallback;
            if (callback == null) return false;
            callback(lpUserID, dwType, IntPtr.Zero, IntPtr.Zero);
            return true;
        }

        private static bool Session(IntPtr lpUserID, out SimulatedDevice device)
        {
            if (Sessions.TryGetValue(lpUserID, out device)) return true;
            LastError = ERROR_BAD_HANDLE;
            return false;
        }

        #region Cloud account
        /// <summary>A device of a cloud account; a login through the account opens a session on it.</summary>
        public class SimulatedCloudDevice : SimulatedDevice
        {
            public string Name;
            public string Serial;
        }

        public class SimulatedCloudAccount
        {
            public string User;
            public string Password;
            public List<SimulatedCloudDevice> Devices = new List<SimulatedCloudDevice>();
        }

        public static readonly ConcurrentBag<SimulatedCloudAccount> CloudAccounts = new ConcurrentBag<SimulatedCloudAccount>();
        public static readonly ConcurrentDictionary<IntPtr, SimulatedCloudAccount> CloudSessions = new ConcurrentDictionary<IntPtr, SimulatedCloudAccount>();
        /// <summary>Find handle -> the account devices not yet returned.</summary>
        private static readonly ConcurrentDictionary<IntPtr, ConcurrentQueue<SimulatedCloudDevice>> CloudDevLists = new ConcurrentDictionary<IntPtr, ConcurrentQueue<SimulatedCloudDevice>>();

        public struct NETDEV_CLOUD_DEV_INFO_S
        {
            public string szDevName;
            public string szDevSerialNum;
            /// <summary>1 = online, 0 = offline.</summary>
            public int dwDevState;
        }

        public struct NETDEV_CLOUD_DEV_LOGIN_INFO_S
        {
            public string szDeviceName;
        }

        /// <summary>
        /// A cloud session handle for the account with this user and password, or IntPtr.Zero with
        /// ERROR_BAD_CREDENTIALS. The server URL is not contacted: the accounts are CloudAccounts.
        /// </summary>
        public static IntPtr NETDEV_LoginCloud(string pszCloudSrvUrl, string pszUserName, string pszPassWord)
        {
            var account = CloudAccounts.FirstOrDefault(a => a.User == pszUserName && a.Password == pszPassWord);
            if (account == null)
            {
                LastError = ERROR_BAD_CREDENTIALS;
                return IntPtr.Zero;
            }
            var handle = new IntPtr(Interlocked.Increment(ref nextHandle));
            CloudSessions[handle] = account;
            LastError = ERROR_NONE;
            return handle;
        }

        /// <summary>A find handle over the cloud session's devices, or IntPtr.Zero for an unknown session.</summary>
        public static IntPtr NETDEV_FindCloudDevList(IntPtr lpUserID)
        {
            if (!CloudSessions.TryGetValue(lpUserID, out var account))
            {
                LastError = ERROR_BAD_HANDLE;
                return IntPtr.Zero;
            }
            var handle = new IntPtr(Interlocked.Increment(ref nextHandle));
            CloudDevLists[handle] = new ConcurrentQueue<SimulatedCloudDevice>(account.Devices);
            return handle;
        }

        /// <summary>The next listed device; false when none is left.</summary>
        public static bool NETDEV_FindNextCloudDevInfo(IntPtr lpFindHandle, ref NETDEV_CLOUD_DEV_INFO_S pstDevInfo)
        {
            if (!CloudDevLists.TryGetValue(lpFindHandle, out var devices) || !devices.TryDequeue(out var device)) return false;
            pstDevInfo = new NETDEV_CLOUD_DEV_INFO_S { szDevName = device.Name, szDevSerialNum = device.Serial, dwDevState = device.Online ? 1 : 0 };
            return true;
        }

        public static bool NETDEV_FindCloseCloudDevList(IntPtr lpFindHandle)
        {
            return CloudDevLists.TryRemove(lpFindHandle, out _);
        }

        /// <summary>
        /// A session on the account's device of that name, as NETDEV_Login gives; IntPtr.Zero with
        /// ERROR_NO_DEVICE when the account has no such device, ERROR_DEVICE_OFFLINE when it is offline.
        /// </summary>
        public static IntPtr NETDEV_LoginCloudDev(IntPtr lpUserID, ref NETDEV_CLOUD_DEV_LOGIN_INFO_S pstCloudInfo, ref NETDEV_DEVICE_INFO_S pstDevInfo)
        {
            if (!CloudSessions.TryGetValue(lpUserID, out var account))
            {
                LastError = ERROR_BAD_HANDLE;
                return IntPtr.Zero;
            }
            string name = pstCloudInfo.szDeviceName;
            var device = account.Devices.FirstOrDefault(d => d.Name == name);
            if (device == null || !device.Online)
            {
                LastError = device == null ? ERROR_NO_DEVICE : ERROR_DEVICE_OFFLINE;
                return IntPtr.Zero;
            }
            return OpenSession(device, ref pstDevInfo);
        }
        #endregion
    }
}
