/*
 * Gives the UI one object for device import, export and reconnect, and for editing the
 * alarm-server settings, passing each call to the gateway manager or to static services. Server
 * operations need a ServerViewModel attached after construction. Until then they throw
 * InvalidOperationException, except ReinitServer, which logs the error instead.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using TorraTra.Helpers;
using TorraTra.Services.Abstractions;
using TorraTra.ViewModel;
using BRAVANIA;
using BRAVANIA.Common.Database;
using BRAVANIA.Services.Interfaces;

namespace TorraTra.Services;

/// <summary>
/// Application-layer commands for device and server operations.
/// Backed by <see cref="GatewayManager"/> and <see cref="ServerViewModel"/>.
/// </summary>
public sealed class DeviceMonitorApplicationService : IDeviceMonitorApplicationService
{
    private readonly IGatewayManager gatewayManager;
    private readonly IEncryptionService encryptionService;
    private readonly IFilesService filesService;
    /// <summary>
    /// Null until AttachServerArcContext is called, and replaced by each later call.
    /// </summary>
    private ServerViewModel? server;

    public DeviceMonitorApplicationService(
        IGatewayManager gatewayManager,
        IEncryptionService encryptionService,
        IFilesService filesService)
    {
        // A null gateway manager falls back to the shared instance, while the other two
        // dependencies are required and throw on null.
        this.gatewayManager = gatewayManager ?? GatewayManager.Instance;
        this.encryptionService = encryptionService ?? throw new ArgumentNullException(nameof(encryptionService));
        this.filesService = filesService ?? throw new ArgumentNullException(nameof(filesService));
    }

    public void AttachServerArcContext(ServerViewModel serverViewModel)
    {
        server = serverViewModel;
    }

    private ServerViewModel RequireServer()
    {
        if (server == null)
        {
            throw new InvalidOperationException(
                $"Server ARC context is not attached; call {nameof(AttachServerArcContext)} after the ServerViewModel is created.");
        }

        return server;
    }

    public void PerformDeviceExport(
        object deviceConfigLock,
        SynchronizedObservableCollection<DeviceViewModel> devices,
        ObservableCollection<DeviceViewModel> selectedDevices,
        ExportType exportType,
        int itemsByGroup)
    {
        // The export runs on the calling thread and holds the passed lock until all group files
        // are written.
        DeviceExportService.PerformExport(deviceConfigLock, filesService, devices, selectedDevices, exportType, itemsByGroup);
    }

    public void QueueReconnectAllEligible()
    {
        DeviceWorkspaceService.QueueReconnectAllEligible();
    }

    public void ExportDevicesToFile(string outputPath, ImportExportManager.FILETYPE fileType)
    {
        switch (fileType)
        {
            case ImportExportManager.FILETYPE.BRAVANIA:
                ImportExportManager.DeviceListToBravaniaFile(outputPath);
                break;
            case ImportExportManager.FILETYPE.DB:
                ImportExportManager.DeviceListToDbFile(outputPath);
                break;
            default:
                BRAVANIALogger.Warning(nameof(DeviceMonitorApplicationService), $"ExportDevicesToFile: unsupported file type {fileType}.");
                break;
        }
    }

    public void ImportDevicesFromFile(string inputPath, ImportExportManager.FILETYPE fileType)
    {
        // The file is read through the encryption service, and the resulting list is handed to the
        // gateway to add.
        var imported = ImportExportManager.FileToDeviceList(fileType, inputPath, encryptionService);
        gatewayManager.AddImportedDeviceList(imported);
    }

    public void ImportDevicesFromDatabaseFile(string inputPath)
    {
        // DatabaseManager first prepares the file, and the gateway then loads devices through the
        // returned connection string, not from the original path.
        var connectionString = DatabaseManager.PrepareImportDatabase(inputPath);
        gatewayManager.LoadDevicesFromDatabaseTask(connectionString);
    }

    public int ImportDevicesFromSmartPss()
    {
        return gatewayManager.ImportFromSmartPSS();
    }

    public void BeginEditServerSettings()
    {
        RequireServer().BeginEdit();
    }

    public void CommitServerSettingsEdit()
    {
        var vm = RequireServer();
        // EndEdit applies the edit before the values are read and saved to the database. Commit
        // itself does not validate; CanCommitServerSettingsEdit runs ValidateData separately.
        vm.EndEdit();
        DevicePersistenceService.SaveServerConfig(vm);
    }

    public void CancelServerSettingsEdit()
    {
        RequireServer().CancelEdit();
    }

    public bool CanCommitServerSettingsEdit()
    {
        return RequireServer().ValidateData();
    }

    public void ReinitServer()
    {
        try
        {
            var vm = RequireServer();
            vm.DisconnectArcServer();
            // Blocks the calling thread for two seconds between the disconnect and the reinit.
            Thread.Sleep(2000);
            vm.ReinitServer();
        }
        catch (Exception ex)
        {
            BRAVANIALogger.Error(nameof(ReinitServer), ex);
        }
    }
}
