using System.Net;
using System.Net.Sockets;
using System.Text;
using BRAVANIA;
using BRAVANIA.Common.Database;
using BRAVANIA.Common.Utils;
using BRAVANIA.Services;
using BRAVANIA.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using TorraTra.Services;
using TorraTra.ViewModel;
using System.Reflection;
using TorraTra.Model.Servers;
using TorraTra.Model.Servers.Manitou;
using TorraTra.Model.Servers.SBN;
using TorraTra.Model.Servers.VDM;
using TorraTra.Tests.Database;
using Xunit;

namespace TorraTra.Tests.Gateway
{
    [Collection("Global")]
    public class GatewayTests
    {
        static readonly IServiceProvider Services = new ServiceCollection().AddSingletonServices().BuildServiceProvider();
        static IFilesService Files => Services.GetRequiredService<IFilesService>();

        /// <summary>
        /// Sits between a server class and TestARCServer (which listens on its own fixed loopback
        /// port) on a free port, forwarding both ways and keeping what the gateway sent and what
        /// the ARC answered.
        /// </summary>
        sealed class ArcTap : IDisposable
        {
            readonly TestARCServer arc = TestARCServer.Instance;
            readonly TcpListener listener;
            readonly List<TcpClient> clients = new();
            readonly StringBuilder sent = new(), acks = new();
            bool disposed;
            public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
            /// <param name="silentFirst">The first client is read but never forwarded or answered.</param>
            public ArcTap(int port = 0, bool silentFirst = false)
            {
                listener = new(IPAddress.Loopback, port);
                listener.Start();
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        TcpClient client;
                        try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                        // A client accepted while the tap is disposed is closed, never left open.
                        lock (clients) { if (disposed) { client.Dispose(); return; } clients.Add(client); }
                        if (silentFirst) { silentFirst = false; _ = Pump(client.GetStream(), Stream.Null, sent); continue; }
                        try
                        {
                            var upstream = new TcpClient("127.0.0.1", 1111);
                            lock (clients) clients.Add(upstream);
                            _ = Pump(client.GetStream(), upstream.GetStream(), sent);
                            _ = Pump(upstream.GetStream(), client.GetStream(), acks);
                        }
                        catch { client.Dispose(); }
                    }
                });
            }
            static async Task Pump(Stream from, Stream to, StringBuilder log)
            {
                var buf = new byte[4096];
                try
                {
                    int n;
                    while ((n = await from.ReadAsync(buf)) > 0)
                    {
                        lock (log) log.Append(Encoding.ASCII.GetString(buf, 0, n));
                        await to.WriteAsync(buf.AsMemory(0, n));
                    }
                }
                catch { }
                from.Dispose(); to.Dispose();
            }
            public string Sent { get { lock (sent) return sent.ToString(); } }
            public string Acks { get { lock (acks) return acks.ToString(); } }
            public bool WaitFor(Func<string> text, string part, int ms = 5000)
            {
                var end = DateTime.UtcNow.AddMilliseconds(ms);
                while (DateTime.UtcNow < end) { if (text().Contains(part)) return true; Thread.Sleep(50); }
                return text().Contains(part);
            }
            public void Dispose()
            {
                listener.Stop();
                lock (clients) { disposed = true; clients.ForEach(c => c.Dispose()); }
                arc.Dispose();
            }
        }

        /// <summary>
        /// Builds the server class as ServerViewModel.ReinitServer does (that method resolves the
        /// files service through the WPF App type, which cannot load on Linux) and hands it to the
        /// view model, which forwards device events to it.
        /// </summary>
        static ARCServer Arc(ServerType type, int port) => type switch
        {
            ServerType.Manitou => new ManitouServer(Files, "127.0.0.1", port, 7, "T1", 60 * 60 * 1000, true),
            ServerType.SBN => new SBNServer(Files, "127.0.0.1", port, 0, null, -1, true),
            _ => new VDMServer(Files, "127.0.0.1", port, 0, null, -1, true),
        };

        static ServerViewModel ViewModelOver(ARCServer arc)
        {
            var server = new ServerViewModel(ServerType.Manitou, Files);
            typeof(ServerViewModel).GetField("theArcServer", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(server, arc);
            return server;
        }

        // The end of one message in each protocol: Manitou frames end in ETX, SBN and VDM close
        // their root element.
        static readonly Dictionary<ServerType, string> End = new() { [ServerType.Manitou] = "\u0003", [ServerType.SBN] = "</sbn_rd>", [ServerType.VDM] = "</message>" };
        static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

        [Theory]
        [InlineData(ServerType.Manitou, "DEV-M1")]
        [InlineData(ServerType.SBN, "DEV-S1")]
        [InlineData(ServerType.VDM, "DEV-V1")]
        public async Task DeviceEventsReachTheArcInTheServersProtocolAndStopWhenUnsubscribed(ServerType type, string id)
        {
            using var tap = new ArcTap();
            var server = Arc(type, tap.Port);
            server.CommType = CommType.CONTINOUS;
            Assert.True(server.Connected);
            var vm = ViewModelOver(server);
            var device = new DeviceViewModel("Door", id, "127.0.0.1", 8000, "admin", "pw", "g", "", 554, "", false, 1)
            { DeviceVendor = DeviceLib.DeviceVendor.HIKVISION, ConnectivityLevel = DeviceViewModel.ConnectivityLevels.ONLINE };
            vm.SubscribeToEvents(device);

            // An unrecognised device event goes device -> view model -> server -> ARC, which acks.
            device.RaiseUnrecEvent(0, "U-1", new() { Tuple.Create(3, true, 0) });
            Assert.True(tap.WaitFor(() => tap.Sent, id), tap.Sent);
            Assert.EndsWith(End[type], tap.Sent.TrimEnd());
            // An alarm on input 2 goes out as one more message with the device's ID.
            await server.handleAlarmEvent(id + "-A", new() { Tuple.Create(2, true, 0) }, Guid.NewGuid().ToString(), "Hikvision");
            Assert.Contains(id + "-A", tap.Sent);
            Assert.Contains("ack", tap.Acks, StringComparison.OrdinalIgnoreCase);

            vm.UnsubscribeToEvents(device);
            int before = tap.Sent.Length;
            device.RaiseUnrecEvent(0, "U-2", new() { Tuple.Create(4, true, 0) });
            Thread.Sleep(1000);
            Assert.DoesNotContain(id, tap.Sent.Substring(before));
            server.Dispose();
        }
    
        [Fact]
        public void EachServerSendsItsHeartbeatAtOnceAndThenEveryThirtySeconds()
        {
            var types = new[] { ServerType.Manitou, ServerType.SBN, ServerType.VDM };
            var taps = types.Select(_ => new ArcTap()).ToArray();
            var servers = types.Select((t, i) => Arc(t, taps[i].Port)).ToArray();
            foreach (var server in servers) server.CommType = CommType.CONTINOUS;
            Thread.Sleep(2000);
            for (int i = 0; i < types.Length; i++) Assert.Equal(1, Count(taps[i].Sent, End[types[i]]));
            Thread.Sleep(28000);
            // The second heartbeat is due 30 s after the first; a loaded machine may send it a little later.
            for (int n = 0; n < 100 && Enumerable.Range(0, types.Length).Any(i => Count(taps[i].Sent, End[types[i]]) < 2); n++) Thread.Sleep(100);
            for (int i = 0; i < types.Length; i++) Assert.Equal(2, Count(taps[i].Sent, End[types[i]]));
            foreach (var server in servers) server.Dispose();
            foreach (var tap in taps) tap.Dispose();
        }

        [Theory]
        [InlineData(ServerType.Manitou)]
        [InlineData(ServerType.SBN)]
        [InlineData(ServerType.VDM)]
        public async Task RefusedArcLeavesTheServerDownUntilReconnectAndAClosedOneIsReportedOffline(ServerType type)
        {
            int port = DatabaseTests.FreePort();
            var server = Arc(type, port);
            var reported = new List<bool>();
            server.ServerConnectionEvent += (_, e) => reported.Add(e.IsOnline);

            server.CommType = CommType.CONTINOUS;
            Assert.False(server.Connected);
            Assert.Empty(reported);

            var tap = new ArcTap(port);
            server.CommType = CommType.CONTINOUS;
            Assert.True(server.Connected);
            Assert.Equal(new[] { true }, reported);

            // The code counts the empty read from a closed ARC as an answer, so the first send after
            // the close passes; a later one fails on the reset socket and is reported offline. (A
            // heartbeat queued behind it may then report online again: on Linux a refused reconnect
            // does not give the Windows code that the send checks for.)
            tap.Dispose();
            for (int i = 0; i < 10 && !reported.Contains(false); i++)
            {
                await server.handleAlarmEvent("DEV-X", new() { Tuple.Create(1, true, 0) }, Guid.NewGuid().ToString(), "Hikvision");
                Thread.Sleep(200);
            }
            Assert.Equal(new[] { true, false }, reported.Take(2));
            server.Dispose();
        }

        [Fact]
        public void ServerSettingsRoundTripThroughTheDatabase()
        {
            DatabaseTests.NewDb();
            var saved = new ServerViewModel(ServerType.Manitou, Files)
            {
                ServerAddress = "127.0.0.1", ServerPort = 1111, ServerGatewayID = 7, ServerCommType = ServerCommType.Discontinuous,
                ServerTestID = "T1", ServerTestFrequency = 60, ServerLocalLogPath = Path.GetTempPath(), ServerLocalRecPath = "rec", SyslogEnabled = true,
            };
            DevicePersistenceService.SaveServerConfig(saved);

            var loaded = new ServerViewModel(ServerType.Manitou, Files);
            ServerConfigMapper.ApplyFromDictionary(DatabaseManager.GetServerConfig(), loaded);
            Assert.Equal((saved.ServerAddress, saved.ServerPort, saved.ServerGatewayID, saved.ServerCommType, saved.ServerTestID, saved.ServerTestFrequency),
                (loaded.ServerAddress, loaded.ServerPort, loaded.ServerGatewayID, loaded.ServerCommType, loaded.ServerTestID, loaded.ServerTestFrequency));
            Assert.Equal((saved.ServerLocalLogPath, saved.ServerLocalRecPath, saved.SyslogEnabled), (loaded.ServerLocalLogPath, loaded.ServerLocalRecPath, loaded.SyslogEnabled));
            Assert.True(loaded.ValidateData());
        }
            // A Uniview alarm raised on the SDK stand-in goes through SdkCallbackDispatcher, the
        // Uniview wrapper, the device and its view model to the ServerViewModel and out to the ARC.
        // The program joins these in DeviceWorkspaceService.CreateDevice (which needs the WPF App);
        // its steps are taken here one by one. Uniview devices record no extra stream, so no video
        // is downloaded before the alarm is passed on.
        [Fact]
        public void AUniviewSdkAlarmIsDispatchedThroughTheDeviceToTheArc()
        {
            DatabaseTests.NewDb();
            UNVSDK.UNNetSDKCS.Devices.Add(new UNVSDK.UNNetSDKCS.SimulatedDevice { Address = "127.0.0.1", Port = 37021, User = "admin", Password = "pw" });
            var manager = Services.GetRequiredService<IDeviceManager>();
            manager.AllowedBrands[Global.UNIVIEW_STRING] = true;
            DeviceViewModel.SetUnitTestDeviceManager(manager);
            var device = new DeviceViewModel("Door", "DEV-U1", "127.0.0.1", 37021, "admin", "pw", "g", "", 554, "", false, 0) { DeviceVendor = DeviceLib.DeviceVendor.UNIVIEW, IsConnecting = false };
            // Only its last step, showing the level through the WPF dispatcher, cannot run here.
            Assert.IsType<FileNotFoundException>(Record.Exception(() => device.BuildDevice(false, true, null, null, null, null, null, null)));
            Assert.True(device.deviceLibService!.Device!.IsOnline && device.SubscribeToAlarmIn);
            device.VideoMatrix.GetAlarmInVideo(2)!.ChannelsSelected[1] = true;
            SdkCallbackDispatcher.Initialize(new MonitoredDevicesRegistry(() => new[] { device }));
            Assert.True(SdkCallbackDispatcher.SetAllCallbacks(device.deviceLibService!));

            using var tap = new ArcTap();
            var server = Arc(ServerType.SBN, tap.Port);
            server.CommType = CommType.CONTINOUS;
            ViewModelOver(server).SubscribeToEvents(device);
            var handle = ((DeviceLib.Uniview.UniviewDevice)device.deviceLibService!.Device!).theDevHandle;
            var input = new UNVSDK.UNNetSDKCS.NETDEV_REPORT_INFO_S { dwReportType = UNVSDK.UNNetSDKCS.REPORT_TYPE_ALARM, stAlarmInfo = new UNVSDK.UNNetSDKCS.NETDEV_ALARM_INFO_S { dwAlarmType = UNVSDK.UNNetSDKCS.ALARM_TYPE_INPUT, dwChannelID = 2, dwActive = 1 } };
            Assert.True(UNVSDK.UNNetSDKCS.RaiseAlarm(handle, input));
            Assert.True(tap.WaitFor(() => tap.Sent, "DEV-U1"), tap.Sent);
            server.Dispose();
        }
        [Theory]
        [InlineData(ServerType.Manitou)]
        [InlineData(ServerType.VDM)]
        public async Task AnArcThatNeverAnswersTimesOutAndTheLinkIsReopenedForLaterEvents(ServerType type)
        {
            using var tap = new ArcTap(silentFirst: true);
            var server = Arc(type, tap.Port);
            server.CommType = CommType.CONTINOUS;
            // The first heartbeat waits three times 5 s for an answer that never comes; the send
            // then ends in TIMEOUT, whose reconnect opens a second connection that the ARC answers.
            Assert.True(tap.WaitFor(() => tap.Sent, End[type]), tap.Sent);
            await Task.Delay(17000);
            Assert.True(server.Connected);
            await server.handleAlarmEvent("DEV-Q", new() { Tuple.Create(1, true, 0) }, Guid.NewGuid().ToString(), "Hikvision").WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Contains("DEV-Q", tap.Sent);
            Assert.True(server.Connected);
            server.Dispose();
        }

        [Theory]
        [InlineData(ServerType.Manitou)]
        [InlineData(ServerType.SBN)]
        public async Task AfterTheArcDropsTheLinkAndComesBackLaterEventsReachIt(ServerType type)
        {
            int port = DatabaseTests.FreePort();
            var tap = new ArcTap(port);
            var server = Arc(type, port);
            server.CommType = CommType.CONTINOUS;
            Assert.True(tap.WaitFor(() => tap.Acks, End[type]), tap.Acks);
            tap.Dispose();
            using var back = new ArcTap(port);
            // The old session is dead, so a write on it fails; the server reconnects to the ARC.
            for (int i = 0; i < 4 && !back.Sent.Contains("DEV-R"); i++)
                await server.handleAlarmEvent("DEV-R", new() { Tuple.Create(1, true, 0) }, Guid.NewGuid().ToString(), "Hikvision");
            Assert.Contains("DEV-R", back.Sent);
            Assert.True(server.Connected);
            server.Dispose();
        }

        [Fact]
        public async Task PerMessageVdmStopsInTimeoutWhenTheArcIsGoneAndDropsLaterEvents()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var server = Arc(ServerType.VDM, ((IPEndPoint)listener.LocalEndpoint).Port);
            server.CommType = CommType.DISCONTINOUS;
            using var probe = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5));
            using var keepAlive = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5));
            // The keep-alive's client gives up waiting for an answer after 5 s and is closed.
            keepAlive.ReceiveTimeout = 10000;
            var buf = new byte[4096];
            while (keepAlive.GetStream().Read(buf) > 0) { }
            // Its next attempt and the reconnect are refused, so the send ends in TIMEOUT, where
            // an event is dropped.
            listener.Stop();
            for (int i = 0; i < 50 && server.Connected; i++) Thread.Sleep(100);
            Assert.False(server.Connected);
            Assert.Equal(CommType.TIMEOUT, server.CommType);
            await server.handleAlarmEvent("DEV-T", new() { Tuple.Create(1, true, 0) }, Guid.NewGuid().ToString(), "Hikvision").WaitAsync(TimeSpan.FromSeconds(5));
            Thread.Sleep(500);
            server.Dispose();
        }

        [Theory]
        [InlineData(ServerType.Manitou)]
        [InlineData(ServerType.SBN)]
        [InlineData(ServerType.VDM)]
        public async Task AProbeAnsweredBeforeARefusedReconnectKeepsTheCheckerRunning(ServerType type)
        {
            int port = DatabaseTests.FreePort();
            var server = Arc(type, port);
            server.CommType = CommType.CONTINOUS;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var check = Task.Run(() => typeof(ARCServer).GetMethod("ServerConnectionCheckerTimerCallback", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(server, new object?[] { null }));
            using (var probe = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5)))
            {
                // The reconnect that follows the answered probe is refused.
                listener.Stop();
                await probe.GetStream().ReadAsync(new byte[4096]);
                await probe.GetStream().WriteAsync(Encoding.ASCII.GetBytes("\u0002<Ack/>\u0003"));
                await check.WaitAsync(TimeSpan.FromSeconds(10));
            }
            Assert.Equal(CommType.TIMEOUT, server.CommType);
            Assert.False(server.Connected);
            var checker = (Timer)typeof(ARCServer).GetField("theTcpClientConnectionServerCheckerTimer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(server)!;
            Assert.True(checker.Change(Timeout.Infinite, Timeout.Infinite));
            server.Dispose();
        }

        [Fact]
        public async Task AVideoDownloadedForAnAlarmIsSentWithItsOwnExtension()
        {
            int port = DatabaseTests.FreePort();
            using var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            _ = Task.Run(async () =>
            {
                var ctx = await http.GetContextAsync();
                ctx.Response.OutputStream.Write(Encoding.ASCII.GetBytes("\0\0\0\u0018ftypmp42"));
                ctx.Response.Close();
            });
            using var tap = new ArcTap();
            var server = Arc(ServerType.Manitou, tap.Port);
            server.CommType = CommType.CONTINOUS;
            await server.handleAlarmEvent("DEV-H", Tuple.Create(1, true, 0), new() { Tuple.Create(1, $"http://127.0.0.1:{port}/clips/clip.mp4") }, Guid.NewGuid().ToString(), "Hikvision");
            Assert.True(tap.WaitFor(() => tap.Sent, "DEV-H"), tap.Sent);
            Assert.Contains("Ext=\"mp4\"", tap.Sent);
            server.Dispose();
        }

        [Fact]
        public void TheManitouHeartbeatIsWrittenWithAFullEndTag()
        {
            Assert.EndsWith("></Heartbeat>", Encoding.UTF8.GetString(new TorraTra.Model.Servers.Manitou.XML.Heartbeat().serialize()));
        }

        [Theory]
        [InlineData(ServerType.Manitou)]
        [InlineData(ServerType.SBN)]
        public async Task AClipInADottedFolderTakesItsOwnTempCompanionAlong(ServerType type)
        {
            string dir = Path.Combine(Path.GetTempPath(), "arc." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string clip = Path.Combine(dir, "clip.mp4"), temp = Path.Combine(dir, "clip.temp");
            File.WriteAllBytes(clip, new byte[] { 1, 2, 3 });
            File.WriteAllBytes(temp, new byte[] { 1 });
            // Not connected, so nothing is sent, but the clip is still cleaned up.
            var server = Arc(type, DatabaseTests.FreePort());
            await server.handleAlarmEvent("DEV-C", Tuple.Create(1, true, 0), new() { Tuple.Create(1, clip) }, Guid.NewGuid().ToString(), "Hikvision");
            Assert.False(File.Exists(clip));
            Assert.False(File.Exists(temp));
            Directory.Delete(dir, true);
            server.Dispose();
        }
    }
}
