namespace TorraTra.ViewModel;

/// <summary>Connectivity filter of the device list (DeviceMonitorViewModel.SelectedConnectivityFilter).</summary>
public enum DeviceListFilter
{
    All,
    Online,
    Offline,
    Unknown,
    Warning
}
