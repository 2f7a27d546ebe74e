/*
 * Lets the user export devices through an export session that the opener assigns to ExportSession
 * before the window is shown. The first tab reads a count and an export type from its controls and
 * passes both to PerformExportCommand. The second tab exports the session's SelectedDevices with
 * ExportType.SELECTED. Each tab appends timestamped lines to its own text block, and the selected
 * count is refreshed on Loaded and after each selection export.
 */
using TorraTra.Services;
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Documents.Serialization;
using TorraTra.ViewModel;

namespace BRAVANIA.TorraTra.Views
{
    /// <summary>
    /// Interaction logic for ExportDevicesView.xaml
    /// </summary>
    public partial class ExportDevicesView : Window
    {
        /// <summary>
        /// Null until the opener sets it; without it both export handlers and the count display do
        /// nothing.
        /// </summary>
        public IExportDevicesDialogSession? ExportSession { get; set; }

        public int ItemsCounter { get; set; }

        public ExportDevicesView()
        {
            InitializeComponent();
            DataContext = this; // Set the binding context

            logTextBlock.Text = DateTime.Now.ToString("HH:mm:ss") + " - Select items to export (0 means all items)";
            // The count is filled in on Loaded rather than in the constructor because
            // ExportSession can only be assigned after the constructor returns.
            Loaded += ExportDevicesView_Loaded;
        }

        private void ExportDevicesView_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateSelectedCount();
        }

        private void UpdateSelectedCount()
        {
            if (ExportSession?.SelectedDevices != null && selectedCountTextBlock != null)
            {
                selectedCountTextBlock.Text = $"Selected devices: {ExportSession.SelectedDevices.Count}";
            }
        }

        private void exportSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            if (ExportSession == null)
                return;

            // A null SelectedDevices counts as zero, so it gets the same message as an empty
            // selection.
            var selectedCount = ExportSession.SelectedDevices?.Count ?? 0;
            if (selectedCount == 0)
            {
                logTextBlockSelection.Visibility = Visibility.Visible;
                logTextBlockSelection.Text = "No devices selected. Select one or more devices in the main list and open Export again.";
                return;
            }

            logTextBlockSelection.Visibility = Visibility.Visible;
            logTextBlockSelection.Text = $"{DateTime.Now:HH:mm:ss} - Exporting {selectedCount} selected device(s)...";

            // The count argument is 0 here because the devices to export come from the session's
            // selection.
            ExportSession.PerformExportCommand(ExportType.SELECTED, 0);

            logTextBlockSelection.Text += $"\r\n{DateTime.Now:HH:mm:ss} - Export completed.";
            UpdateSelectedCount();
        }

        private void exportButton_Click(object sender, RoutedEventArgs e)
        {
            if (ExportSession != null)
            {
                // Text that is not an integer falls back to 0, which the prompt describes as all
                // items; for example "abc" exports all items and "12" exports 12.
                if (int.TryParse(itemsCounter.Text, out var counter))
                {
                    ItemsCounter = counter;
                }
                else
                {
                    ItemsCounter = 0; // Default value if parsing fails
                }

                var typeSelected = (ExportType)exportTypeComboBox.SelectedIndex; // Assuming the combo box index corresponds to ExportType enum
                logTextBlock.Text += $"\r\n{DateTime.Now.ToString("HH:mm:ss")} - Starting export of {ItemsCounter} items of type {typeSelected}...";

                ExportSession.PerformExportCommand(typeSelected, ItemsCounter);

                logTextBlock.Text += $"\r\n{DateTime.Now.ToString("HH:mm:ss")} - Export completed.\n";
            }
        }
    }
}
