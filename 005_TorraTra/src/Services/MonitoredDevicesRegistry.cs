/*
 * Wraps a supplied delegate as the device registry and calls it again on every request, so callers
 * see the list as it is at that moment.
 */
using System;
using System.Collections.Generic;
using TorraTra.ViewModel;

namespace TorraTra.Services
{
    /// <summary>
    /// Snapshot-backed <see cref="IDeviceRegistry"/>: the delegate supplies the currently monitored cameras.
    /// </summary>
    public sealed class MonitoredDevicesRegistry : IDeviceRegistry
    {
        private readonly Func<IReadOnlyList<DeviceViewModel>> snapshot;

        public MonitoredDevicesRegistry(Func<IReadOnlyList<DeviceViewModel>> snapshot)
        {
            this.snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        }

        public IReadOnlyList<DeviceViewModel> GetMonitoredDeviceViewModels()
        {
            // A null from the delegate is turned into an empty array.
            return snapshot() ?? Array.Empty<DeviceViewModel>();
        }
    }
}
