using BRAVANIA;
using BRAVANIA.Common.Logger;
using BRAVANIA.Services;
using BRAVANIA.Services.Devices;
using BRAVANIA.Services.Interfaces;
using BRAVANIA.Services.Logger;
using DeviceLib;
using DeviceLib.Fendator;
using Microsoft.Extensions.DependencyInjection;
using Stubs.S3;
using Xunit;

namespace TorraTra.Tests.Services
{
    [Collection("Global")]
    public class ServicesTests
    {
        static readonly IServiceProvider Services = new ServiceCollection().AddSingletonServices().BuildServiceProvider();

        static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void ExportFileRoundTripsWithTheSharedKeyAndAWrongKeyDoesNot()
        {
            var enc = Services.GetRequiredService<IEncryptionService>();
            var dir = NewFolder();
            string plain = Path.Combine(dir, "device.cfg"), sealedFile = Path.Combine(dir, "device.enc"), back = Path.Combine(dir, "back.cfg");
            File.WriteAllText(plain, "devices: A;B");

            enc.EncryptFile(plain, sealedFile, Global.SHARED_KEY);
            Assert.NotEqual(File.ReadAllBytes(plain), File.ReadAllBytes(sealedFile));
            enc.DecryptFile(sealedFile, back, Global.SHARED_KEY);
            Assert.Equal("devices: A;B", File.ReadAllText(back));

            // A wrong key of the right length fails on the padding, which is logged, not thrown.
            enc.DecryptFile(sealedFile, back, "WRONG_KEY_16_CHR");
            Assert.NotEqual("devices: A;B", File.ReadAllText(back));
            // A key that is not 16 bytes cannot be used as the IV, so nothing is encrypted.
            enc.EncryptFile(plain, sealedFile, "short");
            Assert.Empty(File.ReadAllBytes(sealedFile));
        }

