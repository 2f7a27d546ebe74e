using BRAVANIA;
using BRAVANIA.Common.Database;
using BRAVANIA.Services;
using BRAVANIA.Services.Interfaces;
using Link.Licensing;
using Microsoft.Extensions.DependencyInjection;
using TorraTra.Composition;
using TorraTra.Services;
using TorraTra.Services.Abstractions;
using TorraTra.ViewModel;
using TorraTra.Tests.Database;
using Xunit;
using R = TorraTra.ViewModel.LicensingViewModel.ValidationExceptionResponse;

namespace TorraTra.Tests.App
{
    // DeviceMonitorViewModel cannot be loaded here (its Visibility properties need PresentationCore),
    // so startup is reached through the container and the WPF-free parts App.OnStartup and Init join.
    [Collection("Global")]
    public class StartupTests
    {
        // Built as App.OnStartup builds it.
        static IServiceProvider NewContainer()
        {
            var services = new ServiceCollection();
            LoadServiceCollection.AddSingletonServices(services);
            services.AddTorraTraClient();
            return services.BuildServiceProvider();
        }

        // A licence as LicensingViewModel caches it after an online check, with its quotas.
        static void StoreLicence(DateTime maxOnlineValidation)
        {
            DatabaseManager.SaveLicenseInfo("LIC-1", false, 0, Guid.NewGuid().ToString(), "secret", DateTime.Now.AddDays(30), DateTime.Now, DateTime.Now, maxOnlineValidation);
            DatabaseManager.SaveLicenseQuotas(new List<Dictionary<string, string>> { new() { { "Key", "allowedBrands" }, { "Value", "[\"Uniview\"]" } } });
        }

        // LicenseManager moves the current directory to the program folder, where the key file is read.
        static string KeyFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LicenseConstants.LICENSE_FILE);

        static LicensingViewModel NewLicensing(IServiceProvider sp) => new(sp.GetRequiredService<ILicenseKeyGenerator>(), sp.GetRequiredService<ILicenseValidator>(),
            sp.GetRequiredService<IDeviceManager>(), sp.GetRequiredService<IFilesService>());

        [Fact]
        public void ContainerResolvesWhatAppOnStartupAndTheViewModelsResolve()
        {
            var sp = NewContainer();
            Assert.IsType<LicenseValidator>(sp.GetRequiredService<ILicenseValidator>());
            Assert.IsType<LicenseKeyGenerator>(sp.GetRequiredService<ILicenseKeyGenerator>());
            Assert.IsType<WpfDialogService>(sp.GetRequiredService<IDialogService>());
            Assert.Same(GatewayManager.Instance, sp.GetRequiredService<IGatewayManager>());
            Assert.IsType<DeviceMonitorApplicationService>(sp.GetRequiredService<IDeviceMonitorApplicationService>());
            Assert.NotNull(sp.GetRequiredService<IDeviceManager>());
            Assert.NotNull(sp.GetRequiredService<IApplicationService>());
            Assert.NotNull(sp.GetRequiredService<IFilesService>());
            Assert.NotNull(sp.GetRequiredService<IEncryptionService>());
            Assert.Same(sp.GetRequiredService<IDeviceManager>(), sp.GetRequiredService<IDeviceManager>());
        }

        [Fact]
        public void StoredLicenceIsUsedByLicenseManagerOnlyWhileCheckLastLicenseUpdateAllowsIt()
        {
            DatabaseTests.NewDb();
            var validator = NewContainer().GetRequiredService<ILicenseValidator>();
            StoreLicence(DateTime.Now.AddDays(60));
            DatabaseManager.LicenseUpdateLastCheck();
            Assert.Null(LicenseManager.GetLicenseKey(validator));   // no key file: nothing is asked
            File.WriteAllText(KeyFile, "key");
            try
            {
                // The validator refuses; within the grace period the stored licence answers.
                Assert.True(DatabaseManager.CheckLastLicenseUpdate());
                Assert.Equal("LIC-1", LicenseManager.GetLicenseKey(validator));

                // A last check older than 30 days ends the grace period.
                DatabaseManager.UpdateTableDB("t_license", "LicenseLastCheck = @d", "1 = 1",
                    new Microsoft.Data.Sqlite.SqliteParameter("@d", DateTime.Now.AddDays(-31).ToString("dd/MM/yyyy HH:mm:ss")));
                Assert.Null(LicenseManager.GetLicenseKey(validator));

                // So does a maximum online validation date in the past, and a licence never checked.
                StoreLicence(DateTime.Now.AddDays(-1));
                DatabaseManager.LicenseUpdateLastCheck();
                Assert.Null(LicenseManager.GetLicenseKey(validator));
                StoreLicence(DateTime.Now.AddDays(60));
                Assert.Null(LicenseManager.GetLicenseKey(validator));
            }
            finally { File.Delete(KeyFile); }
        }

        [Fact]
        public void ValidateLicenseRefusesEvenWithAStoredLicenceAndEnablesNoBrand()
        {
            DatabaseTests.NewDb();
            var sp = NewContainer();
            StoreLicence(DateTime.Now.AddDays(60));
            DatabaseManager.LicenseUpdateLastCheck();
            LicenseManager.GetLicenseKey(sp.GetRequiredService<ILicenseValidator>());   // as App.LoadLicense: current directory set
            var licensing = NewLicensing(sp);

            File.WriteAllText(KeyFile, "key");
            try
            {
                // A background recheck (callback) keeps the key file and the validity flag.
                Assert.Equal((int)R.INVALID_LICENSE_NUMBER, licensing.ValidateLicense(callbackActivated: true));
                Assert.True(File.Exists(KeyFile));
                Assert.True(licensing.LicenseIsValid);

                // The startup check refuses, deletes the key file and marks the licence invalid.
                Assert.Equal((int)R.INVALID_LICENSE_NUMBER, licensing.ValidateLicense(callbackActivated: false));
                Assert.False(File.Exists(KeyFile));
                Assert.False(licensing.LicenseIsValid);
                Assert.DoesNotContain(sp.GetRequiredService<IDeviceManager>().AllowedBrands, b => b.Value);
                Assert.Equal((int)R.MISSING_LICENSE_KEY, licensing.ValidateLicense());

                // A new key is refused before any key file is written.
                licensing.LicenseKey = "NEW-KEY";
                Assert.Equal((int)R.GENERATION_KEY_LICENSE_ERROR, licensing.CreateLicense());
                Assert.False(File.Exists(KeyFile));
            }
            finally { File.Delete(KeyFile); }
        }

        [Fact]
        public void InitsArcServerStepBuildsTheServerFromStoredSettingsAndTheLicenceTechnology()
        {
            DatabaseTests.NewDb();
            var sp = NewContainer();
            DatabaseManager.SaveServerConfig("127.0.0.1", 1111, 7, 0, "T1", 60, "log", "rec", true, 1);
            var licensing = NewLicensing(sp);
            Assert.Equal((int)R.MISSING_LICENSE_KEY, licensing.ValidateLicense());

            var server = DeviceMonitorApplicationStartup.CreateAndConfigureServer(licensing, sp.GetRequiredService<IFilesService>());
            Assert.Equal("127.0.0.1", server.ServerAddress);
            Assert.Equal(1111, server.ServerPort);
            Assert.Equal(licensing.CRATech, server.SelectedServer);
        }
    }
}
