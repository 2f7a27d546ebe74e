/*
 * Runs user actions on single devices, and a bulk reconnect, as named background tasks through
 * TaskExtension.Run, so callers return before the work is done. The methods change the shared
 * ApplicationDeviceState.Devices collection and the server's event subscriptions, and hand
 * persistence and global connected-state syncing back to the caller through the delegates passed
 * in. Delete, reconnect, disconnect and save return at once on a null device and catch and log
 * exceptions inside their task; create and reconnect-all do neither. Connection work is bracketed
 * by server event unsubscribe and subscribe calls, and the IsDisconnected flag set here decides
 * which devices the bulk reconnect skips.
 */
using DeviceLib;
using TorraTra.Helpers;
using TorraTra.ViewModel;
using BRAVANIA;
using BRAVANIA.Common;
using BRAVANIA.Common.Database;
using BRAVANIA.Common.Extensions;
using BRAVANIA.Common.Utils;
using System;
using System.Linq;

namespace TorraTra.Services
{
    /// <summary>
    /// Queued device operations (create, delete, reconnect, disconnect, save).
    /// Callers supply the target <see cref="DeviceViewModel"/> and shared context; gate UI in XAML.
    /// </summary>
    public static class DeviceWorkspaceService
    {
        /// <summary>
        /// Builds a device from registration input, adds it to the shared collection, connects it
        /// and persists it, all inside one background task. Unlike the delete, reconnect,
        /// disconnect and save methods, the task body has no try/catch of its own.
        /// </summary>
        public static void QueueCreateDeviceFromRegistration(
            string friendlyName,
            string deviceID,
            string ipAddr,
            int port,
            int rtspPort,
            string username,
            string password,
            string secretKey,
            string group,
            string notes,
            DeviceVendor vendor,
            ServerViewModel server,
            string licenseAppKey,
            string licenseSecretKey,
            Action syncGlobalDevicesConnected,
            Action<DeviceViewModel> saveDeviceConfigSingle)
        {
            TaskExtension.Run(
                "CreateDevice: " + deviceID,
                () =>
                {
                    // The constructor's argument order differs from this method's parameters:
                    // rtspPort and secretKey come after notes.
                    DeviceViewModel newDevice = new DeviceViewModel(
                        friendlyName,
                        deviceID,
                        ipAddr,
                        port,
                        username,
                        password,
                        group,
                        notes,
                        rtspPort,
                        secretKey,
                        false,
                        0);

                    // The device is added to the shared collection before it is built, so it is
                    // already in the collection if a later step throws.
                    ApplicationDeviceState.Devices.Add(newDevice);

                    if (vendor is not null)
                    {
                        // A vendor of None leaves DeviceVendor null, but Vendor still gets the
                        // vendor's string form; with a null vendor both keep the values the
                        // constructor gave them.
                        newDevice.DeviceVendor = vendor.VendorEnum == DeviceVendorEnum.UNKNOWN ? null : vendor;
                        newDevice.Vendor = vendor.ToString();
                    }

                    newDevice.IsConnecting = false;
                    newDevice.BuildDevice(false, true, null, null, null, null, null, null);
                    // Server event subscription and SDK callback registration both happen after
                    // BuildDevice, which creates the state they attach to.
                    server.SubscribeToEvents(newDevice);
                    SdkCallbackDispatcher.SetAllCallbacks(newDevice.deviceLibService);

                    // Self monitoring starts only for valid, non-EZVIZ devices; its last argument
                    // lets the monitor subscribe a device to server events again later.
                    if (DeviceViewModelValidation.IsValid(newDevice, false) && !newDevice.IsEzvizDevice())
                    {
                        newDevice.SetSelfMonitoring(
                            licenseAppKey,
                            licenseSecretKey,
                            SdkCallbackDispatcher.ManageCallbacksForDevice,
                            (d) => server.SubscribeToEvents(d));
                    }

                    syncGlobalDevicesConnected?.Invoke();
                    saveDeviceConfigSingle?.Invoke(newDevice);
                    // IsConnecting is set false both before the build and here, so it ends false
                    // whatever the calls in between set.
                    newDevice.IsConnecting = false;
                    BRAVANIALogger.Info(newDevice.Vendor + " | " + newDevice.DeviceID, "Created by user.");
                });
        }

