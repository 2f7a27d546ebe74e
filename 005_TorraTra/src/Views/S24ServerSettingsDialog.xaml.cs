/*
 * Server settings window whose view model wraps the shared device monitor view model, the
 * container's application service, and this window's Close method passed as a callback.
 */
using Microsoft.Extensions.DependencyInjection;
using TorraTra.ViewModel;
using System.Windows;

namespace TorraTra.Views
{
    public partial class S24ServerSettingsDialog : Window
    {
        public S24ServerSettingsDialog(DeviceMonitorViewModel aViewModel)
        {
            InitializeComponent();
            DataContext = new S24ServerSettingsDialogViewModel(
                aViewModel,
                App.Services.GetRequiredService<BRAVANIA.Services.Interfaces.IApplicationService>(),
                Close);
        }
    }
}
