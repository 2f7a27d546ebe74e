/*
 * Shows the view model's data in an about box, opens the support page in the default browser and
 * closes on Escape.
 */
using TorraTra.ViewModel;
using System.Windows.Controls;
using System.Diagnostics;
using Link.Licensing;
using System.Security.Policy;
using Link.Licensing.Model;

namespace TorraTra.Views
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : System.Windows.Window
    {
        public AboutDialog(DeviceMonitorViewModel aViewModel)
        {
            this.InitializeComponent();
            DataContext = aViewModel;
            // PreviewKeyDown tunnels down from the window, so Escape closes the dialog even when a
            // child control has focus.
            PreviewKeyDown += HandleEsc;
        }

        private void GoToWeb(object sender, System.Windows.RoutedEventArgs e)
        {
            // UseShellExecute lets the operating system open the address in the default browser.
            var psi = new ProcessStartInfo
            {
                FileName = "https://support.example/hc/es/categories/8438606876700-CRA",
                UseShellExecute = true
            };

            Process.Start(psi);
        }

        void HandleEsc(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                this.Close();
            }
        }
    }
}
