using BRAVANIA;
using BRAVANIA.Common.Database;
using BRAVANIA.Services;
using BRAVANIA.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using ProtoBuf;
using TorraTra.Composition;
using TorraTra.Helpers;
using TorraTra.MagicSettings;
using TorraTra.Model.Devices;
using TorraTra.Services;
using TorraTra.Services.Abstractions;
using TorraTra.ViewModel;
using TorraTra.Tests.Database;
using Xunit;

namespace TorraTra.Tests.App
{
    [Collection("Global")]
    public class AppTests
    {
        static readonly IServiceProvider Services = new ServiceCollection().AddSingletonServices().AddTorraTraClient().BuildServiceProvider();

        static void WaitFor(Func<bool> done)
        {
            for (var i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
            Assert.True(done());
        }

        // As NewDevice_Execute turns the registration draft into a device.
        static DeviceViewModel FromDraft(NewDeviceRegistrationViewModel d) => new DeviceViewModel(d.FriendlyName, d.DeviceId, d.IpAddr,
            int.Parse(d.Port), d.Username, d.Password, d.Group, d.Notes, int.Parse(d.RtspPort), d.SecretKey, false, 0) { Vendor = Global.UNIVIEW_STRING };

        static DeviceViewModel Saved(string name, string id)
        {
            var device = FromDraft(new NewDeviceRegistrationViewModel { FriendlyName = name, DeviceId = id, IpAddr = "127.0.0.1", Port = "8000", RtspPort = "554", Username = "admin", Password = "pw", Group = "G", Notes = "n" });
            DatabaseManager.SaveDeviceComplete(device);
            return device;
        }

        static void AssertSameDevices(IEnumerable<DeviceViewModel> expected, IEnumerable<Dictionary<string, object>> rows)
        {
            Assert.Equal(expected.Select(d => (d.FriendlyName, d.DeviceID, d.IPAddr, d.Port, d.Username, d.Password)),
                rows.Select(r => ((string)r["FriendlyName"], (string)r["DeviceID"], (string)r["IPAddr"], Convert.ToInt32(r["Port"]), (string)r["Username"], (string)r["Password"])));
        }

        [Fact]
        public void RegisteredDeviceIsValidatedAndSaved()
        {
            DatabaseTests.NewDb();
            var draft = new NewDeviceRegistrationViewModel { FriendlyName = "Cam", DeviceId = "D1", IpAddr = "127.0.0.1", Port = "8000", RtspPort = "554", Username = "admin", Password = "pw", Group = "G", Notes = "n" };
            var device = FromDraft(draft);
            Assert.True(device.IsValid(false));
            Assert.False(device.CheckDuplicity(ApplicationDeviceState.Snapshot()));

            DevicePersistenceService.SaveDeviceConfigSingle(device);
            WaitFor(() => DatabaseManager.GetAllDevices().Count == 1);
            AssertSameDevices(new[] { device }, DatabaseManager.GetAllDevices());
        }

        [Fact]
        public void ValidationRefusesEmptyNameBadPortAndDuplicates()
        {
            var good = new DeviceViewModel("Cam", "D1", "127.0.0.1", 8000, "admin", "pw", "", "", 554, "", false, 1);
            Assert.False(new DeviceViewModel(" ", "D1", "127.0.0.1", 8000, "admin", "pw", "", "", 554, "", false, 0).IsValid(true));
            Assert.False(new DeviceViewModel("Cam", "D1", "127.0.0.1", -1, "admin", "pw", "", "", 554, "", false, 0).IsValid(true));
            Assert.True(new DeviceViewModel("Other", "d1", "10.0.0.1", 1, "u", "p", "", "", 1, "", false, 0).CheckDuplicity(new[] { good }));
            Assert.True(new DeviceViewModel("CAM", "D2", "127.0.0.1", 8000, "u", "p", "", "", 1, "", false, 0).CheckDuplicity(new[] { good }));
            Assert.False(new DeviceViewModel("Cam", "D2", "127.0.0.1", 8001, "u", "p", "", "", 1, "", false, 0).CheckDuplicity(new[] { good }));
            // An edited device is not a duplicate of its own saved copy.
            Assert.False(good.CheckDuplicity(new[] { good }));
        }

        [Fact]
        public void EditCancelRestoresAndCommitIsSaved()
        {
            DatabaseTests.NewDb();
            var device = Saved("Cam", "D1");
            device.BeginEdit();
            device.FriendlyName = "Changed";
            device.Port = 9000;
            device.CancelEdit();
            Assert.Equal(("Cam", 8000, false), (device.FriendlyName, device.Port, device.IsInEditMode));

            device.BeginEdit();
            device.FriendlyName = "Renamed";
            device.EndEdit();
            device.CancelEdit();
            Assert.Equal("Renamed", device.FriendlyName);
            DeviceWorkspaceService.QueueSaveDeviceConfiguration(device, new ServerViewModel(), "app", "secret", DevicePersistenceService.SaveDeviceConfigSingle, null);
            WaitFor(() => (string)DatabaseManager.GetAllDevices()[0]["FriendlyName"] == "Renamed");
            device.StopSelfMonitoring();
        }

        [Fact]
        public void DeleteRemovesDeviceFromDatabase()
        {
            DatabaseTests.NewDb();
            var device = Saved("Cam", "D1");
            var kept = Saved("Other", "D2");
            ApplicationDeviceState.Devices.Add(device);
            var synced = false;
            DeviceWorkspaceService.QueueDeleteDevice(new ServerViewModel(), device, () => synced = true);
            WaitFor(() => synced);
            AssertSameDevices(new[] { kept }, DatabaseManager.GetAllDevices());
            Assert.DoesNotContain(device, ApplicationDeviceState.Devices);
        }

        [Fact]
        public void DevicesExportedToDatabaseSubsetAndSemicolonTextImportBack()
        {
            DatabaseTests.NewDb();
            var a = Saved("A", "1");
            var b = Saved("B", "2");
            Saved("C", "3");
            var whole = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            Services.GetRequiredService<IDeviceMonitorApplicationService>().ExportDevicesToFile(whole, ImportExportManager.FILETYPE.DB);
            var earlier = Directory.CreateDirectory(Global.DATABASE_BASEDIR).GetDirectories("export_selected_*").Select(d => d.FullName).ToList();
            DeviceExportService.PerformExport(new object(), Services.GetRequiredService<IFilesService>(), new[] { a, b }, new[] { a, b }, ExportType.SELECTED, 0);
            var subset = Assert.Single(Directory.GetDirectories(Global.DATABASE_BASEDIR, "export_selected_*").Except(earlier));
            DatabaseManager.DATABASE_FILE = Assert.Single(Directory.GetFiles(subset, "*_2.db"));
            AssertSameDevices(new[] { a, b }, DatabaseManager.GetAllDevices());
            DatabaseManager.DATABASE_FILE = whole;
            Assert.Equal(new[] { "A", "B", "C" }, DatabaseManager.GetAllDevices().Select(r => r["FriendlyName"]));
            var fromDb = ImportExportManager.FileToDeviceList(ImportExportManager.FILETYPE.DB, whole, Services.GetRequiredService<IEncryptionService>());
            Assert.Equal(new[] { ("A", "1", "pw"), ("B", "2", "pw"), ("C", "3", "pw") }, fromDb.Select(d => (d.FriendlyName, d.DeviceID, d.Password)));

            var text = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            File.WriteAllLines(text, new[] { "Nombre;ID;IP;Puerto;Usuario;Clave", "A;1;127.0.0.1;8000;admin;pw", "B;2;127.0.0.1;8000;admin;pw;554;;Uniview", "bad;row" });
            var imported = ImportExportManager.FileToDeviceList(ImportExportManager.FILETYPE.CSV, text, Services.GetRequiredService<IEncryptionService>());
            Assert.Equal(new[] { "<IMPORTED>", "Uniview" }, imported.Select(d => d.Group));
            DatabaseTests.NewDb();
            foreach (var d in imported) DatabaseManager.SaveDeviceComplete(d);
            AssertSameDevices(new[] { a, b }, DatabaseManager.GetAllDevices());
        }

        [Fact]
        public void DeviceListZipExportImportsBackWithSameFields()
        {
            DatabaseTests.NewDb();
            var devices = new SynchronizedObservableCollection<DeviceViewModel> { Saved("A", "1"), Saved("B", "2") };
            var encryption = Services.GetRequiredService<IEncryptionService>();
            // The encrypted device list the export zips, as a previous version left it on disk.
            var cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Global.MANUFACTURER, Global.PRODUCT_NAME, "cfg");
            Directory.CreateDirectory(cfg);
            var plain = Path.GetTempFileName();
            using (var file = File.Create(plain)) Serializer.Serialize(file, devices);
            encryption.EncryptFile(plain, Path.Combine(cfg, "enc_device.cfg"), Global.SHARED_KEY);

            var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bravania");
            File.WriteAllText(zip, "an earlier export the user chose to overwrite");
            Services.GetRequiredService<IDeviceMonitorApplicationService>().ExportDevicesToFile(zip, ImportExportManager.FILETYPE.BRAVANIA);
            File.Delete(Path.Combine(cfg, "enc_device.cfg"));
            var imported = ImportExportManager.FileToDeviceList(ImportExportManager.FILETYPE.BRAVANIA, zip, encryption);
            DatabaseTests.NewDb();
            foreach (var d in imported) DatabaseManager.SaveDeviceComplete(d);
            AssertSameDevices(devices, DatabaseManager.GetAllDevices());
            Assert.False(Directory.Exists(zip + "_dir"));
        }

