/*
 * Backs the main device-monitoring window. The constructor resolves services and subscribes to
 * licensing and network events, and Init must run next: it creates every command, builds and
 * re-initialises the ARC server, starts the gateway and loads devices into the collection shared
 * through ApplicationDeviceState. That collection is shown through a grouped, sorted and filtered
 * collection view. Device commands check for duplicates and, for Uniview cloud logins, probe the
 * device. They then queue the work on DeviceWorkspaceService and pass callbacks for persistence,
 * connected-device sync and UI refresh. Shutdown sets alreadyClosing, flags the devices and tears
 * down the runtime through ApplicationShutdownService.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using TorraTra.Helpers;
using DeviceLib.Interfaces;
using BRAVANIA;
using BRAVANIA.Common.Extensions;
using BRAVANIA.Common.Utils;
using static BRAVANIA.DeviceLib.DeviceDataStructure;
using BRAVANIA.Services.Interfaces;
using BRAVANIALogger = BRAVANIA.BRAVANIALogger;
using Link.Licensing;
using BRAVANIA.Common;
using TorraTra.Services;
using TorraTra.Services.Abstractions;
using IGatewayHost = TorraTra.Services.Abstractions.IGatewayHost;
using ExportType = TorraTra.ViewModel.ExportType;
using GatewayContext = TorraTra.Services.GatewayContext;
using GatewayHostAdapter = TorraTra.Services.GatewayHostAdapter;
using GatewayManager = TorraTra.Services.GatewayManager;
using MonitoredDevicesRegistry = TorraTra.Services.MonitoredDevicesRegistry;
using SdkCallbackDispatcher = TorraTra.Services.SdkCallbackDispatcher;
using Global = BRAVANIA.Global;

namespace TorraTra.ViewModel;

/// <summary>
/// Implements the Ezviz session host and export-dialog session interfaces, so the Ezviz coordinator
/// and the export dialog can call back into this instance.
/// </summary>
public sealed class DeviceMonitorViewModel : INotifyPropertyChanged, IDisposable, EzvizCloudCoordinator.IEzvizSessionHost, IExportDevicesDialogSession
{
    /// <summary>
    /// Created in Init only after the server exists. Until then EzvizConnect and
    /// LoadEzvizDeviceList are no-ops because of the null-conditional calls.
    /// </summary>
    private EzvizCloudCoordinator? ezvizCoordinator;
    /// <summary>
    /// Static, so every instance passes the same lock object to the export service along with the
    /// live device collection.
    /// </summary>
    private static readonly object deviceConfigLock = new();


    /// <summary>Servicio de diálogos WPF o nulo para hosts/pruebas.</summary>
    private readonly IDialogService dialogService;

    private readonly IGatewayManager gatewayManager;
    private readonly IDeviceMonitorApplicationService applicationService;
    private readonly IDeviceManager deviceManager;
    private readonly IApplicationService applicationLifecycleService;
    private readonly IFilesService filesService;
    /// <summary>
    /// Set first thing in PrepareForClose. It is read by the gateway through IsClosing and by
    /// CloseAndRestartBRAVANIA, which returns early once a close has begun.
    /// </summary>
    private bool alreadyClosing;
    /// <summary>
    /// Built once in the constructor from parallelism and handed to the gateway through the
    /// GetParallelOptions delegate.
    /// </summary>
    private ParallelOptions parallelOptions;
    private int parallelism;
    /// <summary>
    /// Makes Dispose(bool) run its cleanup only once; later calls do nothing.
    /// </summary>
    private bool disposedValue;

    /// <summary>Evita diálogos de licencia concurrentes.</summary>
    private bool licenseKeyDialogShowing;

    /// <summary>Suscripción que se cancela en Dispose.</summary>
    private NetworkAvailabilityChangedEventHandler? networkAvailabilityHandler;

    /// <summary>
    /// Incremented atomically through the gateway context's IncrementInitializedDevices delegate,
    /// because several workers may report at once.
    /// </summary>
    private int theInitializedDevices;

    #region Constructors

    /// <summary>
    /// Inicializa un nuevo <see cref="DeviceMonitorViewModel"/> con licenciamiento.
    /// </summary>
    /// <param name="licenseValidator">Validador de licencias.</param>
    /// <param name="licenseKeyGenerator">Generador de claves de licencia.</param>
    /// <param name="dialogService">Diálogos; si es null se usa un valor sustituto no visual.</param>
    /// <param name="gatewayManager">Gestión de ARC y cuenta Ezviz; si es null se usa <see cref="GatewayManager.Instance"/>.</param>
    /// <param name="applicationService">Sustituible en pruebas.</param>
    /// <param name="deviceManager">Sustituible en pruebas.</param>
    /// <param name="applicationLifecycleService">Sustituible en pruebas.</param>
    /// <param name="filesService">Sustituible en pruebas.</param>
    public DeviceMonitorViewModel(
        ILicenseValidator licenseValidator,
        ILicenseKeyGenerator licenseKeyGenerator,
        IDialogService? dialogService = null,
        IGatewayManager? gatewayManager = null,
        IDeviceMonitorApplicationService? applicationService = null,
        IDeviceManager? deviceManager = null,
        IApplicationService? applicationLifecycleService = null,
        IFilesService? filesService = null)
    {
        // A missing dialog service is replaced with NullDialogService, so the dialog calls later
        // in this class never dereference null.
        this.dialogService = dialogService ?? new NullDialogService();
        // Each optional service falls back to the App.Services container. GetRequiredService
        // throws if the type was never registered, so a missing registration fails construction
        // here.
        this.deviceManager = deviceManager
                             ?? App.Services.GetRequiredService<IDeviceManager>();
        this.applicationLifecycleService = applicationLifecycleService
                                          ?? App.Services.GetRequiredService<IApplicationService>();
        this.filesService = filesService
                                          ?? App.Services.GetRequiredService<IFilesService>();
        
        // Uses the resolved deviceManager and filesService fields, so it must come after those two
        // assignments.
        theLicensingViewModel = new LicensingViewModel(
            licenseKeyGenerator,
            licenseValidator,
            this.deviceManager,
            this.filesService
            );
        // The thread count is the processor count times the Processor_Parallel factor, rounded up.
        // With 8 cores and factor 0.5 this gives 4; with 6 cores and 0.3 it gives ceil(1.8) = 2.
        // double.Parse reads the config text with the current culture's number format.
        parallelism = Convert.ToInt32(Math.Ceiling(Environment.ProcessorCount * double.Parse(Global.GetGlobalConfig("Processor_Parallel"))));
        parallelOptions = new ParallelOptions() { MaxDegreeOfParallelism = parallelism };
        // The gateway falls back to the process-wide GatewayManager.Instance rather than the DI
        // container.
        this.gatewayManager = gatewayManager ?? GatewayManager.Instance;
        this.applicationService = applicationService
                                  ?? App.Services.GetRequiredService<IDeviceMonitorApplicationService>();
        // Kept as a named method so Dispose(bool) can remove exactly this handler.
        theLicensingViewModel.PropertyChanged += OnLicensingViewModelPropertyChanged;

        // The handler is kept in a field so Dispose(bool) can unsubscribe the same delegate
        // instance. It only logs whether the network became available.
        networkAvailabilityHandler = (_, e) =>
        {
            var state = e.IsAvailable ? "available" : "not available";
            BRAVANIALogger.Warning(Global.LOG_GENERIC_SENDER ?? "", $"The network is {state}.");
        };
        // NetworkChange.NetworkAvailabilityChanged is a static event, so the subscription lasts
        // for the life of the process unless Dispose removes it.
        NetworkChange.NetworkAvailabilityChanged += networkAvailabilityHandler;
    }

    /// <summary>
    /// Reacciona a cambios de licencia y pide registrar una clave si ha desaparecido la validez.
    /// </summary>
    /// <param name="sender">Origen del evento.</param>
    /// <param name="args">Propiedad modificada.</param>
    private void OnLicensingViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
        // License changes can arrive off the UI thread, so the dialog is shown through a
        // synchronous Dispatcher.Invoke. With no current Application nothing is shown.
        if (args.PropertyName == nameof(LicensingViewModel.LicenseIsValid))
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (!theLicensingViewModel.LicenseIsValid && !licenseKeyDialogShowing)
                {
                    // The flag is set before the modal dialog opens and cleared in finally, even
                    // if the dialog throws. A notification that arrives while the dialog is still
                    // open sees the flag and does not stack a second dialog.
                    licenseKeyDialogShowing = true;
                    try
                    {
                        dialogService.ShowAddLicenseKeyDialog(theLicensingViewModel);
                    }
                    finally
                    {
                        licenseKeyDialogShowing = false;
                    }
                }
            });
        }
        else if (args.PropertyName == nameof(LicensingViewModel.RestartApplication))
        {
            // Any change notification for RestartApplication triggers a restart; the property's
            // new value is not checked.
            applicationLifecycleService.RestartBRAVANIA(Global.LOG_GENERIC_SENDER);
        }
    }

    #endregion

    /// <summary>
    /// The shared state is replaced first, so the devices property already returns the new
    /// collection when its change is raised. The view is then rebuilt, because a collection view
    /// belongs to a single source collection.
    /// </summary>
    private void ReplaceMonitoredDevicesCollection(SynchronizedObservableCollection<DeviceViewModel> next)
    {
        ApplicationDeviceState.Replace(next);
        OnPropertyChanged(nameof(devices));
        ConfigureDevicesCollectionView();
    }

    private void ConfigureDevicesCollectionView()
    {
        // WPF returns one default view per source collection. A newly supplied collection
        // therefore gets a fresh view with no grouping, sorting or filter yet.
        DevicesCollectionView = CollectionViewSource.GetDefaultView(devices);

        if (DevicesCollectionView is ListCollectionView listView)
        {
            // The count checks keep a second call on the same collection from adding duplicate
            // group or sort descriptions to the shared default view.
            if (listView.GroupDescriptions.Count == 0)
            {
                listView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DeviceViewModel.Group)));
            }

            if (listView.SortDescriptions.Count == 0)
            {
                // Sorting by Group first keeps items in the same order as the groups, then by
                // FriendlyName within each group.
                listView.SortDescriptions.Add(new SortDescription(nameof(DeviceViewModel.Group), ListSortDirection.Ascending));
                listView.SortDescriptions.Add(new SortDescription(nameof(DeviceViewModel.FriendlyName), ListSortDirection.Ascending));
            }
        }

        // The filter is assigned again on every call, because a new view starts without one.
        DevicesCollectionView.Filter = FilterDeviceListItem;
        OnPropertyChanged(nameof(DevicesCollectionView));
        DevicesCollectionView.Refresh();
    }

    private void RefreshDevicesCollectionViewOnUiThread()
    {
        // Refreshing re-runs FilterDeviceListItem and re-sorts. The SelectedDevice notification
        // lets bindings re-evaluate the selection after the refresh.
        void refresh()
        {
            DevicesCollectionView?.Refresh();
            OnPropertyChanged(nameof(DevicesCollectionView));
            OnPropertyChanged(nameof(SelectedDevice));
        }

        var dispatcher = Application.Current?.Dispatcher;

        // With no Application, as under a test host, or when already on the UI thread, the refresh
        // runs inline.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            refresh();
            return;
        }

        // Invoke blocks the calling worker until the UI thread has finished the refresh.
        dispatcher.Invoke(refresh);
    }

    private bool FilterDeviceListItem(object candidate)
    {
        // Items that are not DeviceViewModel instances are hidden.
        if (candidate is not DeviceViewModel deviceViewModel)
            return false;

        // The connectivity filter is applied first and the search text only narrows its result.
        // Online needs both the ONLINE level and EVERYTHING_OK. Warning keeps any status other
        // than EVERYTHING_OK, UNKNOWN_DEVICE and DEVICE_OFFLINE. A filter value not listed here
        // passes every device.
        bool matchesConnectivityFilter = SelectedConnectivityFilter switch
        {
            DeviceListFilter.All => deviceViewModel.ConnectivityLevel >= DeviceViewModel.ConnectivityLevels.UNKNOWN,
            DeviceListFilter.Online => deviceViewModel.ConnectivityLevel == DeviceViewModel.ConnectivityLevels.ONLINE
                                       && deviceViewModel.Status == DeviceStatus.EVERYTHING_OK,
            DeviceListFilter.Offline => deviceViewModel.ConnectivityLevel == DeviceViewModel.ConnectivityLevels.OFFLINE,
            DeviceListFilter.Unknown => deviceViewModel.ConnectivityLevel == DeviceViewModel.ConnectivityLevels.UNKNOWN,
            DeviceListFilter.Warning => deviceViewModel.Status != DeviceStatus.EVERYTHING_OK
                                        && deviceViewModel.Status != DeviceStatus.UNKNOWN_DEVICE
                                        && deviceViewModel.Status != DeviceStatus.DEVICE_OFFLINE,
            _ => true
        };

        if (!matchesConnectivityFilter)
            return false;

        // A blank search keeps every device that passed the connectivity stage.
        if (string.IsNullOrWhiteSpace(DeviceSearchText))
            return true;

        return deviceViewModel.FriendlyName?.IndexOf(DeviceSearchText, StringComparison.OrdinalIgnoreCase) >= 0
               || deviceViewModel.IPAddr?.IndexOf(DeviceSearchText, StringComparison.OrdinalIgnoreCase) >= 0
               || deviceViewModel.DeviceID?.IndexOf(DeviceSearchText, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    #region Gateway Manager

    /// <summary>
    /// Each call wraps a newly built context whose delegates read this instance's fields when
    /// invoked.
    /// </summary>
    private IGatewayHost CreateGatewayHost() => new GatewayHostAdapter(CreateGatewayContext());

    #endregion

    #region App initialization and commands

    /// <summary>
    /// Inicializa comandos, cliente ARC, registros y carga inicial de dispositivos.
    /// </summary>
    public void Init()
    {
        Title = "TorraTra";

        // The commands are created before any other step, because the server and draft handlers
        // wired below call RaiseCanExecuteChanged on them.
        EditServerSettingsCommand = new DelegateCommand(() => EditServerSettingsCommand_Execute());
        CommitServerSettingsEditCommand = new DelegateCommand(() => CommitServerSettingsEditCommand_Execute(), () => CommitServerSettingsEditCommand_CanExecute());
        CancelServerSettingsEditCommand = new DelegateCommand(() => CancelServerSettingsEditCommand_Execute());

        NewDeviceCommand = new DelegateCommand(() => NewDevice_Execute(), () => NewDevice_CanExecute());
        DeleteDeviceCommand = new DelegateCommand(() => DeleteDevice_Execute(), () => DeleteDevice_CanExecute());
        EditDeviceCommand = new DelegateCommand(() => EditDevice_Execute(), () => EditDevice_CanExecute());
        CommitEditDeviceCommand = new DelegateCommand(() => CommitEditDevice_Execute(), () => CommitEditDevice_CanExecute());
        CancelEditDeviceCommand = new DelegateCommand(() => CancelEditDevice_Execute(), () => CancelEditDevice_CanExecute());
        ReconnectDeviceCommand = new DelegateCommand(() => ReconnectDeviceCommand_Execute(), () => ReconnectDeviceCommand_CanExecute());
        DisconnectDeviceCommand = new DelegateCommand(() => DisconnectDeviceCommand_Execute(), () => DisconnectDeviceCommand_CanExecute());
        SaveDeviceConfigCommand = new DelegateCommand(() => SaveDeviceconfig_Execute());
        LoadEzvizDevicesCommand = new DelegateCommand(() => LoadEzvizDevicesCommand_Execute(), () => LoadEzvizDevicesCommand_CanExecute());
        ReconnectAllDevicesCommand = new DelegateCommand(() => ReconnectAllDevicesCommand_Execute(), () => ReconnectAllDevicesCommand_CanExecute());
        SaveSelectedDeviceSubscriptionsCommand = new DelegateCommand(() => SaveSelectedDeviceSubscriptionsCommand_Execute());
        SaveSelectedDeviceVideoMatrixCommand = new DelegateCommand(() => SaveSelectedDeviceVideoMatrixCommand_Execute());
        ReinitServerCommand = new DelegateCommand(() => ReinitServerCommand_Execute());
        // The dialog commands pass this instance, so each dialog binds to and acts on the same
        // view model.
        OpenDeviceRegistrationCommand = new DelegateCommand(() => dialogService.ShowDeviceRegistrationDialog(this));
        OpenImportExportDialogCommand = new DelegateCommand(() => dialogService.ShowImportExportDialog(this));
        OpenServerSettingsDialogCommand = new DelegateCommand(() =>
        {
            // An edit session on the server settings is opened before the dialog appears. The
            // dialog then works against it and ends with either the commit or the cancel command.
            EditServerSettingsCommand.Execute(null);
            dialogService.ShowServerSettingsDialog(this);
        });
        OpenHelpDialogCommand = new DelegateCommand(() => dialogService.ShowHelpDialog(this));
        OpenAboutDialogCommand = new DelegateCommand(() => dialogService.ShowAboutDialog(this));
        // Every change to the registration draft re-queries NewDevice_CanExecute, so the add
        // button tracks the required fields.
        newDeviceDraft.PropertyChanged += (_, _) => NewDeviceCommand?.RaiseCanExecuteChanged();

        // Only debug builds show the developer controls and get the export command. Otherwise
        // ExportDevicesCommand_DEV stays null and both visibilities stay Collapsed.
        if (Global.AppEnvironment == AppEnvironment.Debug)
        {
            DevModeVisibility = Visibility.Visible;
            ExportDevModeVisibility = Visibility.Visible;
            ExportDevicesCommand_DEV = new DelegateCommand(() => ExportOnlineCommand_Execute());
        }

        // This runs before the allowed brands are read and before deviceManager.Init.
        DeviceMonitorApplicationStartup.RunPreGatewayInfrastructure();

        // Lists only the brands whose flag is true, for example "Uniview, Dahua". It writes the
        // backing field directly, so no change notification is raised. With no brand enabled, the
        // join replaces the default message with an empty string.
        theAllowedBrands = string.Join(", ",
            deviceManager.AllowedBrands
            .Where(x => x.Value)
            .Select(x => x.Key));

        // The device manager is initialised before the server is created, and the server is
        // created before it is attached to the application service and re-initialised.
        deviceManager.Init();
        server = DeviceMonitorApplicationStartup.CreateAndConfigureServer(theLicensingViewModel, filesService);
        applicationService.AttachServerArcContext(server);

        // Any server property change re-queries whether the pending server settings edit can be
        // committed.
        server.PropertyChanged += (object? sender, PropertyChangedEventArgs e) =>
        {
            CommitServerSettingsEditCommand.RaiseCanExecuteChanged();
        };

        applicationService.ReinitServer();

        // Bound after the server exists. The binding takes a delegate, so a server created later
        // by EnsureArcServerIfNull is still seen.
        BindArcGatewayConnectionState();

        // The coordinator gets SyncGlobalDevicesConnected as a callback, so Ezviz changes can
        // refresh the connected-device registry.
        ezvizCoordinator = new EzvizCloudCoordinator(theLicensingViewModel, server, SyncGlobalDevicesConnected, deviceManager);

        // The gateway is initialised only after the coordinator exists, because its context's
        // EzvizConnect and LoadEzvizDeviceList delegates go through the coordinator.
        gatewayManager.Initialize(CreateGatewayHost());
        // Starts the Ezviz account timer with first argument 0 and an interval read from
        // Timer_Server_Status_Minutes.
        gatewayManager.StartEzvizAccountTimer(0, Convert.ToInt32(Global.GetGlobalConfig("Timer_Server_Status_Minutes")));

        try
        {
            // An empty collection and a callback registry are installed before the load, so SDK
            // callbacks and the view have a target while LoadInitialDevices fills the list. The
            // registry receives a delegate rather than a fixed snapshot.
            ReplaceMonitoredDevicesCollection(new SynchronizedObservableCollection<DeviceViewModel>());
            SdkCallbackDispatcher.Initialize(new MonitoredDevicesRegistry(static () => ApplicationDeviceState.Snapshot()));
            gatewayManager.LoadInitialDevices();
        }
        catch (ProtoBuf.ProtoException ex)
        {
            // A protobuf read failure is handled exactly like the general catch below. The list is
            // reset to an empty collection, the callback dispatcher is re-created over it, and the
            // error is logged. Init still returns normally.
            ReplaceMonitoredDevicesCollection(new SynchronizedObservableCollection<DeviceViewModel>());
            SdkCallbackDispatcher.Initialize(new MonitoredDevicesRegistry(static () => ApplicationDeviceState.Snapshot()));
            BRAVANIALogger.Error($"{nameof(DeviceMonitorViewModel)} | {nameof(Init)}", ex);
        }
        catch (Exception ex)
        {
            // Any other failure during the load gets the same recovery, so the window opens with
            // an empty device list instead of failing Init.
            ReplaceMonitoredDevicesCollection(new SynchronizedObservableCollection<DeviceViewModel>());
            SdkCallbackDispatcher.Initialize(new MonitoredDevicesRegistry(static () => ApplicationDeviceState.Snapshot()));
            BRAVANIALogger.Error($"{nameof(DeviceMonitorViewModel)} | {nameof(Init)}", ex);
        }
    }

    #region Export

    private void ExportOnlineCommand_Execute()
    {
        // Opens the export dialog with this instance as its session, and the dialog calls
        // PerformExportCommand back.
        dialogService.ShowExportDevicesDialog(this);
    }

    /// <inheritdoc />
    public void PerformExportCommand(ExportType exportType, int itemsByGroup)
    {
        // Hands the export service the shared lock, the live device collection and the current
        // multi-selection. itemsByGroup is forwarded unchanged.
        applicationService.PerformDeviceExport(deviceConfigLock, devices, SelectedDevices, exportType, itemsByGroup);
    }

    #endregion


    #endregion

    private void SyncGlobalDevicesConnected()
    {
        // The publish cap is updated from the total device count and the configured maximum before
        // the connected set is aligned.
        BRAVANIA.ConnectedDevicesRegistry.UpdatePublishCap(devices.Count, maxDevices);

        // Only devices that are both EVERYTHING_OK and ONLINE count as connected; null entries are
        // skipped. This is the same predicate DevicesOnlineCounter uses.
        BRAVANIA.ConnectedDevicesRegistry.AlignConnectedDevices(
            devices
                .Where(device =>
                    device is not null
                    && device.Status == DeviceStatus.EVERYTHING_OK
                    && device.ConnectivityLevel == DeviceViewModel.ConnectivityLevels.ONLINE)
                .Select(device => device.DeviceID));
    }

    #region Properties

    private bool theEzvizSessionEnabled;
    /// <summary>
    /// The setter raises PropertyChanged on every assignment, even when the value is unchanged.
    /// Dispose(string) sets it to false through a callback.
    /// </summary>
    public bool EzvizSessionEnabled
    {
        get => theEzvizSessionEnabled;
        set
        {
            if (theEzvizSessionEnabled != value)
            {
                theEzvizSessionEnabled = value;
            }
            OnPropertyChanged(nameof(EzvizSessionEnabled));
        }
    }
    
    private LicensingViewModel theLicensingViewModel;
    /// <summary>
    /// The constructor's PropertyChanged subscription and Dispose's unsubscribe both go through the
    /// backing field theLicensingViewModel.
    /// </summary>
    public LicensingViewModel LicensingViewModel
    {
        get => theLicensingViewModel;
        set
        {
            if (theLicensingViewModel != value)
            {
                theLicensingViewModel = value;
            }
            OnPropertyChanged(nameof(LicensingViewModel));
        }
    }

    /// <summary>
    /// Shown until Init overwrites it with the joined list of enabled brands.
    /// </summary>
    private string theAllowedBrands = "Ninguno, contacte con su administrador";

    public string AllowedBrands
    {
        get => theAllowedBrands;
        set
        {
            if (theAllowedBrands != value)
            {
                theAllowedBrands = value;
            }
            OnPropertyChanged(nameof(AllowedBrands));
        }
    }

    private DeviceViewModel theRootEzvizDevice;
    /// <summary>
    /// A changing assignment calls DeleteDeviceCommand without a null check, so the value may only
    /// change after Init has created the commands. Dispose(string) clears it to null through a
    /// callback.
    /// </summary>
    public DeviceViewModel RootEzvizDevice
    {
        get => theRootEzvizDevice;
        set
        {
            if (theRootEzvizDevice != value)
            {
                theRootEzvizDevice = value;
                OnPropertyChanged(nameof(RootEzvizDevice));
                DeleteDeviceCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Always returns the collection currently held in ApplicationDeviceState. It changes after
    /// each ReplaceMonitoredDevicesCollection, so callers should read it again rather than keep a
    /// reference.
    /// </summary>
    public SynchronizedObservableCollection<DeviceViewModel> devices => ApplicationDeviceState.Devices;

    /// <summary>
    /// Read from the Max_Devices config key when the instance is constructed. It feeds the publish
    /// cap and the gateway's GetMaxDevices.
    /// </summary>
    private int maxDevices = Convert.ToInt32(Global.GetGlobalConfig("Max_Devices"));

    /// <summary>
    /// Used as the caption of the delete confirmation dialog.
    /// </summary>
    public string AppName = Global.PRODUCT_NAME;

    /// <summary>
    /// Read-only wrapper over the field, which Init assigns and EnsureArcServerIfNull can assign
    /// again later.
    /// </summary>
    public ServerViewModel Server => server;

    private ServerViewModel server;

    private DeviceViewModel selectedDevice;

    /// <summary>Cableado completo para <see cref="GatewayContext"/>.</summary>
    private GatewayContext CreateGatewayContext()
    {
        // Each delegate reads this instance's fields when the gateway calls it, so a later server,
        // collection or closing flag is picked up. MinDevicesForOfflineReset is the exception: it
        // is read from config once, when the context is built.
        return new GatewayContext
        {
            IsClosing = () => alreadyClosing,
            GetDevices = () => ApplicationDeviceState.Devices,
            GetParallelOptions = () => parallelOptions,
            GetLicensingViewModel = () => theLicensingViewModel,
            GetServer = () => server,
            EnsureArcServerIfNull = () =>
            {
                // A server is created only if none exists, using the licensing view model's
                // CRATech value. It is then attached and re-initialised in the same order as in
                // Init.
                if (server == null)
                {
                    server = new ServerViewModel(LicensingViewModel.CRATech, filesService);
                    applicationService.AttachServerArcContext(server);
                    applicationService.ReinitServer();
                }
            },

            EzvizConnect = () => EzvizConnect(),
            LoadEzvizDeviceList = () => LoadEzvizDeviceList(),
            ReinitServer = () => applicationService.ReinitServer(),
            CloseAndRestartBRAVANIA = CloseAndRestartBRAVANIA,
            SyncGlobalDevicesConnected = () => SyncGlobalDevicesConnected(),
            DevicesOnlineCounter = () => DevicesOnlineCounter(),
            MinDevicesForOfflineReset = Convert.ToInt32(Global.GetGlobalConfig("Min_Devices_For_Offline_Reset")),
            ResetDevicesCollectionOnLoadFailure = () => { ReplaceMonitoredDevicesCollection(new SynchronizedObservableCollection<DeviceViewModel>()); },

            GetMaxDevices = () => maxDevices,
            GetSmartPssImportPath = () => ImputFilePSSPath,

            ManageCallbacksForDevice = SdkCallbackDispatcher.ManageCallbacksForDevice,
            SetAllCallbacks = SdkCallbackDispatcher.SetAllCallbacks,
            GetSelectedDevice = () => selectedDevice,
            SaveDeviceConfigSingle = SaveDeviceConfigSingle,
            IncrementInitializedDevices = () => Interlocked.Increment(ref theInitializedDevices),
            GetDeviceManager = () => deviceManager
        };
    }

    public DeviceViewModel SelectedDevice
    {
        get
        {
            return selectedDevice;
        }

        set
        {
            if (selectedDevice != value)
            {
                selectedDevice = value;

                // A failure in CheckDeviceTime is logged with the device's IP, but the new
                // selection still stands and all notifications below are still raised.
                try
                {
                    if (selectedDevice != null)
                        selectedDevice.CheckDeviceTime();
                }
                catch (Exception ex)
                {
                    BRAVANIALogger.Error(Global.LOG_GENERIC_SENDER + " | " + nameof(SelectedDevice),
                        string.Format("FAILED SELECTING DEVICE {0}", selectedDevice.IPAddr),
                        ex);
                }

                OnPropertyChanged(nameof(SelectedDevice));
                // Null-conditional calls, because the selection can change before Init has created
                // the commands. Each device command depends on the selected device's state.
                DeleteDeviceCommand?.RaiseCanExecuteChanged();
                EditDeviceCommand?.RaiseCanExecuteChanged();
                CommitEditDeviceCommand?.RaiseCanExecuteChanged();
                CancelEditDeviceCommand?.RaiseCanExecuteChanged();
                ReconnectDeviceCommand?.RaiseCanExecuteChanged();
                DisconnectDeviceCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The instance never changes. SetSelectedDevices clears and refills it in place, so bindings
    /// keep pointing at the same collection.
    /// </summary>
    private readonly ObservableCollection<DeviceViewModel> selectedDevices = [];
    public ObservableCollection<DeviceViewModel> SelectedDevices => selectedDevices;

    public ICollectionView DevicesCollectionView { get; private set; }

    private string deviceSearchText = string.Empty;
    public string DeviceSearchText
    {
        get => deviceSearchText;
        set
        {
            // Null is stored as an empty string, so setting null after clearing the box counts as
            // no change.
            var normalizedValue = value ?? string.Empty;

            if (deviceSearchText == normalizedValue)
                return;

            deviceSearchText = normalizedValue;

            // A non-blank search forces the connectivity filter back to All through the backing
            // field, which avoids that setter's own Refresh. For example, with the filter on
            // Offline, typing "cam" switches it to All and raises both notifications, and then a
            // single Refresh runs.
            if (!string.IsNullOrWhiteSpace(deviceSearchText) && SelectedConnectivityFilter != DeviceListFilter.All)
            {
                selectedConnectivityFilter = DeviceListFilter.All;
                OnPropertyChanged(nameof(SelectedConnectivityFilter));
            }

            OnPropertyChanged(nameof(DeviceSearchText));
            DevicesCollectionView?.Refresh();
        }
    }

    private DeviceListFilter selectedConnectivityFilter = DeviceListFilter.All;
    public DeviceListFilter SelectedConnectivityFilter
    {
        get => selectedConnectivityFilter;
        set
        {
            // An unchanged value returns without notifying or refreshing.
            if (selectedConnectivityFilter == value)
                return;

            selectedConnectivityFilter = value;
            OnPropertyChanged(nameof(SelectedConnectivityFilter));
            DevicesCollectionView?.Refresh();
        }
    }

    /// <summary>
    /// Reemplaza la colección de selección.
    /// </summary>
    public void SetSelectedDevices(IEnumerable<DeviceViewModel>? devices)
    {
        // The selection is cleared first, so a null argument leaves it empty. Null items in the
        // sequence are skipped.
        selectedDevices.Clear();
        if (devices is not null)
        {
            foreach (DeviceViewModel device in devices)
            {
                if (device is not null)
                {
                    selectedDevices.Add(device);
                }
            }
        }

        OnPropertyChanged(nameof(SelectedDevices));
    }

    public NewDeviceRegistrationViewModel NewDeviceDraft => newDeviceDraft;
    /// <summary>
    /// Read-only. NewDevice_Execute clears it after a device is queued, and Init wires its
    /// PropertyChanged to re-query the add command.
    /// </summary>
    private readonly NewDeviceRegistrationViewModel newDeviceDraft = new();

    public string Title { get; private set; }

    /// <summary>
    /// Handed to the gateway through GetSmartPssImportPath, which reads it when called.
    /// </summary>
    private String theImputFilePSSPath;
    public String ImputFilePSSPath
    {
        get => theImputFilePSSPath;
        set
        {
            if (theImputFilePSSPath != value)
            {
                theImputFilePSSPath = value;
                OnPropertyChanged(nameof(ImputFilePSSPath));
            }
        }
    }

    private Boolean theEnabledOpenSDK;
    public Boolean EnabledOpenSDK
    {
        get => theEnabledOpenSDK;
        set
        {
            if (theEnabledOpenSDK != value)
            {
                theEnabledOpenSDK = value;
                OnPropertyChanged(nameof(EnabledOpenSDK));
            }
        }
    }

    private String theOutputFilePath = string.Empty;
    public String OutputFilePath
    {
        get => theOutputFilePath;
        set
        {
            if (theOutputFilePath != value)
            {
                theOutputFilePath = value;
                OnPropertyChanged(nameof(OutputFilePath));
            }
        }
    }

    private String theInputFilePath = string.Empty;
    public String InputFilePath
    {
        get => theInputFilePath;
        set
        {
            if (theInputFilePath != value)
            {
                theInputFilePath = value;
                OnPropertyChanged(nameof(InputFilePath));
            }
        }
    }

    /// <summary>
    /// The setter is private and raises no notification; it is assigned in the Init debug branch.
    /// </summary>
    public Visibility DevModeVisibility { get; private set; } = Visibility.Collapsed;

    public Visibility ExportDevModeVisibility { get; private set; } = Visibility.Collapsed;

    public string Version => Global.AppVersion;

    public List<DeviceLib.DeviceVendor> AvailableVendors
    {
        get
        {
            // A new list is built on each read, from deviceManager.AllowedBrands. A brand key that
            // is missing or set to false is left out, and entries keep the fixed order coded
            // below.
            var list = new List<DeviceLib.DeviceVendor>();

            var brands = deviceManager.AllowedBrands;

            if (brands.TryGetValue(Global.UNIVIEW_STRING, out bool uni) && uni)
                list.Add(DeviceLib.DeviceVendor.UNIVIEW);
            if (brands.TryGetValue(Global.SAFIRESMART_STRING, out bool smart) && smart)
                list.Add(DeviceLib.DeviceVendor.T_SASM);
            if (brands.TryGetValue(Global.HIKVISION_STRING, out bool hik) && hik)
                list.Add(DeviceLib.DeviceVendor.FENDATOR);
            if (brands.TryGetValue(Global.DAHUA_STRING, out bool dah) && dah)
                list.Add(DeviceLib.DeviceVendor.XSECURITY);

            return list;
        }
    }

    #endregion

    #region Commands

    #region Server Commands

    public DelegateCommand EditServerSettingsCommand { get; private set; }

    /// <summary>
    /// The server commands only delegate to the application service, which holds the edit state of
    /// the server attached in Init.
    /// </summary>
    private void EditServerSettingsCommand_Execute()
    {
        applicationService.BeginEditServerSettings();
    }

    public DelegateCommand CommitServerSettingsEditCommand { get; private set; }

    private void CommitServerSettingsEditCommand_Execute()
    {
        applicationService.CommitServerSettingsEdit();
    }

    private bool CommitServerSettingsEditCommand_CanExecute()
    {
        // Re-queried whenever the server raises PropertyChanged, through the handler wired in
        // Init.
        return applicationService.CanCommitServerSettingsEdit();
    }

    public DelegateCommand CancelServerSettingsEditCommand { get; private set; }

    private void CancelServerSettingsEditCommand_Execute()
    {
        applicationService.CancelServerSettingsEdit();
    }

    #endregion

    #region Edit Device

    public DelegateCommand EditDeviceCommand { get; private set; }
    private void EditDevice_Execute()
    {
        // Returns when nothing is selected or the device is already being edited, so BeginEdit is
        // never called twice on the same edit.
        if (selectedDevice == null || selectedDevice.IsInEditMode)
            return;

        selectedDevice.BeginEdit();

        // Raised so bindings reflect edit mode. Delete is re-queried as well, because it is
        // disabled while a device is being edited.
        OnPropertyChanged(nameof(SelectedDevice));
        EditDeviceCommand?.RaiseCanExecuteChanged();
        CommitEditDeviceCommand?.RaiseCanExecuteChanged();
        CancelEditDeviceCommand?.RaiseCanExecuteChanged();
        DeleteDeviceCommand?.RaiseCanExecuteChanged();
    }
    private bool EditDevice_CanExecute()
    {
        // Enabled only for a selected device that is not already in edit mode.
        return selectedDevice != null && !selectedDevice.IsInEditMode;
    }

    public DelegateCommand CommitEditDeviceCommand { get; private set; }
    private async void CommitEditDevice_Execute()
    {
        // Commit applies only to a selected device that is in edit mode.
        if (selectedDevice == null || !selectedDevice.IsInEditMode)
            return;

        // Clearing focus makes a focused text box push its pending value to the view model before
        // it is validated, since WPF text bindings update on lost focus by default.
        Keyboard.ClearFocus();

        // Fails if another entry in the collection clashes with the edited device. The device
        // stays in edit mode so the user can correct it.
        if (DeviceViewModelValidation.CheckDuplicity(selectedDevice, devices))
        {
            MessageBox.Show("Algunos dispositivos están duplicados.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // VALIDAR CONEXIÓN AL DISPOSITIVO (Solo con la nube de Univiews)
        DeviceVendorEnum? vendorEnum = selectedDevice.DeviceVendor?.VendorEnum;
        // If no vendor object is set, the vendor enum is derived from the stored vendor string.
        // The Uniview string gives Uniview and the FendatorSmart string gives FendatorInternational.
        // Any other string leaves it null, which later skips the connection probe.
        if (vendorEnum == null && !string.IsNullOrEmpty(selectedDevice.Vendor))
        {
            if (selectedDevice.Vendor == Global.UNIVIEW_STRING)
                vendorEnum = DeviceVendorEnum.UNIVIEW;
            else if (selectedDevice.Vendor == Global.SAFIRESMART_STRING)
                vendorEnum = DeviceVendorEnum.FENDATOR;
        }

        // A failed or declined probe returns before EndEdit, so the device stays in edit mode with
        // the user's changes. The same holds when the selection changes while the probe runs,
        // because EndEdit and the save below act on the selected device.
        DeviceViewModel device = selectedDevice;
        if (!await ValidateDeviceConnectionAsync(
                selectedDevice.IPAddr,
                selectedDevice.Port,
                selectedDevice.Username,
                selectedDevice.Password,
                selectedDevice.RTSPPort,
                selectedDevice.DeviceID,
                vendorEnum) || selectedDevice != device)
            return;

        // FIN VALIDACIÓN
        selectedDevice.EndEdit();
        // Runs SaveDeviceconfig_Execute, which checks duplicates again and queues the save with
        // the persistence and refresh callbacks.
        SaveDeviceConfigCommand?.Execute(null);

        // Name and group may have changed, so the view is refreshed to re-sort, regroup and
        // re-filter.
        RefreshDevicesCollectionViewOnUiThread();

        EditDeviceCommand?.RaiseCanExecuteChanged();
        CommitEditDeviceCommand?.RaiseCanExecuteChanged();
        CancelEditDeviceCommand?.RaiseCanExecuteChanged();
        DeleteDeviceCommand?.RaiseCanExecuteChanged();
    }
    private bool CommitEditDevice_CanExecute()
    {
        // Commit is possible only for a selected device in edit mode with the required fields
        // filled. Ezviz devices may leave the username and password empty.
        if (selectedDevice == null || !selectedDevice.IsInEditMode)
            return false;

        // Validaciones mínimas para poder confirmar
        if (string.IsNullOrEmpty(selectedDevice.FriendlyName) ||
            string.IsNullOrEmpty(selectedDevice.DeviceID) ||
            string.IsNullOrEmpty(selectedDevice.IPAddr) ||
            (string.IsNullOrEmpty(selectedDevice.Username) && !selectedDevice.IsEzvizDevice()) ||
            (string.IsNullOrEmpty(selectedDevice.Password) && !selectedDevice.IsEzvizDevice()) ||
            string.IsNullOrEmpty(selectedDevice.DeviceDate.ToLongDateString()) ||
            string.IsNullOrEmpty(selectedDevice.DeviceTime))
        {
            return false;
        }

        return true;
    }

    public DelegateCommand CancelEditDeviceCommand { get; private set; }
    private void CancelEditDevice_Execute()
    {
        if (selectedDevice == null || !selectedDevice.IsInEditMode)
            return;

        // CancelEdit comes before the refresh, so the view regroups and re-sorts using the
        // restored values.
        selectedDevice.CancelEdit();
        RefreshDevicesCollectionViewOnUiThread();

        EditDeviceCommand?.RaiseCanExecuteChanged();
        CommitEditDeviceCommand?.RaiseCanExecuteChanged();
        CancelEditDeviceCommand?.RaiseCanExecuteChanged();
        DeleteDeviceCommand?.RaiseCanExecuteChanged();
    }

    private bool CancelEditDevice_CanExecute()
    {
        // Enabled only for a selected device in edit mode.
        return selectedDevice != null && selectedDevice.IsInEditMode;
    }


    #endregion

    #region Add/Delete Device

    public DelegateCommand NewDeviceCommand { get; private set; }
    private async void NewDevice_Execute()
    {
        // The data comes from the registration form's draft, not from the selected device.
        var draft = NewDeviceDraft;

        // Hay que añadir una entrada más a la comprobación de duplicados, por eso creamos un DeviceViewModel temporal
        var tempDevice = new DeviceViewModel(
            draft.FriendlyName,
            draft.DeviceId,
            draft.IpAddr,
            int.Parse(draft.Port),
            draft.Username,
            draft.Password,
            draft.Group,
            draft.Notes,
            int.Parse(draft.RtspPort),
            draft.SecretKey,
            false,
            0
        );

        if (DeviceViewModelValidation.CheckDuplicity(tempDevice, devices))
        {
            MessageBox.Show("Algunos dispositivos están duplicados.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The values are copied into locals before the await, so what gets queued is what was
        // validated, even if the draft changes while the probe runs.
        string friendlyName = draft.FriendlyName;
        string deviceID = draft.DeviceId;
        string ipAddr = draft.IpAddr;
        int port = int.Parse(draft.Port);
        int rtspPort = int.Parse(draft.RtspPort);
        string username = draft.Username;
        string password = draft.Password;
        string secretKey = draft.SecretKey;
        string group = draft.Group;
        string notes = draft.Notes;
        DeviceLib.DeviceVendor vendor = draft.Vendor;

        // Only Uniview devices with an '@' in the username are actually probed; any other vendor
        // passes straight through.
        if (!await ValidateDeviceConnectionAsync(
                ipAddr,
                port,
                username,
                password,
                rtspPort,
                deviceID,
                vendor?.VendorEnum))
            return;

        // The device is queued for creation with the license keys and two callbacks: one to sync
        // the connected-device registry and one to persist the device once created.
        TorraTra.Services.DeviceWorkspaceService.QueueCreateDeviceFromRegistration(
            friendlyName,
            deviceID,
            ipAddr,
            port,
            rtspPort,
            username,
            password,
            secretKey,
            group,
            notes,
            vendor,
            server,
            theLicensingViewModel.AppKey,
            theLicensingViewModel.SecretKey,
            SyncGlobalDevicesConnected,
            SaveDeviceConfigSingle);

        // The draft is cleared only after a successful queue. The duplicate and validation failure
        // paths return earlier and keep the user's input.
        NewDeviceDraft.Clear();

    }
    private async Task<bool> ValidateDeviceConnectionAsync(
        string ipAddr,
        int port,
        string username,
        string password,
        int rtspPort,
        string deviceId,
        DeviceVendorEnum? vendorEnum)
    {
        // No probe is made unless the vendor is Uniview and the username contains '@'. A Hikvision
        // device or a Uniview user "admin" returns true at once; a Uniview user "ops@site" is
        // probed.
        if (vendorEnum != DeviceVendorEnum.UNIVIEW || string.IsNullOrEmpty(username) || !username.Contains('@'))
            return true;

        // After the guard above, vendorEnum is Uniview, so this flag is true for the rest of the
        // method.
        bool isUniviewCloudAccount = vendorEnum == DeviceVendorEnum.UNIVIEW;

        // The defaults describe a failure. If CreateDevice returns null, they stay as they are:
        // connectOk is false, the status is Unreachable and the serial is empty, which leads to
        // the generic message below.
        bool connectOk = false;
        string failReason = "Error (No se pudo establecer conexión con el dispositivo)";
        BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus status = BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.Unreachable;
        string cloudSerial = string.Empty;

        // The probe runs on the thread pool so the UI thread is not blocked. The locals written
        // inside are read only after the await completes.
        await Task.Run(() =>
        {
            using BRAVANIA.Services.Interfaces.IDeviceLibServiceBase base_device = deviceManager.CreateDevice(
                ipAddr,
                port,
                username,
                password,
                rtspPort,
                deviceId,
                (DeviceVendorEnum)vendorEnum!);




            // A null device leaves the default failure values in place.
            if (base_device is not null)
            {
                // Status and serial are copied out before the device is disconnected and disposed,
                // because they are used after Task.Run returns.
                status = base_device.Device.Status;
                cloudSerial = base_device.Device.SerialNumber ?? string.Empty;

                // Success needs status Ok and then either a successful login, or a cloud-level
                // connection that reported a serial number.
                connectOk = status == BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.Ok &&
                            (base_device.Device.IsLoginOK ||
                             isUniviewCloudAccount &&
                             base_device.Device.ConnLevel == BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.Cloud &&
                             !string.IsNullOrEmpty(cloudSerial));

                if (!connectOk)
                {
                    // The failure status selects the message: Fail means bad credentials, Timeout
                    // means no response, and Unreachable means not found in the cloud. Anything
                    // else gets the IP and port message.
                    if (status == BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.Fail)
                        failReason = "Error (Las credenciales introducidas son incorrectas)";
                    else if (status == BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.Timeout)
                        failReason = "Error (El dispositivo no responde)";
                    else if (status == BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.Unreachable && isUniviewCloudAccount)
                        failReason = "Error (El dispositivo no se encontró en la nube. Comprueba de nuevo su dirección)";
                    else
                        failReason = "Error (No se pudo establecer conexión con el dispositivo. Comprueba la IP y el puerto)";
                }

                // The probe device is disconnected before the using block disposes it.
                base_device.DisconnectAndUpdateCounter();
            }
        });

        if (!connectOk)
        {
            // Excepción/Advertencia: Dispositivo de Nube Univiews (T-Nube) encontrado y serial extraído, pero entorno offline
            if (status == BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.Unreachable &&
                !string.IsNullOrEmpty(cloudSerial) &&
                vendorEnum == DeviceVendorEnum.UNIVIEW &&
                isUniviewCloudAccount)
            {
                return dialogService.ConfirmAddOfflineUniviewCloudDevice();
            }

            // Every other failure shows its reason and returns false, so the caller stops.
            MessageBox.Show(failReason, "Error de validación", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        return true;
    }

    private bool NewDevice_CanExecute()
    {
        var draft = NewDeviceDraft;
        // All text fields except group, notes and secret key must be non-empty, and a vendor must
        // be chosen. Port and RtspPort must be whole numbers, since NewDevice_Execute parses them.
        return !string.IsNullOrEmpty(draft.FriendlyName)
               && !string.IsNullOrEmpty(draft.DeviceId)
               && !string.IsNullOrEmpty(draft.IpAddr)
               && int.TryParse(draft.Port, out _)
               && !string.IsNullOrEmpty(draft.Username)
               && !string.IsNullOrEmpty(draft.Password)
               && int.TryParse(draft.RtspPort, out _)
               && draft.Vendor != null;
    }

    public DelegateCommand DeleteDeviceCommand { get; private set; }
    private void DeleteDevice_Execute()
    {
        // The device is captured before the confirmation dialog, so the device that gets queued
        // for deletion is the one that was selected when the command ran.
        DeviceViewModel? device = selectedDevice;

        if (device == null) return;

        if (!dialogService.ShowConfirmation(TorraTra.Properties.Resources.DeleteDeviceQuestion, AppName, MessageBoxButton.YesNo, MessageBoxImage.Question))
            return;

        // Deletion is queued, with SyncGlobalDevicesConnected as a callback to refresh the
        // connected-device registry.
        TorraTra.Services.DeviceWorkspaceService.QueueDeleteDevice(server, device, SyncGlobalDevicesConnected);

    }
    private bool DeleteDevice_CanExecute()
    {
        // Deletion is blocked while the device is in edit mode, is an Ezviz device or is
        // connecting.
        return selectedDevice != null && !selectedDevice.IsInEditMode && !selectedDevice.IsEzvizDevice() && !selectedDevice.IsConnecting;
    }

    #endregion

    #region Reconnect Device

    public DelegateCommand ReconnectDeviceCommand { get; private set; }

    private void ReconnectDeviceCommand_Execute()
    {
        if (selectedDevice == null)
            return;

        // The reconnect is queued with the license keys. SaveDeviceIsConnecting is passed so the
        // connecting state can be persisted.
        TorraTra.Services.DeviceWorkspaceService.QueueReconnectSelectedDevice(
            selectedDevice,
            server,
            theLicensingViewModel.AppKey,
            theLicensingViewModel.SecretKey,
            SaveDeviceIsConnecting);
    }

    #endregion

    #region Disconnect Device

    public DelegateCommand DisconnectDeviceCommand { get; private set; }

    public DelegateCommand ExportDevicesCommand_DEV { get; private set; }

    private void DisconnectDeviceCommand_Execute()
    {
        if (selectedDevice == null)
            return;

        // The disconnect is queued with SaveDeviceConfigSingle as the persistence callback.
        TorraTra.Services.DeviceWorkspaceService.QueueDisconnectDevice(server, selectedDevice, SaveDeviceConfigSingle);
    }
    private bool DisconnectDeviceCommand_CanExecute()
    {
        if (selectedDevice == null)
            return false;

        if (selectedDevice.IsEzvizDevice())
            return false;

        // Enabled for a non-Ezviz device that is either OFFLINE or both ONLINE and EVERYTHING_OK.
        // A device in UNKNOWN, or ONLINE with a non-OK status, cannot be disconnected.
        return selectedDevice.ConnectivityLevel == DeviceViewModel.ConnectivityLevels.OFFLINE
               || (selectedDevice.Status == DeviceStatus.EVERYTHING_OK
                   && selectedDevice.ConnectivityLevel == DeviceViewModel.ConnectivityLevels.ONLINE);
    }

    #endregion

    #region Save Device Config

    public DelegateCommand SaveDeviceConfigCommand { get; private set; }
    private void SaveDeviceconfig_Execute()
    {
        if (selectedDevice == null)
            return;

        // Clearing focus pushes pending text-box edits into the device before the duplicate check,
        // as in CommitEditDevice_Execute.
        Keyboard.ClearFocus();

        if (DeviceViewModelValidation.CheckDuplicity(selectedDevice, devices))
        {
            MessageBox.Show("Algunos dispositivos están duplicados.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The save is queued with a persistence callback and with
        // RefreshDevicesCollectionViewOnUiThread, which can run from a worker thread.
        TorraTra.Services.DeviceWorkspaceService.QueueSaveDeviceConfiguration(
            selectedDevice,
            server,
            theLicensingViewModel.AppKey,
            theLicensingViewModel.SecretKey,
            SaveDeviceConfigSingle,
            RefreshDevicesCollectionViewOnUiThread);


    }

    #endregion


    #region Ezviz Commands

    public DelegateCommand LoadEzvizDevicesCommand { get; private set; }
    private void LoadEzvizDevicesCommand_Execute()
    {
        // Connects the account and reloads the cloud device list on a background task.
        CheckEzvizAccountManually();
    }
    private bool LoadEzvizDevicesCommand_CanExecute()
    {
        // Always enabled.
        return true;
    }

    #endregion

    #region Reconnect All Devices

    public DelegateCommand ReconnectAllDevicesCommand { get; private set; }
    private void ReconnectAllDevicesCommand_Execute()
    {
        // The application service decides which devices are eligible and queues their
        // reconnection.
        ReconnectAllUnknownDevices();
    }
    private bool ReconnectAllDevicesCommand_CanExecute()
    {
        return true;
    }

    #endregion

    #region Save Device Config

    public DelegateCommand SaveSelectedDeviceSubscriptionsCommand { get; private set; }
    private void SaveSelectedDeviceSubscriptionsCommand_Execute()
    {
        // Passes the SelectedDevice property value, which is null when nothing is selected.
        SaveDeviceSuscriptions(SelectedDevice);
    }

    public DelegateCommand SaveSelectedDeviceVideoMatrixCommand { get; private set; }
    public DelegateCommand OpenDeviceRegistrationCommand { get; private set; }
    public DelegateCommand OpenImportExportDialogCommand { get; private set; }
    public DelegateCommand OpenServerSettingsDialogCommand { get; private set; }
    public DelegateCommand OpenHelpDialogCommand { get; private set; }
    public DelegateCommand OpenAboutDialogCommand { get; private set; }

    private void SaveSelectedDeviceVideoMatrixCommand_Execute()
    {
        SaveDeviceVideoMatrix(SelectedDevice);
    }

    #endregion

    #region Reinit Server

    public DelegateCommand ReinitServerCommand { get; private set; }

    private void ReinitServerCommand_Execute()
    {
        applicationService.ReinitServer();
    }

    #endregion

    #endregion

    #region MVVM

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string propertyName)
    {
        // Raised on whatever thread the caller is on; no dispatcher marshalling is done here.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

    #region Device Config

    /// <summary>
    /// These public wrappers let the methods be passed as callbacks to the workspace service and
    /// the gateway context, while the persistence itself lives in DevicePersistenceService.
    /// </summary>
    public void SaveDeviceConfigSingle(DeviceViewModel deviceViewModel)
    {
        DevicePersistenceService.SaveDeviceConfigSingle(deviceViewModel);
    }

    public void SaveDeviceSuscriptions(DeviceViewModel deviceViewModel)
    {
        DevicePersistenceService.SaveDeviceSuscriptions(deviceViewModel);
    }

    /// <summary>
    /// Guarda en BD la matriz de vídeo del dispositivo.
    /// </summary>
    public void SaveDeviceVideoMatrix(DeviceViewModel deviceViewModel)
    {
        DevicePersistenceService.SaveDeviceVideoMatrix(deviceViewModel);
    }

    public void SaveDeviceIsConnecting(DeviceViewModel deviceViewModel)
    {
        DevicePersistenceService.SaveDeviceIsConnecting(deviceViewModel);
    }


    public void ReconnectAllUnknownDevices()
    {
        applicationService.QueueReconnectAllEligible();
    }
    private bool ReconnectDeviceCommand_CanExecute()
    {
        // Enabled for a selected, non-Ezviz device that is not already connecting.
        return selectedDevice != null && !selectedDevice.IsConnecting && !selectedDevice.IsEzvizDevice();

    }

    #endregion

    #region Exit / End app / Crash app

    /// <summary>
    /// Cierra y reejecuta TorraTra.
    /// </summary>
    /// <param name="sender">Mensaje del que solicita la acción, se guarda en log</param>
    private void CloseAndRestartBRAVANIA(string sender)
    {
        // If a close is already under way it returns without restarting. If PrepareForClose
        // throws, the catch still attempts the restart.
        try
        {
            if (alreadyClosing)
                return;

            PrepareForClose(sender);

            applicationLifecycleService.RestartBRAVANIA(sender);
        }
        catch { applicationLifecycleService.RestartBRAVANIA(sender); } //hubo excepción, pero se intenta reiniciar bravania
    }

    /// <summary>
    /// Cierre de ventana: delega en <see cref="PrepareForClose(string)"/>.
    /// </summary>
    public void OnAppClosing(object sender, CancelEventArgs e)
    {
        // The event arguments are ignored and Cancel is never set, so the window always closes
        // after the runtime is prepared for close.
        PrepareForClose(Global.LOG_GENERIC_SENDER);
    }

    #region Asistido de cierre en aplicación

    /// <summary>
    /// Confirma el cierre desde el host tras aviso WPF, desactiva el watchdog y termina BRAVANIA.
    /// </summary>
    /// <returns>true si el cierre se completa; false si se cancela o falla.</returns>
    public bool ConfirmAndHandleUserClose()
    {
        try
        {
            // Declining the confirmation returns false and changes nothing.
            if (!dialogService.ShowConfirmation("¿Desea continuar con el cierre de TorraTra?", "Cerrar TorraTra", MessageBoxButton.YesNo, MessageBoxImage.Question))
                return false;

            BRAVANIALogger.InfoStatus("[STOPPING_BRAVANIA]", "El usuario ha forzado el cerrado de la aplicación.");
            // The supervisor task is deleted before shutdown begins.
            applicationLifecycleService.DeleteTaskService(Global.BRAVANIASupervisor);
            // A fresh CancelEventArgs is passed only to satisfy the handler's signature.
            OnAppClosing(Global.LOG_GENERIC_SENDER, new CancelEventArgs());
            // The forced finish comes last, after the supervisor task is removed and the runtime
            // is disposed.
            applicationLifecycleService.ForceFinishCurrentBRAVANIA("stop_by_user");

            return true;
        }
        catch (Exception ex)
        {
            // Any exception along the way is logged and reported as false to the host.
            BRAVANIALogger.Error(Global.LOG_GENERIC_SENDER + " | UserConfirmExit", ex);
            return false;
        }
    }

    #endregion

    #region Static close for Uniview version

    /// <summary>
    /// Flags de reinicio en dispositivos, comandos finales de servidor y <see cref="Dispose(string)"/>.
    /// </summary>
    public void PrepareForClose(string sender)
    {
        // The flag is set first, so gateway work that checks IsClosing sees it before devices and
        // the server are torn down.
        alreadyClosing = true;

        ApplicationShutdownService.SetRestartSdkFlagsOnAllDevices();

        // A pending server settings edit is committed before disposal, so it is not lost on close.
        CommitServerSettingsEditCommand.Execute(null);
        // Tears down devices, the server and the Ezviz UI state through Dispose(string).
        Dispose(sender);
    }

    /// <summary>
    /// Delegates to the local storage maintenance service.
    /// </summary>
    public void PurgeVideoFolder() => LocalStorageMaintenanceService.PurgeVideoTempFolder();


    public void Log_CrashApp()
    {
        ApplicationDiagnosticsService.LogLastCrashAndWindowsReboot();
    }

    #endregion

    #endregion

    #region Ezviz connection

    public void EzvizConnect()
    {
        // Does nothing before Init has created the coordinator.
        ezvizCoordinator?.EzvizConnect(this);
    }

    private void LoadEzvizDeviceList()
    {
        ezvizCoordinator?.LoadEzvizDeviceList(this);
    }

    public void CheckEzvizAccountManually()
    {
        // Connect runs before the device list load on the same background task, so the list is
        // loaded with the session just established.
        TaskExtension.Run("EzvizConnectAccountManually", () =>
        {
            EzvizConnect();
            LoadEzvizDeviceList();
        });
    }
    #endregion

    #region Ezviz Device

    /// <summary>
    /// Libera dispositivos, <see cref="ServerViewModel"/> y estado UI de cuenta Ezviz para cerrado/reinicio.
    /// </summary>
    public void Dispose(string sender)
    {
        // Has no disposed flag of its own. It is reached from PrepareForClose and from
        // Dispose(bool). The callbacks clear the Ezviz root device and session state on this
        // instance.
        ApplicationShutdownService.DisposeMonitoredRuntime(
            sender,
            deviceManager,
            server,
            () => RootEzvizDevice = null,
            () => EzvizSessionEnabled = false);
    }

    #region Dispose

    private void Dispose(bool disposing)
    {
        // The flag makes repeated Dispose calls no-ops.
        if (!disposedValue)
        {
            if (disposing)
            {
                // The static network event is unsubscribed first and the field is nulled.
                if (networkAvailabilityHandler != null)
                {
                    NetworkChange.NetworkAvailabilityChanged -= networkAvailabilityHandler;
                    networkAvailabilityHandler = null;
                }

                // Removes the licensing subscription made in the constructor, so license changes
                // no longer reach this instance.
                if (theLicensingViewModel != null)
                    theLicensingViewModel.PropertyChanged -= OnLicensingViewModelPropertyChanged;

                // Then tears down the monitored runtime under the generic log sender.
                Dispose(Global.LOG_GENERIC_SENDER);
            }

            // Set even when disposing is false, so a later call does nothing.
            disposedValue = true;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Runs the managed cleanup.
        Dispose(disposing: true);
    }

    #endregion

    #endregion

    /// <summary>
    /// Número de dispositivos en estado OK y ONLINE en la colección actual.
    /// </summary>
    private int DevicesOnlineCounter()
    {
        // Uses the same predicate as SyncGlobalDevicesConnected. With five devices, three
        // EVERYTHING_OK and ONLINE, one EVERYTHING_OK but OFFLINE and one null, the result is 3.
        return devices.Where(device =>
            device is not null
            && device.Status == DeviceStatus.EVERYTHING_OK
            && device.ConnectivityLevel == DeviceViewModel.ConnectivityLevels.ONLINE
        ).Count();
    }

    /// <summary>Enlaza el estado de conexión ARC del gateway con el servidor actual.</summary>
    private void BindArcGatewayConnectionState() =>
        ApplicationArcGatewayState.Bind(() => server);
}
