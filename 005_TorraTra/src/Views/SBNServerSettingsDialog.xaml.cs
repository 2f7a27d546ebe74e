/*
 * Drives a settings window bound to the DeviceMonitorViewModel it is given. OK asks for a Yes/No
 * confirmation; on Yes it commits the edits through the view model's command, closes the window
 * and asks the application service to restart. A No answer, Cancel or the Escape key only closes
 * the window and leaves the edits uncommitted.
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
    /// Interaction logic for SBNServerSettingsDialog.xaml
    /// </summary>
    public partial class SBNServerSettingsDialog : Window
    {

        public SBNServerSettingsDialog(DeviceMonitorViewModel aViewModel)
        {
            InitializeComponent();
            DataContext = aViewModel;

            // PreviewKeyDown tunnels down from the window, so Escape reaches this handler before a
            // focused text box can handle it.
            this.PreviewKeyDown += HandleEsc;
        }
        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        private void closeAndRestartDialog(object sender, RoutedEventArgs e)
        {
                if(MessageBox.Show(TorraTra.Properties.Resources.MessageRestart, BRAVANIA.Global.PRODUCT_NAME, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    ((DeviceMonitorViewModel)DataContext).CommitServerSettingsEditCommand.Execute(null);//Doing SRTE

                    Close();//Close this dialog 
                    // The restart is requested after the commit above, so the settings are already
                    // saved when it begins.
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