        [Fact]
        public void PssXmlImportReadsOnlyXmlFilesAndReportsMalformedOnes()
        {
            var xml = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(xml, "<devices><device name=\"Cam\" ip=\"127.0.0.1\" port=\"37777\" username=\"admin\" password=\"pw\"/><group title=\"no address\"/></devices>");
            var list = new List<DeviceEntity>();
            Assert.True(new ImportDeviceManager().GetDevicesToImport(xml, ref list));
            var entity = Assert.Single(list);
            Assert.Equal(("Cam", "127.0.0.1", 37777u, "admin", "pw"), (entity.deviceName, entity.domain, entity.port, entity.username, entity.password));
            // The file is no longer held open, so it can be opened for exclusive writing.
            using (File.Open(xml, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }

            // The extension decides, in any letter case, and not the folder name.
            var upper = Path.ChangeExtension(xml, ".XML");
            File.Copy(xml, upper);
            Assert.True(new ImportDeviceManager().GetDevicesToImport(upper, ref list));
            Assert.Single(list);
            var text = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "xml" + Guid.NewGuid())).FullName, "list.txt");
            File.Copy(xml, text);
            Assert.True(new ImportDeviceManager().GetDevicesToImport(text, ref list));
            Assert.Empty(list);

            File.WriteAllText(xml, "<devices><device name=\"Cam\" ip=\"127.0.0.1\"></devices>");
            list = new List<DeviceEntity>();
            Assert.False(new ImportDeviceManager().GetDevicesToImport(xml, ref list));
            Assert.Empty(list);
        }

        [Fact]
        public void StartupPurgesTheVideoTempFolder()
        {
            Directory.CreateDirectory(Global.VIDEO_TEMP_FOLDER);
            var old = Path.Combine(Global.VIDEO_TEMP_FOLDER, Guid.NewGuid() + ".mp4");
            File.WriteAllText(old, "x");
            DeviceMonitorApplicationStartup.RunPreGatewayInfrastructure();
            Assert.False(File.Exists(old));
            Assert.True(Directory.Exists(Global.VIDEO_TEMP_FOLDER));
        }

        [Fact]
        public void MagicDevicesReaderReadsTheFileAndRefusesBadOnes()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            MagicDevices? read = null;
            Assert.False(MagicDevicesReader.Read(file, ref read));
            File.WriteAllText(file, "{\"RemoveOtherDevices\": true, \"Devices\": [{\"FriendlyName\": \"Cam\", \"IPAddr\": \"127.0.0.1\", \"Port\": \"8000\"}]}");
            Assert.True(MagicDevicesReader.Read(file, ref read));
            Assert.True(read!.RemoveOtherDevices);
            Assert.Equal(("Cam", "8000", true), (read.Devices[0].FriendlyName, read.Devices[0].Port, read.Devices[0].ActivateLineCrossingEvent));
            File.WriteAllText(file, "{ not json");
            Assert.False(MagicDevicesReader.Read(file, ref read));
        }

        [Fact]
        public void ShutdownRunsItsStepsInOrder()
        {
            var server = new ServerViewModel();
            var device = new DeviceViewModel("Cam", "D1", "127.0.0.1", 8000, "admin", "pw", "", "", 554, "", false, 0) { Status = DeviceStatus.EVERYTHING_OK };
            server.SubscribeToEvents(device);
            ApplicationDeviceState.Replace(new SynchronizedObservableCollection<DeviceViewModel> { device });
            ConnectedDevicesRegistry.TryRegisterSession("D1");
            var steps = new List<string>();
            var logTemp = $@"{Global.LOG_BASEDIR}\temp";
            try
            {
                ApplicationShutdownService.DisposeMonitoredRuntime("test", Services.GetRequiredService<IDeviceManager>(), server,
                    () => steps.Add($"root unsubscribed={device.EventServerCounter == 0} registry={ConnectedDevicesRegistry.RegisteredSessionCount}"),
                    () => { steps.Add("session"); Directory.CreateDirectory(logTemp); });
            }
            finally { ApplicationDeviceState.Replace(new SynchronizedObservableCollection<DeviceViewModel>()); }
            Assert.Equal(new[] { "root unsubscribed=True registry=0", "session" }, steps);
            Assert.False(Directory.Exists(logTemp));
        }

        [Fact]
        public async Task ShellyScenarioRunsOnlyInDevAgainstTheConfiguredHost()
        {
            var port = DatabaseTests.FreePort();
            using var listener = new System.Net.HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var bodies = new List<string>();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    lock (bodies) bodies.Add(context.Request.Url!.AbsolutePath + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
                    context.Response.Close();
                }
            });
            var environment = Global.AppEnvironment;
            try
            {
                DatabaseTests.DevConfig($"{{\"Shelly_Dev_Test_Enabled\": \"True\", \"Shelly_Dev_Test_Host\": \"127.0.0.1:{port}\", \"Shelly_Dev_Test_Switch_Id\": \"2\", " +
                    "\"Shelly_Dev_Test_Cycles\": \"1\", \"Shelly_Dev_Test_Off_Seconds\": \"1\", \"Shelly_Dev_Test_On_Seconds\": \"1\"}");
                var device = new DeviceLib.Uniview.UniviewDevice("127.0.0.1", 8000, "admin", "pw", 554, "D1");
                Global.AppEnvironment = AppEnvironment.PROD;
                await TorraTra.DevTools.ShellyDisconnectScenarioRunner.RunAsync(device, "test");
                Assert.Empty(bodies);

                Global.AppEnvironment = AppEnvironment.DEV;
                await TorraTra.DevTools.ShellyDisconnectScenarioRunner.RunAsync(device, "test");
                lock (bodies) Assert.Equal(new[] { false, true, true }, bodies.Select(b => b.Contains("\"on\":true")));
                Assert.All(bodies, b => Assert.Matches("^/rpc .*\"method\":\"Switch.Set\",\"params\":\\{\"id\":2,", b));
            }
            finally { Global.AppEnvironment = environment; DatabaseTests.ClearDevConfig(); }
        }
    }
}
