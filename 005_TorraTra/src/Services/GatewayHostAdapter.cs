/*
 * Lets code that sees only IGatewayHost reach state and actions owned elsewhere:
 * GatewayHostAdapter forwards every member to a GatewayContext filled in by the owner. All members
 * but MinDevicesForOfflineReset go through delegates that are called on each access, so values are
 * read live rather than copied when the adapter is made. An unset delegate gives false for bools,
 * 0 for ints, nothing for actions and null for reference getters.
 */
using TorraTra.Helpers;
using TorraTra.Services.Abstractions;
using TorraTra.ViewModel;
using BRAVANIA.Services.Interfaces;
using System;
using System.Threading.Tasks;

namespace TorraTra.Services
{
    /// <summary>
    /// Thin adapter so BRAVANIA.Services gateways can call MainWindow without referencing WPF.
    /// </summary>
    public sealed class GatewayHostAdapter : IGatewayHost
    {
        private readonly GatewayContext context;

        public GatewayHostAdapter(GatewayContext context)
        {
            // A null context throws; the delegates inside it may still be null.
            this.context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// An unset IsClosing delegate reads as not closing.
        /// </summary>
        public bool IsClosing => context.IsClosing?.Invoke() ?? false;

        /// <summary>
        /// The null-forgiving operator only silences the compiler; an unset getter still returns
        /// null, as do the other reference getters below.
        /// </summary>
        public SynchronizedObservableCollection<DeviceViewModel> Devices => context.GetDevices?.Invoke()!;

        public ParallelOptions ParallelOptions => context.GetParallelOptions?.Invoke()!;

        public LicensingViewModel LicensingViewModel => context.GetLicensingViewModel?.Invoke()!;

        public ServerViewModel Server => context.GetServer?.Invoke()!;

        /// <summary>
        /// A plain value fixed when the context is built, 0 if not set.
        /// </summary>
        public int MinDevicesForOfflineReset => context.MinDevicesForOfflineReset;

        /// <summary>
        /// An unset delegate gives a limit of 0.
        /// </summary>
        public int MaxDevices => context.GetMaxDevices?.Invoke() ?? 0;

        public string SmartPssImportPath => context.GetSmartPssImportPath?.Invoke()!;

        public DeviceViewModel SelectedDevice => context.GetSelectedDevice?.Invoke()!;

        public IDeviceManager DeviceManager => context.GetDeviceManager?.Invoke()!;

        public void EnsureArcServerIfNull() => context.EnsureArcServerIfNull?.Invoke();

        public void EzvizConnect() => context.EzvizConnect?.Invoke();

        public void LoadEzvizDeviceList() => context.LoadEzvizDeviceList?.Invoke();

        public void ReinitServer() => context.ReinitServer?.Invoke();

        public void CloseAndRestartBRAVANIA(string sender) => context.CloseAndRestartBRAVANIA?.Invoke(sender);

        public void SyncGlobalDevicesConnected() => context.SyncGlobalDevicesConnected?.Invoke();

        public int DevicesOnlineCounter() => context.DevicesOnlineCounter?.Invoke() ?? 0;

        public void ResetDevicesCollectionOnLoadFailure() => context.ResetDevicesCollectionOnLoadFailure?.Invoke();

        /// <summary>
        /// Returns false when the delegate is unset, so callers cannot tell an unset delegate from
        /// a false result.
        /// </summary>
        public bool ManageCallbacksForDevice(DeviceViewModel device)
            => context.ManageCallbacksForDevice?.Invoke(device) ?? false;

        public bool SetAllCallbacks(IDeviceLibServiceBase service) => context.SetAllCallbacks?.Invoke(service) ?? false;

        public void SaveDeviceConfigSingle(DeviceViewModel device) => context.SaveDeviceConfigSingle?.Invoke(device);

        public void IncrementInitializedDevices() => context.IncrementInitializedDevices?.Invoke();
    }

    /// <summary>
    /// Built in MainWindow to expose commands to reconnect flows without duplicating UI-owned collections.
    /// </summary>
    public sealed class GatewayContext
    {
        /// <summary>
        /// Init-only properties: each is set at most once, in the object initializer, and any left
        /// out stays null or 0.
        /// </summary>
        public Func<bool>? IsClosing { get; init; }
        public Func<SynchronizedObservableCollection<DeviceViewModel>>? GetDevices { get; init; }
        public Func<ParallelOptions>? GetParallelOptions { get; init; }
        public Func<LicensingViewModel>? GetLicensingViewModel { get; init; }
        public Func<ServerViewModel>? GetServer { get; init; }

        public Action? EnsureArcServerIfNull { get; init; }
        public Action? EzvizConnect { get; init; }
        public Action? LoadEzvizDeviceList { get; init; }
        public Action? ReinitServer { get; init; }
        public Action<string>? CloseAndRestartBRAVANIA { get; init; }
        public Action? SyncGlobalDevicesConnected { get; init; }
        public Func<int>? DevicesOnlineCounter { get; init; }
        public int MinDevicesForOfflineReset { get; init; }

        public Action? ResetDevicesCollectionOnLoadFailure { get; init; }
        public Func<int>? GetMaxDevices { get; init; }
        public Func<string>? GetSmartPssImportPath { get; init; }

        public Func<DeviceViewModel, bool>? ManageCallbacksForDevice { get; init; }
        public Func<IDeviceLibServiceBase, bool>? SetAllCallbacks { get; init; }
        public Func<DeviceViewModel>? GetSelectedDevice { get; init; }
        public Action<DeviceViewModel>? SaveDeviceConfigSingle { get; init; }
        public Action? IncrementInitializedDevices { get; init; }
        public Func<IDeviceManager>? GetDeviceManager { get; init; }
    }
}
