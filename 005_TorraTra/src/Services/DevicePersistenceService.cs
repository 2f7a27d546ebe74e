/*
 * Saves device and server settings to the database. Device saves take
 * DatabaseManager.DatabaseLock, so writes from different callers run one at a time. All device
 * saves except SaveDeviceVideoMatrixSync run on a named background task and return at once. A null
 * device is ignored.
 */
using System;
using BRAVANIA;
using BRAVANIA.Common.Database;
using BRAVANIA.Common.Extensions;
using TorraTra.ViewModel;

namespace TorraTra.Services;

public static class DevicePersistenceService
{
    public static void SaveDeviceConfigSingle(DeviceViewModel? deviceViewModel)
    {
        if (deviceViewModel == null)
        {
            return;
        }

        // The caller does not await the returned task, so the save can still be running when this
        // method returns.
        _ = TaskExtension.Run("Save device settings " + deviceViewModel.Vendor + " | " + deviceViewModel.DeviceID, () =>
        {
            // Holding the lock inside the task keeps concurrent background saves from writing at
            // the same time.
            lock (DatabaseManager.DatabaseLock)
            {
                DatabaseManager.SaveDeviceComplete(deviceViewModel);
            }
        });
    }

    public static void SaveDeviceSuscriptions(DeviceViewModel? deviceViewModel)
    {
        if (deviceViewModel == null)
        {
            return;
        }

        _ = TaskExtension.Run("Save device Suscriptions " + deviceViewModel.Vendor + " | " + deviceViewModel.DeviceID, () =>
        {
            lock (DatabaseManager.DatabaseLock)
            {
                DatabaseManager.SaveDeviceSuscriptions(deviceViewModel);
            }
        });
    }

    public static void SaveDeviceVideoMatrix(DeviceViewModel? deviceViewModel)
    {
        if (deviceViewModel == null)
        {
            return;
        }

        _ = TaskExtension.Run("Save device VideoMatrix " + deviceViewModel.Vendor + " | " + deviceViewModel.DeviceID, () =>
        {
            lock (DatabaseManager.DatabaseLock)
            {
                DatabaseManager.SaveDeviceVideoMatrix(deviceViewModel);
            }
        });
    }

    /// <summary>
    /// Does the same write as SaveDeviceVideoMatrix, but on the caller's thread, which blocks until
    /// the lock is free and the write is done.
    /// </summary>
    public static void SaveDeviceVideoMatrixSync(DeviceViewModel? deviceViewModel)
    {
        if (deviceViewModel == null)
        {
            return;
        }

        lock (DatabaseManager.DatabaseLock)
        {
            DatabaseManager.SaveDeviceVideoMatrix(deviceViewModel);
        }
    }

    public static void SaveDeviceIsConnecting(DeviceViewModel? deviceViewModel)
    {
        if (deviceViewModel == null)
        {
            return;
        }

        _ = TaskExtension.Run("Save device IsConnecting " + deviceViewModel.Vendor + " | " + deviceViewModel.DeviceID, () =>
        {
            lock (DatabaseManager.DatabaseLock)
            {
                DatabaseManager.SaveDeviceIsConnecting(deviceViewModel);
            }
        });
    }

    /// <summary>
    /// Runs synchronously without DatabaseLock. Enum settings are stored as their integer values,
    /// and any database error is logged and swallowed.
    /// </summary>
    public static void SaveServerConfig(ServerViewModel server)
    {
        if (server == null)
        {
            return;
        }

        try
        {
            DatabaseManager.SaveServerConfig(server.ServerAddress, server.ServerPort, server.ServerGatewayID,
                (int)server.ServerCommType, server.ServerTestID, server.ServerTestFrequency,
                server.ServerLocalLogPath, server.ServerLocalRecPath,
                server.SyslogEnabled, (int)server.SelectedServer);
        }
        catch (Exception ex)
        {
            // An unset generic sender falls back to an empty string, so the error is still logged.
            BRAVANIALogger.Error(Global.LOG_GENERIC_SENDER ?? "", ex);
        }
    }
}
