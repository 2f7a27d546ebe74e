using System.Collections.ObjectModel;
using TorraTra.Helpers;
using TorraTra.ViewModel;

namespace TorraTra.Services.Abstractions;

/// <summary>Device and server operations the UI calls; implemented by <see cref="DeviceMonitorApplicationService"/>.</summary>
public interface IDeviceMonitorApplicationService
{
    void AttachServerArcContext(ServerViewModel serverViewModel);
    void PerformDeviceExport(object deviceConfigLock, SynchronizedObservableCollection<DeviceViewModel> devices,
        ObservableCollection<DeviceViewModel> selectedDevices, ExportType exportType, int itemsByGroup);
    void QueueReconnectAllEligible();
    void ExportDevicesToFile(string outputPath, ImportExportManager.FILETYPE fileType);
    void ImportDevicesFromFile(string inputPath, ImportExportManager.FILETYPE fileType);
    void ImportDevicesFromDatabaseFile(string inputPath);
    int ImportDevicesFromSmartPss();
    void BeginEditServerSettings();
    void CommitServerSettingsEdit();
    void CancelServerSettingsEdit();
    bool CanCommitServerSettingsEdit();
    void ReinitServer();
}
