/*
 * Opens each application dialog as a modal WPF window, so every method blocks until the user
 * closes it. Most windows are owned by the application's main window when one exists. The export
 * and licence-key windows are shown without an owner. The confirmation helpers wrap MessageBox and
 * reduce its result to a yes/no bool.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using BRAVANIA.TorraTra.Views;
using TorraTra.Services.Abstractions;
using TorraTra.ViewModel;
using TorraTra.Views;

namespace TorraTra.Services
{
    /// <summary>
    /// WPF/Window-dispatching <see cref="IDialogService"/>: every method here owns its own
    /// <see cref="Window"/>, dialog subclass and parameter marshalling. ViewModels never touch
    /// either — they call the typed facade and the host wires the right Window.
    /// </summary>
    public sealed class WpfDialogService : IDialogService
    {
        public void ShowExportDevicesDialog(IExportDevicesDialogSession session)
        {
            // The session is assigned before ShowDialog, so the view has it for the whole time the
            // modal window is open.
            var dialog = new ExportDevicesView { ExportSession = session };
            dialog.ShowDialog();
        }

        public bool ShowConfirmation(
            string message,
            string caption,
            MessageBoxButton buttons = MessageBoxButton.YesNo,
            MessageBoxImage icon = MessageBoxImage.Question)
        {
            // Only MessageBoxResult.Yes gives true. With OK or OKCancel buttons the method returns
            // false even when the user presses OK.
            var result = MessageBox.Show(message, caption, buttons, icon);
            return result == MessageBoxResult.Yes;
        }

        public bool ConfirmAddOfflineUniviewCloudDevice()
        {
            // With a main window, the box is shown modal to it. Otherwise it is shown unowned,
            // with the same text, buttons and result.
            var owner = Application.Current?.MainWindow;
            if (owner != null)
            {
                return MessageBox.Show(
                    owner,
                    "El dispositivo se encuentra desconectado. ¿Quiere añadirlo de todas formas?",
                    "Error de validación",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Error) == MessageBoxResult.Yes;
            }

            return MessageBox.Show(
                "El dispositivo se encuentra desconectado. ¿Quiere añadirlo de todas formas?",
                "Error de validación",
                MessageBoxButton.YesNo,
                MessageBoxImage.Error) == MessageBoxResult.Yes;
        }

        public void ShowDeviceRegistrationDialog(DeviceMonitorViewModel hostViewModel)
        {
            var owner = Application.Current?.MainWindow;
            var dialog = new DeviceRegistrationDialog(hostViewModel)
            {
                Owner = owner
            };
            dialog.ShowDialog();
        }

        public void ShowImportExportDialog(DeviceMonitorViewModel hostViewModel)
        {
            // The application service is resolved from the App.Services container on each call
            // rather than injected, so the container must be built before this dialog opens.
            var provider = App.Services;
            var applicationService = provider.GetRequiredService<IDeviceMonitorApplicationService>();
            var owner = Application.Current?.MainWindow;
            var dialog = new ImportExportDialog(hostViewModel, applicationService)
            {
                Owner = owner
            };
            dialog.ShowDialog();
        }

        public void ShowServerSettingsDialog(DeviceMonitorViewModel hostViewModel)
        {
            // The window type follows the CRATech server type from the licensing view model.
            // Softguard, Avante and any unlisted value share the VDM dialog, and Standalone shares
            // the S24 dialog.
            var serverType = hostViewModel.LicensingViewModel.CRATech;
            Window dialog = serverType switch
            {
                ServerType.Manitou => new ManitouServerSettingsDialog(hostViewModel),
                ServerType.SBN => new SBNServerSettingsDialog(hostViewModel),
                ServerType.VDM => new VDMServerSettingsDialog(hostViewModel),
                ServerType.Softguard => new VDMServerSettingsDialog(hostViewModel),
                ServerType.Avante => new VDMServerSettingsDialog(hostViewModel),
                ServerType.Standalone => new S24ServerSettingsDialog(hostViewModel),
                ServerType.S24 => new S24ServerSettingsDialog(hostViewModel),
                _ => new VDMServerSettingsDialog(hostViewModel)
            };

            // Owner is null when there is no current application or main window, and the dialog
            // then opens unowned.
            dialog.Owner = Application.Current?.MainWindow;
            dialog.ShowDialog();
        }

        public void ShowHelpDialog(DeviceMonitorViewModel hostViewModel)
        {
            var owner = Application.Current?.MainWindow;
            var dialog = new HelpDialog(hostViewModel)
            {
                Owner = owner
            };
            dialog.ShowDialog();
        }

        public void ShowAboutDialog(DeviceMonitorViewModel hostViewModel)
        {
            var owner = Application.Current?.MainWindow;
            var dialog = new AboutDialog(hostViewModel)
            {
                Owner = owner
            };
            dialog.ShowDialog();
        }

        public void ShowAddLicenseKeyDialog(LicensingViewModel licensingViewModel)
        {
            // Shown without an owner, like the export dialog.
            var dialog = new AddLicenseKey(licensingViewModel);
            dialog.ShowDialog();
        }
    }
}
