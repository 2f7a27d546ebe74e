/*
 * Server settings window bound to the shared device monitor view model, closed by Escape or its
 * close handler. The close-and-restart handler asks for confirmation. On yes, it commits the
 * server settings edit through the view model, closes the window, and then restarts the
 * application through a service resolved from the container. On no, it closes without committing,
 * so pending edits are not applied.
 */
using Microsoft.Extensions.DependencyInjection;
using TorraTra.Properties;
using TorraTra.ViewModel;
using System.Windows;
using System.Windows.Input;

namespace TorraTra.Views
{
    /// <summary>
    /// Interaction logic for ManitouServerSettingsDialog.xaml
    /// </summary>
    public partial class ManitouServerSettingsDialog : Window
    {
        public ManitouServerSettingsDialog(DeviceMonitorViewModel aViewModel)
        {
            InitializeComponent();
            DataContext = aViewModel;

            PreviewKeyDown += new KeyEventHandler(HandleEsc);
        }


        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void closeAndRestartDialog(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Properties.Resources.MessageRestart, BRAVANIA.Global.PRODUCT_NAME, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                ((DeviceMonitorViewModel)DataContext).CommitServerSettingsEditCommand.Execute(null);
                Close();

                // restart app
                var appService = App.Services.GetRequiredService<BRAVANIA.Services.Interfaces.IApplicationService>();
                appService.RestartBRAVANIA(BRAVANIA.Global.LOG_GENERIC_SENDER);
            }
            else
            {
                Close();
            }
        }

        private void closeDialog(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