        /// <summary>
        /// Tears a device down in a fixed order: log, unsubscribe from server events, delete its
        /// database row, forget its reconnect counter, disconnect, dispose, remove from the
        /// collection, then sync. An exception at any step stops the steps after it; for example,
        /// if the database delete throws, the device stays connected and stays in the collection.
        /// </summary>
        public static void QueueDeleteDevice(
            ServerViewModel server,
            DeviceViewModel deviceToRemove,
            Action syncGlobalDevicesConnected)
        {
            if (deviceToRemove is null)
            {
                return;
            }

            TaskExtension.Run(
                "DeleteDevice: " + deviceToRemove.Vendor + " | " + deviceToRemove.DeviceID,
                () =>
                {
                    try
                    {
                        BRAVANIALogger.Info(deviceToRemove.Vendor + " | " + deviceToRemove.DeviceID, "Deleted by user.");

                        server.UnsubscribeToEvents(deviceToRemove);
                        DatabaseManager.DeleteDeviceDB(deviceToRemove.IDDevice);

                        // The reconnect-counter lookup is skipped for a null or empty DeviceID.
                        if (!string.IsNullOrEmpty(deviceToRemove.DeviceID))
                        {
                            Global.DeviceReconnectAttempts.TryRemove(deviceToRemove.DeviceID, out _);
                        }

                        deviceToRemove.DisconnectDevice(false, true);
                        // The device is disposed before it is removed from the shared collection.
                        deviceToRemove.Dispose();
                        ApplicationDeviceState.Devices.Remove(deviceToRemove);
                        syncGlobalDevicesConnected?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        BRAVANIALogger.Error("DeviceMonitorViewModel | DeleteDevice_Execute", ex);
                    }
                });
        }

        /// <summary>
        /// Clears the user-disconnected flag first, so the device is no longer excluded by the
        /// IsDisconnected filter in QueueReconnectAllEligible. It then restarts self monitoring
        /// when allowed, forces a reconnect and lets the caller persist the connecting state.
        /// </summary>
        public static void QueueReconnectSelectedDevice(
            DeviceViewModel selectedDevice,
            ServerViewModel server,
            string licenseAppKey,
            string licenseSecretKey,
            Action<DeviceViewModel> saveDeviceIsConnecting)
        {
            if (selectedDevice is null)
            {
                return;
            }

            TaskExtension.Run(
                "ReconnectDevice" + selectedDevice.Vendor + " | " + selectedDevice.DeviceID,
                () =>
                {
                    try
                    {
                        BRAVANIALogger.Info(selectedDevice.Vendor + " | " + selectedDevice.DeviceID, "Reconnecting by user.");
                        selectedDevice.IsDisconnected = false;

                        // The same gate as on create, with the checks in the other order: the
                        // EZVIZ test comes first, so validation is not run for EZVIZ devices.
                        if (!selectedDevice.IsEzvizDevice() && DeviceViewModelValidation.IsValid(selectedDevice, false))
                        {
                            selectedDevice.SetSelfMonitoring(
                                licenseAppKey,
                                licenseSecretKey,
                                SdkCallbackDispatcher.ManageCallbacksForDevice,
                                (d) => server.SubscribeToEvents(d));
                        }

                        selectedDevice.ForceReconnect();
                        saveDeviceIsConnecting?.Invoke(selectedDevice);
                    }
                    catch (Exception ex)
                    {
                        BRAVANIALogger.Error("ReconnectDeviceCommand_Execute", ex);
                    }
                });
        }

        /// <summary>
        /// Disconnects at the user's request and marks the device IsDisconnected, which keeps
        /// QueueReconnectAllEligible from reconnecting it. Events are unsubscribed and self
        /// monitoring is stopped before the disconnect, and the device's state is then saved
        /// through the caller's delegate.
        /// </summary>
        public static void QueueDisconnectDevice(
            ServerViewModel server,
            DeviceViewModel selectedDevice,
            Action<DeviceViewModel> saveDeviceConfigSingle)
        {
            if (selectedDevice is null)
            {
                return;
            }

            TaskExtension.Run(
                "DisconnectDevice" + selectedDevice.Vendor + " | " + selectedDevice.DeviceID,
                () =>
                {
                    try
                    {
                        server.UnsubscribeToEvents(selectedDevice);
                        selectedDevice.IsDisconnected = true;
                        selectedDevice.StopSelfMonitoring();
                        selectedDevice.DisconnectDevice(true, true);
                        saveDeviceConfigSingle?.Invoke(selectedDevice);
                        BRAVANIALogger.Info(selectedDevice.Vendor + " | " + selectedDevice.DeviceID, "Disconnected by user.");
                    }
                    catch (Exception ex)
                    {
                        BRAVANIALogger.Error("DeviceMonitorViewModel | DisconnectDeviceCommand_Execute", ex);
                    }
                });
        }

