/*
 * Lets the user enter and save a licence key through LicensingViewModel; App shows it modally
 * while no valid key is stored. The constructor takes the product-named mutex first and ends the
 * process if another copy already holds it. Saving calls CreateLicense, maps the returned code to
 * a resource message and closes the window only on success. On either outcome it releases the
 * mutex, so App's own single-instance check later in startup finds the name free.
 */
using Link.Licensing;
using Link.Licensing.Model;
using TorraTra.ViewModel;
using TorraTra.Properties;
using BRAVANIA;
using BRAVANIA.Common.Extensions;
using Microsoft.Extensions.DependencyInjection;
using BRAVANIA.Services.Interfaces;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Path = System.IO.Path;
using System.Windows.Interop;

namespace TorraTra.Views
{
    /// <summary>
    /// Interaction logic for AddLicenseKey.xaml
    /// </summary>
    public partial class AddLicenseKey : Window
    {
        private LicensingViewModel licensingViewModel;
        /// <summary>
        /// Static so the handle outlives the constructor and stays open until a save attempt
        /// releases it.
        /// </summary>
        private static Mutex? theMutex;

        public AddLicenseKey(LicensingViewModel licensingViewModel)
        {
            // If another instance is using the license, close this instance.
            theMutex = new Mutex(true, Global.PRODUCT_NAME, out bool createdNew);
            // createdNew is false when the named mutex already existed, which means another copy
            // of the application holds it.
            if (!createdNew)
            {
                Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<BRAVANIA.Services.Interfaces.IApplicationService>(App.Services!).ForceFinishCurrentBRAVANIA("stop_by_license_bussy");
            }

            this.licensingViewModel = licensingViewModel;
            DataContext = licensingViewModel;

            InitializeComponent();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // CreateLicense returns a LicenseValidationResult code as an int, and that code
            // decides both the message and whether the window closes.
            int validationResult = licensingViewModel.CreateLicense();
            string message = GetMessageForValidationResult(validationResult);

            if (validationResult == LicenseValidationResult.Valid)
            {
                System.Windows.MessageBox.Show(this, message, "TorraTra", MessageBoxButton.OK, MessageBoxImage.Information);
                this.Close();
                theMutex?.Dispose();
                theMutex = null;
            }
            else
            {
                // On failure the window stays open so the user can correct the key; App reads the
                // key again only after this dialog closes.
                System.Windows.MessageBox.Show(this, message, "TorraTra", MessageBoxButton.OK, MessageBoxImage.Error);
                theMutex?.Dispose();
                theMutex = null;
            }
        }

        /// <summary>
        /// Maps each known result code to its localized message; CheckVersionFailed, KeyFileError
        /// and any unlisted code all get the generic error text.
        /// </summary>
        private string GetMessageForValidationResult(int result)
        {
            switch (result)
            {
                case LicenseValidationResult.Valid:
                    return Properties.Resources.AddLicenseWindowValidMessage;
                case LicenseValidationResult.Disabled:
                    return Properties.Resources.AddLicenseWindowDisabledMessage;
                case LicenseValidationResult.Expired:
                    return Properties.Resources.AddLicenseWindowExpiredMessage;
                case LicenseValidationResult.CheckVersionFailed:
                    return Properties.Resources.AddLicenseWindowErrorMessage;
                case LicenseValidationResult.KeyFileError:
                    return Properties.Resources.AddLicenseWindowErrorMessage;
                case LicenseValidationResult.InvalidLicense:
                    return Properties.Resources.AddLicenseWindowInvalidMessage;
                case LicenseValidationResult.MaximumActivationsReached:
                    return Properties.Resources.AddLicenseWindowMaxActivationsMessage;
                case LicenseValidationResult.LicenseServerError:
                    return Properties.Resources.AddLicenseWindowServerMessage;
                case LicenseValidationResult.InvalidKeyFile:
                    return Properties.Resources.AddLicenseWindowKeyFileMessage;
                case LicenseValidationResult.DateTampered:
                    return Properties.Resources.AddLicenseWindowDateTampered;
                case LicenseValidationResult.OnlineValidationDeadlineReached:
                    return Properties.Resources.AddLicenseWindowOnlineValidationDeadlineReached;
                default:
                    return Properties.Resources.AddLicenseWindowErrorMessage;
            }
        }
    }
}
