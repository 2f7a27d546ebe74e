/*
 * Manages the EZVIZ cloud session and keeps the EZVIZ entries of the shared device collection
 * matched to the devices listed under the cloud account. The session state (SDK enabled, session
 * enabled, root device) is kept on the IEzvizSessionHost passed to each call, not in this class.
 * EzvizConnect sets that state, and LoadEzvizDeviceList reads it: without an enabled session and a
 * root device it removes every EZVIZ device instead of syncing. Both branches of the list load end
 * with the global connected-state callback.
 */
using HKNetSDKCS;
using TorraTra.ViewModel;
using BRAVANIA;
using BRAVANIA.Common;
using BRAVANIA.Common.Extensions;
using BRAVANIA.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorraTra.Services
{
    /// <summary>
    /// Owns EZVIZ open API initialization and the sub-device list (server subscriptions + collection updates).
    /// </summary>
    public sealed class EzvizCloudCoordinator
    {
        /// <summary>
        /// The three pieces of session state that EzvizConnect writes and LoadEzvizDeviceList
        /// reads.
        /// </summary>
        public interface IEzvizSessionHost
        {
            bool EnabledOpenSDK
            {
                get;
                set;
            }

            bool EzvizSessionEnabled
            {
                get;
                set;
            }

            DeviceViewModel RootEzvizDevice
            {
                get;
                set;
            }
        }

        private readonly LicensingViewModel licensing;

        private readonly ServerViewModel server;

        private readonly Action syncGlobalDevicesConnected;

        private readonly IDeviceManager deviceManager;

        public EzvizCloudCoordinator(
            LicensingViewModel licensing,
            ServerViewModel server,
            Action syncGlobalDevicesConnected,
            IDeviceManager deviceManager)
        {
            // All four dependencies are required; a null for any of them throws.
            this.licensing = licensing ?? throw new ArgumentNullException(nameof(licensing));
            this.server = server ?? throw new ArgumentNullException(nameof(server));
            this.syncGlobalDevicesConnected = syncGlobalDevicesConnected ?? throw new ArgumentNullException(nameof(syncGlobalDevicesConnected));
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        }

        public void EzvizConnect(IEzvizSessionHost host)
        {
            // Connects only when the EZVIZ brand is allowed and both license keys are non-empty;
            // otherwise both host flags and the root device are cleared.
            if (deviceManager.AllowedBrands[Global.EZVIZ_STRING] &&
                  !string.IsNullOrEmpty(licensing.AppKey) &&
                  !string.IsNullOrEmpty(licensing.SecretKey))
            {
                // EnabledOpenSDK is set before the outcome is known, and a failed root device
                // below does not reset it.
                host.EnabledOpenSDK = true;

                BRAVANIALogger.Info("EzvizCloudCoordinator | EzvizConnect", "Connecting to EZVIZ...");
                // Initializes the SDK with two fixed endpoints and the license app key.
                EzvizNetSDKCS.OpenSDK_InitLib("https://openauth.ezvizlife.com", "https://open.ezvizlife.com", licensing.AppKey);

                host.RootEzvizDevice = new DeviceViewModel(licensing.AppKey, licensing.SecretKey);
                // The session counts as enabled only if the new root device reports EVERYTHING_OK
                // right after construction; otherwise the root is dropped.
                if (host.RootEzvizDevice?.Status == DeviceStatus.EVERYTHING_OK)
                {
                    host.EzvizSessionEnabled = true;
                }
                else
                {
                    host.RootEzvizDevice = null;
                    host.EzvizSessionEnabled = false;
                }
            }
            else
            {
                BRAVANIALogger.Info("EzvizCloudCoordinator | EzvizConnect", "Failed connecting to EZVIZ. SDK is disabled or credentials are not valid.");
                host.RootEzvizDevice = null;
                host.EzvizSessionEnabled = false;
                host.EnabledOpenSDK = false;
            }
        }

        public void LoadEzvizDeviceList(IEzvizSessionHost host)
        {
            var devices = ApplicationDeviceState.Devices;

            // currentEzviz is a lazy query over the live collection, so it is evaluated again each
            // time it is enumerated, including after the removals below.
            var currentEzviz = devices.Where(x => x.IsEzvizDevice());

            if (deviceManager.AllowedBrands[Global.EZVIZ_STRING] &&
                host.EzvizSessionEnabled &&
                host.RootEzvizDevice is not null)
            {
                List<DeviceViewModel> anEzvizDeviceList = host.RootEzvizDevice.GetSubEzvizDevices();

                // Devices are matched on the pair of IPAddr and DeviceID. A local device whose
                // DeviceID matches but whose IPAddr differs is removed, and the cloud entry is
                // added as a new device.
                var devicesToRemove = currentEzviz.Where(x => !anEzvizDeviceList.Any(y => y.IPAddr == x.IPAddr && y.DeviceID == x.DeviceID));
                var devicesToAdd = anEzvizDeviceList.Where(x => !currentEzviz.Any(y => y.IPAddr == x.IPAddr && y.DeviceID == x.DeviceID));

                foreach (DeviceViewModel device in devicesToRemove)
                {
                    server.UnsubscribeToEventsEzviz(device);
                    device.DisconnectDevice(false, true);
                    devices.Remove(device);
                }

                foreach (DeviceViewModel device in devicesToAdd)
                {
                    devices.Add(device);
                }

                // Runs in the background: every EZVIZ device that is not both EVERYTHING_OK and
                // ONLINE is rebuilt with the root session's access token and session id and the
                // license keys. Every EZVIZ device is then subscribed, including ones that were
                // already online.
                TaskExtension.Run("LoadEzvizDeviceList", () =>
                {
                    foreach (var device in devices.Where(x => x.IsEzvizDevice()))
                    {
                        if (device.Status != DeviceStatus.EVERYTHING_OK || device.ConnectivityLevel != DeviceViewModel.ConnectivityLevels.ONLINE)
                        {
                            device.BuildDevice(
                                false,
                                false,
                                device.IPAddr,
                                host.RootEzvizDevice!.deviceLibService?.Device?.AccessTokenStr,
                                host.RootEzvizDevice.deviceLibService?.Device?.SessionIdStr,
                                device.DeviceID,
                                licensing.AppKey,
                                licensing.SecretKey);
                        }

                        server.SubscribeToEventsEzviz(device);
                    }
                });
            }
            else
            {
                // With the brand disallowed, no session or no root device, every EZVIZ device is
                // disconnected, unsubscribed and removed; here the disconnect comes before the
                // unsubscribe.
                foreach (DeviceViewModel device in currentEzviz)
                {
                    device.DisconnectDevice(false, true);
                    server.UnsubscribeToEventsEzviz(device);
                    devices.Remove(device);
                }
            }

            // Runs in both branches right after the collection changes, before the background
            // rebuild has finished.
            syncGlobalDevicesConnected();
        }
    }
}
