/*
 * Implements the dialog service without showing anything. Each Show method returns at once with no
 * effect, and both confirmation methods return true, so code that asks the user goes ahead as if
 * every question were answered yes.
 */
using System.Windows;
using TorraTra.Services.Abstractions;
using TorraTra.ViewModel;

namespace TorraTra.Services
{
    /// <summary>
    /// Non-UI IDialogService for headless paths.
    /// </summary>
    public sealed class NullDialogService : IDialogService
    {
        public void ShowExportDevicesDialog(IExportDevicesDialogSession session) { }
        public bool ShowConfirmation(string message, string caption, MessageBoxButton buttons = MessageBoxButton.YesNo, MessageBoxImage icon = MessageBoxImage.Question)
        {
            // Every argument is ignored, so a YesNo prompt counts as Yes.
            return true;
        }

        public bool ConfirmAddOfflineUniviewCloudDevice()
        {
            return true;
        }

        public void ShowDeviceRegistrationDialog(DeviceMonitorViewModel hostViewModel) { }
        public void ShowImportExportDialog(DeviceMonitorViewModel hostViewModel) { }
        public void ShowServerSettingsDialog(DeviceMonitorViewModel hostViewModel) { }
        public void ShowHelpDialog(DeviceMonitorViewModel hostViewModel) { }
        public void ShowAboutDialog(DeviceMonitorViewModel hostViewModel) { }
        public void ShowAddLicenseKeyDialog(LicensingViewModel licensingViewModel) { }
    }
}
