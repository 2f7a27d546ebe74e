/*
 * Tears down the monitoring runtime in a fixed order: gateway timers, the alarm-server link,
 * per-device event subscriptions, device sessions, the connected-device registry, SDKs, the
 * caller-supplied clear callbacks, then the temporary log folder. Device loops run in parallel and
 * log each device's failure without stopping the others. A failure in any other step skips
 * everything after it and is logged at debug level.
 */
using System;
using System.Threading.Tasks;
using TorraTra.ViewModel;
using BRAVANIA;
using BRAVANIA.Services.Interfaces;

namespace TorraTra.Services;

public static class ApplicationShutdownService
{
    public static void SetRestartSdkFlagsOnAllDevices()
    {
        var devices = ApplicationDeviceState.Devices;
        // Runs over every device in parallel, and the list count is read once when the loop
        // starts.
        _ = Parallel.For(0, devices.Count, i => devices[i].SetRestartSDKs(true));
    }

    public static void DisposeMonitoredRuntime(
        string sender,
        IDeviceManager? deviceManager,
        ServerViewModel? server,
        Action? rootEzvizClear,
        Action? ezvizSessionClear)
    {
        try
        {
            GatewayManager.Instance.DisposeTimers();

            server?.DisconnectArcServer();

            // Events are unsubscribed before devices are disconnected and disposed, so no
            // subscription is removed from an already disposed device.
            if (server != null && ApplicationDeviceState.Devices.Count > 0)
            {
                _ = Parallel.For(0, ApplicationDeviceState.Devices.Count, i =>
                {
                    try
                    {
                        server.UnsubscribeToEvents(ApplicationDeviceState.Devices[i]);
                    }
                    catch (Exception ex)
                    {
                        BRAVANIALogger.Error(sender, "Error while UnsubscribeToEvents " + ApplicationDeviceState.Devices[i]?.FriendlyName, ex);
                    }
                });
            }

            if (ApplicationDeviceState.Devices.Count > 0)
            {
                _ = Parallel.For(0, ApplicationDeviceState.Devices.Count, i =>
                {
                    try
                    {
                        ApplicationDeviceState.Devices[i]?.DisconnectDevice(isManually: false);
                        ApplicationDeviceState.Devices[i]?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        BRAVANIALogger.Error(sender, "Error while DestroyDevice " + ApplicationDeviceState.Devices[i]?.FriendlyName, ex);
                    }
                });
            }

            ConnectedDevicesRegistry.Clear();

            // SDKs are uninitialized only after both device loops have finished, since
            // Parallel.For returns only when all its iterations are done.
            deviceManager?.UninitializeSDKs();
            rootEzvizClear?.Invoke();
            ezvizSessionClear?.Invoke();

            LocalStorageMaintenanceService.PurgeLogsTempFolder();

            server?.DisconnectArcServer();
        }
        catch (Exception ex)
        {
            BRAVANIALogger.Debug("Dispose DeviceMonitorViewModel", ex);
        }
    }
}
