using System.Collections.ObjectModel;
using System.Windows;
using TorraTra.ViewModel;

// IDialogService, IExportDevicesDialogSession and IDeviceRegistry are named by their callers
// through "using TorraTra.Services", so they live in that namespace.
namespace TorraTra.Services;

/// <summary>Dialogs the view models open; <see cref="WpfDialogService"/> shows them, <see cref="NullDialogService"/> does not.</summary>
public interface IDialogService
{
    void ShowExportDevicesDialog(IExportDevicesDialogSession session);
    bool ShowConfirmation(string message, string caption, MessageBoxButton buttons = MessageBoxButton.YesNo, MessageBoxImage icon = MessageBoxImage.Question);
    bool ConfirmAddOfflineUniviewCloudDevice();
    void ShowDeviceRegistrationDialog(DeviceMonitorViewModel hostViewModel);
    void ShowImportExportDialog(DeviceMonitorViewModel hostViewModel);
    void ShowServerSettingsDialog(DeviceMonitorViewModel hostViewModel);
    void ShowHelpDialog(DeviceMonitorViewModel hostViewModel);
    void ShowAboutDialog(DeviceMonitorViewModel hostViewModel);
    void ShowAddLicenseKeyDialog(LicensingViewModel licensingViewModel);
}

/// <summary>What the export dialog reads from and calls on its opener.</summary>
public interface IExportDevicesDialogSession
{
    ObservableCollection<DeviceViewModel> SelectedDevices { get; }
    void PerformExportCommand(ExportType exportType, int itemsByGroup);
}

/// <summary>Source of the monitored devices for the SDK callback dispatcher.</summary>
public interface IDeviceRegistry
{
    IReadOnlyList<DeviceViewModel> GetMonitoredDeviceViewModels();
}
