using BRAVANIA;
using BRAVANIA.Common.Database;
using Xunit;

namespace TorraTra.Tests.Database
{
    [Collection("Global")]
    public class DatabaseTests
    {
        class Matrix { public List<object> Items { get; set; } = new() { new { AlarmInName = "Door" } }; }
        class Dev
        {
            public int IDDevice { get; set; }
            public string FriendlyName { get; set; }
            public string DeviceID { get; set; }
            public string IPAddr { get; set; } = "127.0.0.1";
            public int Port { get; set; } = 8000;
            public string Username { get; set; } = "admin";
            public string Password { get; set; } = "pw";
            public string Vendor { get; set; } = "Uniview";
            public bool SubscribeToAlarmIn { get; set; } = true;
            public bool SubscribeToVideoLoss { get; set; }
            public bool IsDisconnected { get; set; }
            public Matrix VideoMatrix { get; set; } = new();
        }

        // A fresh encrypted database in a temp file, as every test that saves to one starts.
        internal static string NewDb()
        {
            Environment.SetEnvironmentVariable("BRAVANIA_DATABASE_ACCESS", "test-key");
            DatabaseManager.DATABASE_FILE = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            DatabaseManager.InitDB();
            return DatabaseManager.DATABASE_FILE;
        }

        // A loopback port that nothing listens on now.
        internal static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static readonly string DevConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "GlobalValuesDev.json");

        // Settings in Config/GlobalValuesDev.json, over the user file, as a run sets them; ClearDevConfig takes them away again.
        internal static void DevConfig(string json)
        {
            File.WriteAllText(DevConfigFile, json);
            Global.LoadGlobalConfigToDictionary();
        }

        internal static void ClearDevConfig()
        {
            File.Delete(DevConfigFile);
            Global.LoadGlobalConfigToDictionary();
        }

        [Fact]
        public void FreshDatabaseIsEncryptedAndKeepsDevicesLicenceAndServer()
        {
            var file = NewDb();
            Assert.NotEqual("SQLite format 3", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 15));

            var a = new Dev { FriendlyName = "A", DeviceID = "1" };
            var b = new Dev { FriendlyName = "B", DeviceID = "2" };
            DatabaseManager.SaveDeviceComplete(a);
            DatabaseManager.SaveDeviceComplete(b);
            var rows = DatabaseManager.GetAllDevices();
            Assert.Equal(2, rows.Count);
            Assert.Equal("pw", rows[0]["Password"]);
            Assert.Equal(1, rows[0]["SubscribeToAlarmIn"]);
            Assert.Equal(0, rows[0]["SubscribeToVideoLoss"]);
            var matrix = DatabaseManager.GetAlarmInVideoMatrix(a.IDDevice);
            Assert.Equal("Door", Assert.Single(matrix)["AlarmInName"]);

            DatabaseManager.DeleteDeviceDB(a.IDDevice);
            Assert.Equal("B", Assert.Single(DatabaseManager.GetAllDevices())["FriendlyName"]);

            DatabaseManager.SaveServerConfig("127.0.0.1", 1111, 7, 0, "T1", 60, "log", "rec", true, 1);
            var server = DatabaseManager.GetServerConfig();
            Assert.Equal("127.0.0.1", server["ServerAddress"]);
            Assert.Equal(1111, server["ServerPort"]);

            DatabaseManager.SaveLicenseInfo("LIC-1", false, 1, "app", "secret", DateTime.Now.AddDays(30), DateTime.Now, DateTime.Now, DateTime.Now.AddDays(60));
            var licence = DatabaseManager.GetLicenseInfo();
            Assert.Equal("LIC-1", licence["LicenseNumber"]);
            Assert.Equal("secret", licence["Secret"]);
        }

        // A device save waits while another database call holds the shared lock, such as a backup copying the file.
        [Fact]
        public void DeviceSaveWaitsForTheDatabaseLock()
        {
            NewDb();
            Task save;
            lock (DatabaseManager.DatabaseLock)
            {
                save = Task.Run(() => DatabaseManager.SaveDeviceComplete(new Dev { FriendlyName = "A", DeviceID = "1" }));
                Assert.False(save.Wait(2000));
            }
            Assert.True(save.Wait(30000));
            Assert.Equal("A", Assert.Single(DatabaseManager.GetAllDevices())["FriendlyName"]);
        }

        [Fact]
        public void WrongKeyCannotOpenTheDatabase()
        {
            NewDb();
            DatabaseManager.SaveDeviceComplete(new Dev { FriendlyName = "A", DeviceID = "1" });
            Environment.SetEnvironmentVariable("BRAVANIA_DATABASE_ACCESS", "other-key");
            try
            {
                Assert.Empty(DatabaseManager.GetAllDevices());
                Assert.False(EntityFrameworkManager.Initialize());
                Assert.ThrowsAny<Exception>(() => DatabaseManager.InitDB());
            }
            finally { Environment.SetEnvironmentVariable("BRAVANIA_DATABASE_ACCESS", "test-key"); }
        }

        [Fact]
        public void UserAndDevConfigFilesMerge()
        {
            try
            {
                DevConfig("{\"Enviroment\": \"DEV\"}");
                Assert.Equal("DEV", Global.GetGlobalConfig("Enviroment"));
                Assert.Equal("30", Global.GetGlobalConfig("Backup_Retention_Days"));
            }
            finally { ClearDevConfig(); }
        }
    }
}
