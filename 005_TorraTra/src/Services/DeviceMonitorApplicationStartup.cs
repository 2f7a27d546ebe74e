/*
 * Runs the startup steps needed before the gateway starts: temp cleanup, the crash and reboot
 * scan, and the video folder check. It also builds the server view model from stored settings.
 */
using TorraTra.Services.Abstractions;
using TorraTra.ViewModel;
using BRAVANIA;
using BRAVANIA.Common.Database;
using static BRAVANIA.DeviceLib.DeviceDataStructure;
using BRAVANIA.Services.Interfaces;

namespace TorraTra.Services;

/// <summary>
/// Startup orchestration: pre-gateway infrastructure and <see cref="ServerViewModel"/> construction.
/// </summary>
public static class DeviceMonitorApplicationStartup
{
    public static void RunPreGatewayInfrastructure()
    {
        LocalStorageMaintenanceService.PurgeVideoTempFolder();
        ApplicationDiagnosticsService.LogLastCrashAndWindowsReboot();
        LocalStorageMaintenanceService.EnsureVideoFolderExists();
    }

    public static ServerViewModel CreateAndConfigureServer(LicensingViewModel licensing, IFilesService filesService)
    {
        // The licensing model supplies only its CRATech value to the server.
        var server = new ServerViewModel(licensing.CRATech, filesService);
        var serverConfig = DatabaseManager.GetServerConfig();
        // Without stored config, the server keeps the values set by its constructor.
        if (serverConfig != null)
        {
            ServerConfigMapper.ApplyFromDictionary(serverConfig, server);
        }

        return server;
    }
}