        [Fact]
        public void AppSettingsAreEncryptedWithAFreshIvAndMissingOnesLeaveTheModelEmpty()
        {
            var enc = Services.GetRequiredService<IEncryptionService>();
            var dir = NewFolder();
            string settings = Path.Combine(dir, Global._APP_SETTINGS_FILE), out1 = Path.Combine(dir, "enc1.json"), out2 = Path.Combine(dir, "enc2.json");
            File.WriteAllText(settings, "{\"AWS\":{\"SecretKey\":\"s\"}}");

            Assert.True(enc.EncryptAppSettings(settings, out1));
            Assert.True(enc.EncryptAppSettings(settings, out2));
            Assert.NotEqual(File.ReadAllBytes(out1), File.ReadAllBytes(out2));
            // The private reverse that DecryptAppSettings applies to the embedded resource.
            var decrypt = enc.GetType().GetMethod("DecryptAppSettings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            Assert.Equal(File.ReadAllText(settings), decrypt.Invoke(enc, new object[] { File.ReadAllBytes(out1) }));

            Assert.False(enc.EncryptAppSettings(Path.Combine(dir, "missing.json"), out1));
            // The test host embeds no enc_appsettings.json, so the model keeps no secret.
            var model = new AmazonS3Model();
            enc.DecryptAppSettings(Global._ENC_APP_SETTINGS_FILE, model);
            Assert.Null(model.AwsSecretKey);
        }

        [Fact]
        public void CopyAndBackupReportWhetherTheCopyWasMade()
        {
            var files = Services.GetRequiredService<IFilesService>();
            var dir = NewFolder();
            string source = Path.Combine(dir, "settings.json"), blocker = Path.Combine(dir, "blocker");
            File.WriteAllText(source, "{}");
            File.WriteAllText(blocker, "");

            Assert.True(files.CopyFile(source, Path.Combine(dir, "copy.json")));
            Assert.Equal("{}", File.ReadAllText(Path.Combine(dir, "copy.json")));
            Assert.False(files.CopyFile(source, Path.Combine(dir, "missing", "copy.json")));

            Assert.True(files.BackupFile(source, Path.Combine(dir, "backup")));
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "backup"), "settings.json_*"));
            Assert.False(files.BackupFile(Path.Combine(dir, "missing.json"), Path.Combine(dir, "backup")));
            // A file where the backup folder should go cannot become that folder.
            Assert.False(files.BackupFile(source, blocker));
        }

        [Fact]
        public async Task DeviceServicesAnswerDownloadsAndTimeWithoutAnotherSdk()
        {
            var now = DateTime.Now;
            // An unrecognised brand has no recording to give; a clip without an event or device ends quietly.
            Assert.Null(await new DeviceLibServiceUnknown(new UnknownDevice()).DownloadVideoAsync(1, now, now, "clip", false, 0, 554, 0, "id", "test"));
            await new DeviceLibServiceUnknown(new UnknownDevice()).DownloadVideoAndAttachAsync("clip", 1, now, now, "id", "test");
            await new DeviceLibServiceUnknown().DownloadVideoAndAttachAsync("clip", 1, now, now, "id", "test");

            // A Fendator login handle means nothing to the smart-device SDK, even when it holds a session with the same number.
            SASMSDK.SASMSDKCS.Devices.Add(new SASMSDK.SASMSDKCS.SimulatedDevice { Address = "127.0.0.1", Port = 37041, User = "admin", Password = "pw" });
            int smartSession = SASMSDK.SASMSDKCS.NET_SDK_Login("127.0.0.1", 37041, "admin", "pw");
            Assert.Equal(DateTime.MinValue, new DeviceLibServiceFendator(new FendatorDevice { LoginId = smartSession }).GetCurrentTime(true));
            SASMSDK.SASMSDKCS.NET_SDK_Logout(smartSession);
        }

        [Fact]
        public void LoggerWritesItsDailyFileIntoTheLogFolder()
        {
            var dir = NewFolder();
            var license = Guid.NewGuid().ToString("N");
            Assert.Throws<ArgumentNullException>(() => BRAVANIALogger.Init(" ", dir, Global.ReleaseLogName, AppEnvironment.DEV, Global.AppName, "1.0"));

            BRAVANIALogger.Init(license, dir, Global.ReleaseLogName, AppEnvironment.DEV, Global.AppName, "1.0");
            BRAVANIALogger.Info("ServicesTests", "hello log");
            BRAVANIALogger.Dispose();

            var file = Assert.Single(Directory.GetFiles(dir, $"{Global.ReleaseLogName}_{license}_*.log"));
            Assert.Contains("Message: ServicesTests -> hello log", File.ReadAllText(file));
        }

        [Fact]
        public async Task LogUploadReachesTheS3StandInOnceAndSkipsDebugFiles()
        {
            var dir = NewFolder();
            File.WriteAllText(Path.Combine(dir, "BRAVANIA_Log_1.log"), "line");
            File.WriteAllText(Path.Combine(dir, "Debug_1.log"), "debug");
            var files = Services.GetRequiredService<IFilesService>();
            AmazonS3Model Model() => new AmazonS3Model { LogsPath = dir, FileExtension = Global.LOG_EXTENSION, AwsSecretKey = "secret", AwsBucketName = "bucket-" + Guid.NewGuid() };

            var first = Model();
            var bucket = first.AwsBucketName;
            Assert.True(await AmazonS3Manager.TransferLogsAsync(first, files));
            Assert.Equal("line", System.Text.Encoding.UTF8.GetString(InMemoryAmazonS3.Objects[bucket + "/BRAVANIA_Log_1.log"]));
            Assert.DoesNotContain(InMemoryAmazonS3.Objects.Keys, k => k.Contains("Debug_1"));

            // An unchanged file is not sent again.
            var second = Model();
            bucket = second.AwsBucketName;
            Assert.True(await AmazonS3Manager.TransferLogsAsync(second, files));
            Assert.DoesNotContain(InMemoryAmazonS3.Objects.Keys, k => k.StartsWith(bucket));
        }

        [Fact]
        public async Task LogUploadStopsWithoutFolderOrDecryptedSecret()
        {
            var files = Services.GetRequiredService<IFilesService>();
            Assert.False(await AmazonS3Manager.TransferLogsAsync(new AmazonS3Model { LogsPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) }, files));

            var dir = NewFolder();
            File.WriteAllText(Path.Combine(dir, "BRAVANIA_Log_2.log"), "line");
            var model = new AmazonS3Model { LogsPath = dir, FileExtension = Global.LOG_EXTENSION, AwsBucketName = "bucket-" + Guid.NewGuid() };
            var bucket = model.AwsBucketName;
            Services.GetRequiredService<IEncryptionService>().DecryptAppSettings(Global._ENC_APP_SETTINGS_FILE, model);
            Assert.False(await AmazonS3Manager.TransferLogsAsync(model, files));
            Assert.DoesNotContain(InMemoryAmazonS3.Objects.Keys, k => k.StartsWith(bucket));
        }
    }
}
