/*
 * Runs the same confirm, commit and restart sequence for a window with a single text box. OK
 * prompts for Yes/No; on Yes it commits through the view model's command, closes the window and
 * asks the application service to restart. No, Cancel or Escape close the window without
 * committing.
 */
using BRAVANIA;
using BRAVANIA.Services.Interfaces;
using BRAVANIA.SqsConsumer;
using TorraTra.Properties;
using TorraTra.ViewModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;

namespace TorraTra.Views
{
    /// <summary>
    /// Interaction logic for VDMServerSettingsDialog.xaml
    /// </summary>
    public partial class VDMServerSettingsDialog : Window
    {

        public VDMServerSettingsDialog(DeviceMonitorViewModel aViewModel)
        {
            InitializeComponent();
            // closeAndRestartDialog casts DataContext back to DeviceMonitorViewModel, so it must
            // keep holding that type.
            DataContext = aViewModel;

            this.PreviewKeyDown += HandleEsc;
        }
        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        private void closeAndRestartDialog(object sender, RoutedEventArgs e)
        {
            // Only a Yes answer commits. The commit runs before Close and the restart request so
            // the settings are saved before the restart.
            if (MessageBox.Show(TorraTra.Properties.Resources.MessageRestart, BRAVANIA.Global.PRODUCT_NAME, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                ((DeviceMonitorViewModel)DataContext).CommitServerSettingsEditCommand.Execute(null);//Doing SRTE

                Close();//Close this dialog 
                App.Services.GetRequiredService<IApplicationService>().RestartBRAVANIA(BRAVANIA.Global.LOG_GENERIC_SENDER);
                return;
            }//MessageBox  YesNo

            Close();
        }//close and Restat or Save

        private void closeDialog(object sender, RoutedEventArgs e)
        {
            Close(); //Cancel
        }
    }
}
