/*
 * Runs startup in a set order: culture, splash, global config and database, the DI container, then
 * the licence key, asking for one through AddLicenseKey if none is stored. Once a key exists it
 * enforces a single running copy with a product-named mutex and initialises logging and settings.
 * In PROD it also starts a five-minute log upload loop. It then builds the main view model, starts
 * hosted services only when the licence validates, and shows MainWindow, whose Loaded event closes
 * the splash. Failures during licence loading or main-window creation end the process through
 * ForceFinishCurrentBRAVANIA.
 */
using Link.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using BRAVANIA;
using BRAVANIA.Common;
using BRAVANIA.Common.Database;
using BRAVANIA.Common.Extensions;
using BRAVANIA.Common.Logger;
using BRAVANIA.Common.Utils;
using BRAVANIA.Services;
using TorraTra.Composition;
using BRAVANIA.Services.Interfaces;
using BRAVANIA.Services.Logger;
using TorraTra.Properties;
using TorraTra.Services;
using TorraTra.ViewModel;
using TorraTra.Views;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BRAVANIA.TorraTra.Views;
using Color = System.Windows.Media.Color;

namespace TorraTra
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Created when App is constructed, so it exists before OnStartup shows it.
        /// </summary>
        SplashWindow splash = new SplashWindow();
        /// <summary>
        /// Static so the product-named mutex stays held for as long as this copy runs.
        /// </summary>
        private static Mutex? theMutex;
        private string licenseKey;
        /// <summary>
        /// Set only by StartHostedServices, so OnExit stops services only if they were started.
        /// </summary>
        private IEnumerable<IHostedService>? _hostedServices;

        /// <summary>
        /// <para>DI container root. Created in <see cref="OnStartup"/>.</para>
        /// </summary>
        public static IServiceProvider? Services { get; private set; }

        public App()
        {
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Spanish culture with '.' forced as the decimal separator, so 2.5 formats and parses
            // as 2.5 rather than 2,5; also made the default culture for new threads.
            CultureInfo theCulture = new CultureInfo("es-ES");
            theCulture.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = theCulture;
            Thread.CurrentThread.CurrentUICulture = theCulture;
            CultureInfo.DefaultThreadCurrentCulture = theCulture;

            // Avoid application closing when showing child windows
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            splash.ShowActivated = true;
            splash.Show();
            splash.Activate();

            // Init application app settings
            Global.LoadGlobalConfigToDictionary();

            // Initialize DB before any DI resolution.
            DatabaseManager.InitDB();

            // LoadLicense resolves its services from App.Services, so the container has to be
            // built before the licence is read.
            var services = new ServiceCollection();
            LoadServiceCollection.AddSingletonServices(services);
            services.AddTorraTraClient();

            Services = services.BuildServiceProvider();
            // LICENSE_INFO is removed before every licence load; LICENSE_FILE stays in place here.
            Services.GetRequiredService<IFilesService>().DeleteFile(LicenseConstants.LICENSE_INFO);

            // Load the license.
            this.licenseKey = this.LoadLicense();
            // A null key means LoadLicense has already asked for the process to finish; returning
            // keeps the rest of startup from running.
            if (licenseKey == null)
            {
                return;
            }

            // "Ensure that only one application instance is running."
            theMutex = new Mutex(true, Global.PRODUCT_NAME, out bool createdNew);
            // InitGlobalSettings sets AppEnvironment and initialises BRAVANIALogger, so it has to run
            // before the duplicate branch logs and before the PROD check below.
            UnhandledExceptionHandler.Init();
            InitGlobalSettings(licenseKey);

            if (!createdNew)
            {
                theMutex = new Mutex(true, Global.PRODUCT_NAME, out createdNew);
                BRAVANIALogger.InfoStatus(Global.LOG_GENERIC_SENDER + " duplicado", "BRAVANIA is already running. This instance will be closed.");
                BRAVANIALogger.Dispose();
                Services.GetRequiredService<IApplicationService>().ForceFinishCurrentBRAVANIA("stop_by_bravania_already_running");
            }
            Services.GetRequiredService<IApplicationService>().RegisterTaskService(Global.BRAVANIASupervisor);
            BRAVANIALogger.InfoStatus("[START_BRAVANIA]", "Iniciando aplicación...");
            // UAT and DEV never start the log upload loop.
            if (Global.AppEnvironment == AppEnvironment.PROD)
            {
                InitBackgroundWorker();
            }

            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            MigrateForOldVersions();

            base.OnStartup(e);

            try
            {
                // Build MainWindow from the DI container.
                var sp = Services;
                var viewModel = new DeviceMonitorViewModel(
                    sp.GetRequiredService<ILicenseValidator>(),
                    sp.GetRequiredService<ILicenseKeyGenerator>(),
                    sp.GetRequiredService<IDialogService>(),
                    sp.GetRequiredService<TorraTra.Services.Abstractions.IGatewayManager>(),
                    sp.GetRequiredService<TorraTra.Services.Abstractions.IDeviceMonitorApplicationService>(),
                    sp.GetRequiredService<IDeviceManager>(),
                    sp.GetRequiredService<IApplicationService>(),
                    sp.GetRequiredService<IFilesService>()
                );

                // Only a Valid result initialises the view model and starts hosted services, but
                // MainWindow is shown in either case.
                if (viewModel.LicensingViewModel.ValidateLicense(callbackActivated: false) == LicenseValidationResult.Valid)
                {
                    viewModel.Init();
                    StartHostedServices();
                }

                MainWindow = new MainWindow(viewModel);
                MainWindow.Loaded += MainWindow_Loaded;
                MainWindow.ShowActivated = true;
                MainWindow.Show();
                MainWindow.Activate();
            }
            catch
            {
                // Any exception while building or showing MainWindow ends the process through the
                // application service.
                Services.GetRequiredService<IApplicationService>().ForceFinishCurrentBRAVANIA("stop_by_mainwindow_creation");
            }
        }

        /// <summary>
        /// Initializes and starts the hosted services when SQS is enabled.
        /// </summary>
        private void StartHostedServices()
        {
            // With SQS disabled nothing starts and _hostedServices stays null.
            if (!Global.IsSqsEnabled)
            {
                return;
            }

            // Start all registered IHostedService instances
            _hostedServices = Services?.GetServices<IHostedService>();
            if (_hostedServices != null)
                foreach (var service in _hostedServices)
                {
                    // StartAsync is not awaited, so startup carries on at once; the continuation
                    // runs only when a start faults and logs the flattened exception.
                    service.StartAsync(default).ContinueWith(t =>
                    {
                        BRAVANIALogger.Error("App",
                            $"IHostedService '{service.GetType().Name}' falló al arrancar.",
                            t.Exception?.Flatten());
                    }, TaskContinuationOptions.OnlyOnFaulted);
                }
        }

        /// <summary>
        /// Stops the started services one at a time, each with its own five-second token, and waits
        /// for each stop on a pool thread, so the UI thread does not return before it ends; an error
        /// from one service is logged and the next is still stopped before base.OnExit runs.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            if (_hostedServices != null)
            {
                BRAVANIALogger.Info("App_OnExit", "Stopping hosted services...");
                foreach (var service in _hostedServices)
                {
                    try
                    {
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        Task.Run(() => service.StopAsync(cts.Token)).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        BRAVANIALogger.Error("App_OnExit", $"Error stopping IHostedService {service.GetType().Name}", ex);
                    }
                }
            }
            base.OnExit(e);
        }

        #region Global Settings Initialization
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            splash.Close();
        }

        /// <summary>
        /// AppEnvironment is set before BRAVANIALogger.Init because the logger takes it as an argument.
        /// </summary>
        private void InitGlobalSettings(string license)
        {
            Global.AppEnvironment = GetAppEnvironment();
            Global.LicenseId = license;

            BRAVANIALogger.Init(license, Global.LOG_BASEDIR, Global.ReleaseLogName, Global.AppEnvironment, Global.AppName, Global.AppVersion);
            Global.ForcePortsLog = Convert.ToBoolean(Global.GetGlobalConfig("Bool_Force_Ports_Log"));
            Global.ReportWindowsPorts = Convert.ToBoolean(Global.GetGlobalConfig("Bool_Report_Windows_Ports"));
        }
        #endregion

        #region Background Worker

        /// <summary>
        /// Waits half a second, then schedules SendLogsToS3 every five minutes, using the model
        /// from PerformGetModelCallback.
        /// </summary>
        private async void InitBackgroundWorker()
        {
            await Task.Delay(500);
            var cts = new CancellationTokenSource();
            RunRecurringTask(() => SendLogsToS3(PerformGetModelCallback), minutes: 5, token: cts.Token);
        }

        /// <summary>
        /// Runs a recurring background task with a determined interval (in minutes).
        /// </summary>
        /// <param name="action">Action to be executed.</param>
        /// <param name="minutes">Interval in minutes between executions.</param>
        /// <param name="token">Cancellation token to stop the task.</param>
        private void RunRecurringTask(Action action, int minutes, CancellationToken token = default)
        {
            if (action == null) return;
            TaskExtension.Run("RunRecurringTask", async () =>
            {
                // The action runs before each wait, so with minutes 5 uploads start at about 0.5
                // s, 5 min 0.5 s, 10 min 0.5 s and so on. Because SendLogsToS3 is async void,
                // Invoke returns at its first await, so each interval counts from the start of an
                // upload, not its end.
                while (!token.IsCancellationRequested)
                {
                    action.Invoke();
                    // Cancelling the token also cuts the current wait short, because Task.Delay
                    // then throws instead of waiting out the interval.
                    await Task.Delay(TimeSpan.FromMinutes(minutes), token);
                }
            });
        }

        #endregion

        #region Logger
        public delegate AmazonS3Model GetModelCallback();
        /// <summary>
        /// Builds a fresh model on every call, clears its LogsPathTemp directory, then transfers
        /// the logs; any exception is logged at debug level and the next scheduled run tries again.
        /// </summary>
        private async void SendLogsToS3(GetModelCallback callback)
        {
            try
            {
                AmazonS3Model amazonS3 = callback();
                Services!.GetRequiredService<IFilesService>().DeleteDirectory(amazonS3.LogsPathTemp);
                await AmazonS3Manager.TransferLogsAsync(amazonS3, Services.GetRequiredService<IFilesService>());
            }
            catch
            {
                BRAVANIALogger.Debug(nameof(SendLogsToS3), "Process busy. Try again later.");
            }
        }

        public AmazonS3Model PerformGetModelCallback()
        {
            // The log location, extension and licence key are set here; DecryptAppSettings then
            // receives the model together with the encrypted settings file.
            var aws_config = new AmazonS3Model
            {
                LogsPath = Global.LOG_BASEDIR,
                FileExtension = Global.LOG_EXTENSION,
                LicenseKey = licenseKey
            };

            Services!.GetRequiredService<IEncryptionService>().DecryptAppSettings(Global._ENC_APP_SETTINGS_FILE, aws_config);

            return aws_config;
        }
        #endregion

        // Returns the valid license key, or null when there is none / the user declined.
        private string? LoadLicense()
        {
            // isBravaniaKilled gathers the two failure paths so the finally block ends the process for
            // either one.
            string? currentLicenseKey = null;
            bool isBravaniaKilled = false;

            try
            {
                var validatorLicense = Services!.GetRequiredService<ILicenseValidator>();
                var licenseGenerator = Services!.GetRequiredService<ILicenseKeyGenerator>();

                currentLicenseKey = LicenseManager.GetLicenseKey(validatorLicense);
                if (currentLicenseKey == null)
                {
                    // Dispatcher.Invoke runs the modal dialog on the UI thread and returns only
                    // after it closes; the key is then read again, so closing the dialog without a
                    // successful save leaves it null.
                    this.Dispatcher.Invoke(() =>
                    {
                        AddLicenseKey windowLicense = new AddLicenseKey(new LicensingViewModel(licenseGenerator, validatorLicense,
                            Services!.GetRequiredService<IDeviceManager>(),
                            Services!.GetRequiredService<IFilesService>()));
                        _ = windowLicense.ShowDialog();
                    });
                    currentLicenseKey = LicenseManager.GetLicenseKey(validatorLicense);
                    if (currentLicenseKey == null) isBravaniaKilled = true;
                }
            }
            catch
            {
                // License file could be corrupted. BRAVANIA must force deleting license files.
                isBravaniaKilled = true;
                // Any exception during the lookup or the dialog is treated as corrupt licence
                // files: both files are deleted and the process is finished.
                DeleteLicenseFiles();
            }
            finally
            {
                if (isBravaniaKilled)
                    Services!.GetRequiredService<IApplicationService>().ForceFinishCurrentBRAVANIA("stop_by_license_load");
            }

            return currentLicenseKey;
        }

        /// <summary>
        /// An error from either delete is logged at debug level and swallowed; if the first delete
        /// throws, the second is skipped.
        /// </summary>
        private void DeleteLicenseFiles()
        {
            try
            {
                Services!.GetRequiredService<IFilesService>().DeleteFile(LicenseConstants.LICENSE_FILE);
                Services!.GetRequiredService<IFilesService>().DeleteFile(LicenseConstants.LICENSE_INFO);
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Debug(nameof(DeleteLicenseFiles), ex);
            }
        }

        /// <summary>
        /// Matches the Enviroment value exactly: "UAT" and "PROD" map to those environments, and
        /// anything else, including "prod" in lower case or a missing value, gives DEV.
        /// </summary>
        private AppEnvironment GetAppEnvironment()
        {
            return Global.GetGlobalConfig("Enviroment") switch
            {
                "UAT" => AppEnvironment.UAT,
                "PROD" => AppEnvironment.PROD,
                _ => AppEnvironment.DEV,
            };
        }

        /// <summary>
        /// Copies the old manufacturer folder under CommonApplicationData into the current
        /// MANUFACTURER\PRODUCT_NAME folder on every start.
        /// </summary>
        private void MigrateForOldVersions()
        {
            const string oldManufacturer = "Draravo";
            const string oldProductName = "Draravo Device Monitor";
            string oldPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + oldManufacturer + "\\" + oldProductName;
            string newPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + Global.MANUFACTURER + "\\" + Global.PRODUCT_NAME;
            Services!.GetRequiredService<IFilesService>().CopyDirectory(oldPath, newPath, true);
        }
    }
}