        /// <summary>
        /// Applies edited settings by resubscribing and reconnecting a non-EZVIZ device, then saves
        /// it and asks the caller to refresh the selected device's binding. For an EZVIZ device the
        /// task does nothing: nothing is reconnected, saved or logged.
        /// </summary>
        public static void QueueSaveDeviceConfiguration(
            DeviceViewModel selectedDevice,
            ServerViewModel server,
            string licenseAppKey,
            string licenseSecretKey,
            Action<DeviceViewModel> saveDeviceConfigSingle,
            Action notifySelectedDeviceBinding)
        {
            if (selectedDevice is null)
            {
                return;
            }

            TaskExtension.Run(
                "SaveDeviceConfig" + selectedDevice.Vendor + " | " + selectedDevice.DeviceID,
                () =>
                {
                    try
                    {
                        if (!selectedDevice.IsEzvizDevice())
                        {
                            server.UnsubscribeToEvents(selectedDevice);

                            if (DeviceViewModelValidation.IsValid(selectedDevice, false))
                            {
                                selectedDevice.SetSelfMonitoring(
                                    licenseAppKey,
                                    licenseSecretKey,
                                    SdkCallbackDispatcher.ManageCallbacksForDevice,
                                    (d) => server.SubscribeToEvents(d));
                            }

                            selectedDevice.ForceReconnect();

                            // Resubscribes right away only if the device reports ONLINE just after
                            // ForceReconnect; otherwise it stays unsubscribed here, and only the
                            // self-monitoring callback can subscribe it later.
                            if (selectedDevice.ConnectivityLevel == DeviceViewModel.ConnectivityLevels.ONLINE)
                            {
                                server.SubscribeToEvents(selectedDevice);
                            }

                            BRAVANIALogger.Info(selectedDevice.Vendor + " | " + selectedDevice.DeviceID, "Updated by user.");
                            saveDeviceConfigSingle?.Invoke(selectedDevice);
                            notifySelectedDeviceBinding?.Invoke();
                        }
                    }
                    catch (Exception ex)
                    {
                        BRAVANIALogger.Error("DeviceMonitorViewModel | UpdateDeviceConfigAndRebuild_Execute", ex);
                    }
                });
        }

        /// <summary>
        /// Queues a reconnect for every connected, non-EZVIZ device that is eligible for it.
        /// </summary>
        public static void QueueReconnectAllEligible()
        {
            // Walks a copy of the shared collection, so devices created or deleted meanwhile do not
            // break the loop; there is no try/catch, so an exception from one device's
            // ForceReconnect ends the loop for the rest. Start and end are logged with local times.
            TaskExtension.Run(
                "ReconnectAllUnknownDevices",
                () =>
                {
                    BRAVANIALogger.Info("Reconnect devices | Manual", $"Started at {DateTime.Now}");

                    // Skips null entries, EZVIZ devices and devices the user disconnected, then
                    // applies AllowReconnectDevice.
                    foreach (DeviceViewModel dev in ApplicationDeviceState.Devices.Where(x =>
                        x is not null
                        && !x.IsEzvizDevice()
                        && !x.IsDisconnected
                        && AllowReconnectDevice(x)).ToList())
                    {
                        dev.ForceReconnect();
                    }

                    BRAVANIALogger.Info("Reconnect devices | Manual", $"Ended at {DateTime.Now}");
                });
        }

        /// <summary>
        /// Allows a reconnect only for a device that is not already connecting, is not EZVIZ, and
        /// is both not EVERYTHING_OK and not ONLINE. For example, a device with an error status and
        /// offline connectivity qualifies, but one with status EVERYTHING_OK and offline
        /// connectivity does not.
        /// </summary>
        private static bool AllowReconnectDevice(DeviceViewModel device)
        {
            if (device is null
                || device.IsConnecting
                || device.IsEzvizDevice())
            {
                return false;
            }

            return device.Status != DeviceStatus.EVERYTHING_OK
                && device.ConnectivityLevel != DeviceViewModel.ConnectivityLevels.ONLINE;
        }
    }
}
