/*
 * Writes chosen devices to one or more database files under a new timestamped folder in the
 * database base directory. It snapshots the device list, picks devices by export type, splits them
 * into groups of a given size and exports each group by its persisted device IDs. The caller's
 * config lock is held for the whole run, and errors are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorraTra.Helpers;
using TorraTra.ViewModel;
using BRAVANIA;
using BRAVANIA.Common.Database;
using static BRAVANIA.DeviceLib.DeviceDataStructure;
using DeviceStatus = TorraTra.ViewModel.DeviceStatus;
using BRAVANIA.Services.Interfaces;

namespace TorraTra.Services;

public static class DeviceExportService
{
    public static void PerformExport(
        object deviceConfigLock,
        IFilesService filesService,
        IEnumerable<DeviceViewModel>? allDevices,
        IEnumerable<DeviceViewModel>? selectedDevices,
        ExportType exportType,
        int itemsByGroup)
    {
        // A null or empty list returns before the lock is taken and before any folder is created.
        var snapshot = allDevices?.ToList() ?? new List<DeviceViewModel>();
        if (snapshot.Count == 0)
        {
            return;
        }

        // The lock is held across all file writes, so other holders of the same lock wait until
        // every group is written.
        lock (deviceConfigLock)
        {
            try
            {
                IEnumerable<DeviceViewModel> devicesToExport;
                var baseFileName = string.Empty;
                switch (exportType)
                {
                    case ExportType.ONLINE:
                        baseFileName = "online";
                        // These filters are lazy, so each Count and each Skip/Take below runs them
                        // again over their source. Every branch excludes the same device kind
                        // through the same check.
                        devicesToExport = snapshot.Where(x => !x.IsEzvizDevice() && x.Status == DeviceStatus.EVERYTHING_OK && x.deviceLibService != null && x.deviceLibService.Device.ConnLevel == ConnectivityLevel.TRY_CONNECTION_OK);
                        BRAVANIALogger.InfoStatus("Exporting online", $"Exporting {devicesToExport.Count()} online devices.");
                        break;
                    case ExportType.OFFLINE:
                        baseFileName = "offline";
                        devicesToExport = snapshot.Where(x => !x.IsEzvizDevice() && x.deviceLibService != null && x.deviceLibService.Device.ConnLevel == ConnectivityLevel.PING_OK);
                        break;
                    case ExportType.DISCONNECTED:
                        baseFileName = "disconnected";
                        devicesToExport = snapshot.Where(x => !x.IsEzvizDevice() && x.IsDisconnected);
                        break;
                    case ExportType.SELECTED:
                        baseFileName = "selected";
                        devicesToExport = (selectedDevices?.Where(x => x != null && !x.IsEzvizDevice())) ?? Enumerable.Empty<DeviceViewModel>();
                        break;
                    case ExportType.UNKNOWN:
                        baseFileName = "unknown";
                        devicesToExport = snapshot.Where(x => x != null && !x.IsEzvizDevice() && x.deviceLibService != null && x.deviceLibService.Device.ConnLevel == ConnectivityLevel.SEARCHING_ARC);
                        break;
                    default:
                        return;
                }

                // The base directory is created even when the chosen set turns out to be empty
                // below.
                filesService.CreateDirectoy(Global.DATABASE_BASEDIR, false);

                var totalDevices = devicesToExport.Count();
                if (totalDevices == 0)
                    return;

                // A group size of zero or less means one group holding every device. For example,
                // 25 devices with a size of 10 give three groups of 10, 10 and 5.
                var perGroup = itemsByGroup <= 0 ? totalDevices : itemsByGroup;
                var expectedGroupCount = perGroup <= 0 ? 1 : (int)Math.Ceiling(totalDevices / (double)perGroup);
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var folderName = $"export_{baseFileName}_{timestamp}";
                var exportFolder = System.IO.Path.Combine(Global.DATABASE_BASEDIR, folderName);
                filesService.CreateDirectoy(exportFolder, false);

                for (var i = 0; i < expectedGroupCount; i++)
                {
                    var groupFromSelection = devicesToExport.Skip(i * perGroup).Take(perGroup).ToList();
                    if (groupFromSelection.Count == 0)
                    {
                        continue;
                    }

                    // Export by IDDevice (DB primary key).
                    var groupIdList = groupFromSelection
                        .Where(d => d.IDDevice > 0)
                        .Select(d => d.IDDevice)
                        .Distinct()
                        .ToList();

                    // Devices with IDDevice of zero or less are dropped and duplicate IDs are
                    // merged. A group left with no IDs produces no file.
                    if (groupIdList.Count == 0)
                    {
                        BRAVANIALogger.Warning("DeviceExportService | PerformExport", $"Skipping export group {i + 1}: no persisted device IDs (all IDDevice == 0).");
                        continue;
                    }

                    if (groupIdList.Count < groupFromSelection.Count)
                    {
                        BRAVANIALogger.Warning(
                            "DeviceExportService | PerformExport",
                            $"Export group {i + 1}: omitting {groupFromSelection.Count - groupIdList.Count} device(s) without IDDevice.");
                    }

                    // With several groups, the name carries the total device count and the 1-based
                    // group number, as in export_online_<timestamp>_25_2. A single group carries
                    // the number of IDs actually exported instead.
                    var groupNumber = expectedGroupCount > 1 ? (i + 1).ToString() : string.Empty;
                    var subsetFileName = string.IsNullOrEmpty(groupNumber)
                        ? $"export_{baseFileName}_{timestamp}_{groupIdList.Count}"
                        : $"export_{baseFileName}_{timestamp}_{totalDevices}_{groupNumber}";
                    DatabaseManager.ExportDeviceSubsetToFile(System.IO.Path.Combine(exportFolder, $"{subsetFileName}.db"), groupIdList);
                }
            }
            catch (Exception ex)
            {
                // Logging here ends the export, and group files already written stay on disk.
                BRAVANIALogger.Error("DeviceExportService | PerformExport", ex);
            }
        }
    }
}
