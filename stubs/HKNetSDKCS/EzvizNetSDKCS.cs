/*
 * Stand-in for the Ezviz open-platform native SDK wrapper (HKNetSDKCS.EzvizNetSDKCS): a simulated
 * cloud. A test adds accounts (by access token) and their devices; the blocking HTTP call answers
 * the device-info and device-list paths from that registry, SetAccessToken accepts only known
 * tokens, play sessions are kept by session id, and the OSD time comes from the simulated Clock.
 * The cloud's token side: a test adds an app key and secret, and OpenSDK_InitLib starts an HTTP
 * endpoint where the setting Ezviz_Token_Url names 127.0.0.1; it answers the token POST with that
 * app's access token, or refuses a wrong secret without one.
 * Only the members the program calls are here.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;

namespace HKNetSDKCS
{
    public static class EzvizNetSDKCS
    {
        public class SimulatedDevice
        {
            public string Serial { get; set; }
            public string Name { get; set; }
            public bool Online { get; set; } = true;
            public bool Shared { get; set; }
        }

        /// <summary>Access token -> devices of that account.</summary>
        public static readonly ConcurrentDictionary<string, List<SimulatedDevice>> Accounts = new ConcurrentDictionary<string, List<SimulatedDevice>>();

        /// <summary>Session id -> serial of the open live stream.</summary>
        public static readonly ConcurrentDictionary<string, string> PlaySessions = new ConcurrentDictionary<string, string>();

        /// <summary>The simulated cameras' clock, read by GetOSDTime.</summary>
        public static Func<DateTime> Clock = () => DateTime.Now;

        public static string CurrentToken { get; private set; }

        public static int LastError { get; private set; }

        /// <summary>App key -> its secret and the access token the token endpoint hands out for it.</summary>
        public static readonly ConcurrentDictionary<string, (string Secret, string Token)> Apps = new ConcurrentDictionary<string, (string Secret, string Token)>();

        private static HttpListener tokenEndpoint;

        /// <summary>Registers an app key and secret; returns the account's access token (add its devices under it).</summary>
        public static string AddApp(string anAppKey, string anAppSecret)
        {
            var token = Guid.NewGuid().ToString("N");
            Apps[anAppKey] = (anAppSecret, token);
            return token;
        }

        public static SimulatedDevice AddDevice(string anAccessToken, string aSerial, string aName = null, bool isOnline = true, bool isShared = false)
        {
            var device = new SimulatedDevice { Serial = aSerial, Name = aName ?? aSerial, Online = isOnline, Shared = isShared };
            var list = Accounts.GetOrAdd(anAccessToken, _ => new List<SimulatedDevice>());
            lock (list) { list.Add(device); }
            return device;
        }

        public struct _STREAM_TIME
        {
            public uint iYear;
            public uint iMonth;
            public uint iDay;
            public uint iHour;
            public uint iMinute;
            public uint iSecond;
        }

        /// <summary>The app key the library was started with; nothing else is kept of the two addresses.</summary>
        public static string AppKey { get; private set; }

        public static int OpenSDK_InitLib(string szAuthAddr, string szPlatform, string szAppKey)
        {
            AppKey = szAppKey;
            StartTokenEndpoint();
            return string.IsNullOrEmpty(szAppKey) ? -1 : 0;
        }

        /// <summary>
        /// Listens where Ezviz_Token_Url points when that is http on 127.0.0.1 (once per address).
        /// Stubs sits below BRAVANIA, so the setting is read through Global.GetGlobalConfig by name.
        /// </summary>
        private static void StartTokenEndpoint()
        {
            var setting = Type.GetType("BRAVANIA.Global, BRAVANIA")?.GetMethod("GetGlobalConfig")?.Invoke(null, new object[] { "Ezviz_Token_Url" }) as string;
            if (!Uri.TryCreate(setting, UriKind.Absolute, out var url) || url.Scheme != "http" || url.Host != "127.0.0.1")
            {
                return;
            }
            var prefix = url.GetLeftPart(UriPartial.Authority) + "/";
            lock (Apps)
            {
                if (tokenEndpoint != null && tokenEndpoint.Prefixes.Contains(prefix))
                {
                    return;
                }
                tokenEndpoint?.Close();
                var listener = tokenEndpoint = new HttpListener();
                listener.Prefixes.Add(prefix);
                listener.Start();
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        var context = await listener.GetContextAsync();
                        var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
                        string json = Apps.TryGetValue(form["appKey"] ?? string.Empty, out var app) && app.Secret == form["appSecret"]
                            ? "{\"code\":\"200\",\"msg\":\"Operate successfully!\",\"data\":{\"accessToken\":\"" + app.Token + "\"}}"
                            : "{\"code\":\"10030\",\"msg\":\"appKey and appSecret mismatch\"}";
                        var body = Encoding.UTF8.GetBytes(json);
                        context.Response.OutputStream.Write(body);
                        context.Response.Close();
                    }
                });
            }
        }

        public static int OpenSDK_SetAccessToken(string szAccessToken)
        {
            if (szAccessToken == null || !Accounts.ContainsKey(szAccessToken))
            {
                LastError = 10002;
                return -1;
            }
            CurrentToken = szAccessToken;
            return 0;
        }

        public static int OpenSDK_HttpSendWithWait(string szUri, string szHeaderParam, string szBody, ref IntPtr pBuf, ref int iLength)
        {
            var query = (szBody ?? string.Empty).Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First()[1]);
            query.TryGetValue("accessToken", out var token);
            string json;
            if (token == null || !Accounts.TryGetValue(token, out var devices))
            {
                json = "{\"code\":\"10002\",\"msg\":\"accessToken expired\"}";
            }
            else if (szUri.EndsWith("/api/lapp/device/info"))
            {
                query.TryGetValue("deviceSerial", out var serial);
                SimulatedDevice device;
                lock (devices) { device = devices.FirstOrDefault(d => d.Serial == serial); }
                json = device == null
                    ? "{\"code\":\"20002\",\"msg\":\"device not exist\"}"
                    : "{\"code\":\"200\",\"data\":{\"deviceSerial\":\"" + device.Serial + "\",\"status\":" + (device.Online ? 1 : 0) + "}}";
            }
            else if (szUri.EndsWith("/api/lapp/device/list"))
            {
                int pageStart = query.TryGetValue("pageStart", out var ps) ? int.Parse(ps) : 0;
                int pageSize = query.TryGetValue("pageSize", out var sz) ? int.Parse(sz) : 10;
                List<SimulatedDevice> all;
                lock (devices) { all = devices.ToList(); }
                var items = all.Skip(pageStart * pageSize).Take(pageSize).Select(d =>
                    "{\"deviceSerial\":\"" + d.Serial + "\",\"deviceName\":\"" + d.Name + "\",\"status\":" + (d.Online ? 1 : 0) +
                    ",\"cameraInfo\":[{\"deviceSerial\":\"" + d.Serial + "\",\"cameraNo\":1,\"isShared\":\"" + (d.Shared ? 1 : 0) + "\"}]}");
                json = "{\"code\":\"200\",\"data\":[" + string.Join(",", items) + "],\"page\":{\"page\":" + pageStart +
                       ",\"size\":" + pageSize + ",\"total\":" + all.Count + "}}";
            }
            else
            {
                json = "{\"code\":\"404\",\"msg\":\"unknown path\"}";
            }

            pBuf = Marshal.StringToHGlobalAnsi(json);
            iLength = Encoding.ASCII.GetByteCount(json);
            return 0;
        }

        public static int OpenSDK_StartRealPlayEx(string szSessionId, IntPtr hPlayWnd, string szDevSerial, int iChannelNo, string szSafeKey)
        {
            if (CurrentToken == null || szSessionId == null || !Accounts.TryGetValue(CurrentToken, out var devices))
            {
                LastError = 10002;
                return -1;
            }
            bool online;
            lock (devices) { online = devices.Any(d => d.Serial == szDevSerial && d.Online); }
            if (!online)
            {
                LastError = 20007;
                return -1;
            }
            PlaySessions[szSessionId] = szDevSerial;
            return 0;
        }

        /// <summary>Year and month are stored as calendar values, e.g. 2026 and 1 for January.</summary>
        public static int OpenSDK_GetOSDTime(string szSessionId, out _STREAM_TIME pTime)
        {
            pTime = new _STREAM_TIME();
            if (szSessionId == null || !PlaySessions.ContainsKey(szSessionId))
            {
                return -1;
            }
            var now = Clock();
            pTime.iYear = (uint)now.Year;
            pTime.iMonth = (uint)now.Month;
            pTime.iDay = (uint)now.Day;
            pTime.iHour = (uint)now.Hour;
            pTime.iMinute = (uint)now.Minute;
            pTime.iSecond = (uint)now.Second;
            return 0;
        }

        public static int OpenSDK_StopRealPlayEx(string szSessionId)
        {
            return szSessionId != null && PlaySessions.TryRemove(szSessionId, out _) ? 0 : -1;
        }

        public static int OpenSDK_Logout()
        {
            CurrentToken = null;
            return 0;
        }

        public static int OpenSDK_FiniLib()
        {
            PlaySessions.Clear();
            CurrentToken = null;
            return 0;
        }
    }
}
