/*
 * Import and export window that builds its own view model from the shared device monitor view
 * model and the application service.
 */
using System.Windows;
using TorraTra.Services.Abstractions;
using TorraTra.ViewModel;

namespace TorraTra.Views
{
    /// <summary>
    /// Interaction logic for ImportExportDialog.xaml
    /// </summary>
    public partial class ImportExportDialog : Window
    {
        public ImportExportDialog(DeviceMonitorViewModel aViewModel, IDeviceMonitorApplicationService applicationService)
        {
            InitializeComponent();
            // Close is passed as a delegate so the view model can shut this window.
            DataContext = new ImportExportDialogViewModel(aViewModel, applicationService, Close);
        }

    }
}
