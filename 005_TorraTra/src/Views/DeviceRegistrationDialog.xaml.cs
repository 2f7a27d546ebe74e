/*
 * Device registration window bound straight to the shared device monitor view model. It closes on
 * Escape or Cancel, and its Save handler only moves keyboard focus back to the friendly-name text
 * box.
 */
using System.Windows;
using System.Windows.Input;
using TorraTra.ViewModel;

namespace TorraTra.Views
{
    /// <summary>
    /// Interaction logic for DeviceRegistrationDialog.xaml
    /// </summary>
    public partial class DeviceRegistrationDialog : Window
    {
        public DeviceRegistrationDialog(DeviceMonitorViewModel aViewModel)
        {
            InitializeComponent();
            DataContext = aViewModel;

            // PreviewKeyDown tunnels from the window downward, so Escape is caught here even while
            // a text box inside has focus.
            this.PreviewKeyDown += new KeyEventHandler(HandleEsc);
        }

        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void NewDeviceCancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void NewDeviceSaveButton_Click(object sender, RoutedEventArgs e)
        {
            NewDev_FriendlyNameTextBox.Focus();
        }
    }
}
