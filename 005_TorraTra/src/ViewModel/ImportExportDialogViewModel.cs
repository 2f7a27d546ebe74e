/*
 * Backs an import/export dialog whose three path fields live on the shared device monitor view
 * model rather than on this object, so every read and write goes through to that parent. Browse
 * commands fill the paths from standard file dialogs. Each path setter then re-evaluates the one
 * start command that depends on it, which becomes enabled once its path is non-blank. The start
 * commands pick a file type from the path's extension, pass the work to the application service,
 * and end by invoking the close callback supplied by the caller; a path whose extension none of
 * them recognizes does nothing and leaves the dialog open.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorraTra.ViewModel
{
    public sealed class ImportExportDialogViewModel:INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the stored path values; the properties below only forward to it.
        /// </summary>
        private readonly DeviceMonitorViewModel deviceMonitorViewModel;
        private readonly Services.Abstractions.IDeviceMonitorApplicationService applicationService;
        /// <summary>
        /// Supplied by whoever shows the dialog; the start commands and Close invoke it when done,
        /// so this class never closes a window itself.
        /// </summary>
        private readonly Action closeDialog;

        public ImportExportDialogViewModel(DeviceMonitorViewModel deviceMonitorViewModel,
                                           Services.Abstractions.IDeviceMonitorApplicationService applicationService,
                                           Action closeDialog)
        {
            this.deviceMonitorViewModel = deviceMonitorViewModel ?? throw new ArgumentNullException(nameof(deviceMonitorViewModel));
            this.applicationService = applicationService ?? throw new ArgumentNullException(nameof(applicationService));
            this.closeDialog = closeDialog ?? throw new ArgumentNullException(nameof(closeDialog));

            // Browse commands have no CanExecute predicate, so they stay enabled.
            OpenOutputFilePathDialogCommand = new DelegateCommand(OpenOutputFilePathDialog_Execute);
            OpenInputFilePathDialogCommand = new DelegateCommand(OpenInputFilePathDialog_Execute);
            OpenInputFilePssPathDialogCommand = new DelegateCommand(OpenInputFilePssPathDialog_Execute);

            // Start commands are gated on their path; the path setters raise CanExecuteChanged so
            // bound buttons refresh when a path changes.
            StartExportCommand = new DelegateCommand(StartExport_Execute, StartExport_CanExecute);
            StartImportCommand = new DelegateCommand(StartImport_Execute, StartImport_CanExecute);
            StartImportPssCommand = new DelegateCommand(StartImportPss_Execute, StartImportPss_CanExecute);

            CloseCommand = new DelegateCommand(Close_Execute);

            // Resets the parent's stored paths so each opening starts blank; where a stored value
            // is already empty, the setter returns early without notifying.
            OutputFilePath = string.Empty;
            InputFilePath = string.Empty;
            ImputFilePSSPath = string.Empty;
        }

        #region ICommands & PropertyChangedEventHandler

        public event PropertyChangedEventHandler? PropertyChanged;

        public DelegateCommand OpenOutputFilePathDialogCommand { get; }
        public DelegateCommand OpenInputFilePathDialogCommand { get; }
        public DelegateCommand OpenInputFilePssPathDialogCommand { get; }
        public DelegateCommand StartExportCommand { get; }
        public DelegateCommand StartImportCommand { get; }
        public DelegateCommand StartImportPssCommand { get; }

        public DelegateCommand CloseCommand { get; }

        #endregion

        #region DataBinding Properties

        public string OutputFilePath
        {
            get { return deviceMonitorViewModel.OutputFilePath; }
            set
            {
                // Returning early avoids redundant notifications and CanExecute re-evaluation when
                // the value is unchanged.
                if (deviceMonitorViewModel.OutputFilePath == value)
                {
                    return;
                }

                deviceMonitorViewModel.OutputFilePath = value;
                OnPropertyChanged();
                // Export availability depends only on this path, so only its command is refreshed.
                StartExportCommand.RaiseCanExecuteChanged();
            }
        }

        public string InputFilePath
        {
            get { return deviceMonitorViewModel.InputFilePath; }
            set
            {
                if (deviceMonitorViewModel.InputFilePath == value)
                {
                    return;
                }

                deviceMonitorViewModel.InputFilePath = value;
                OnPropertyChanged();
                StartImportCommand.RaiseCanExecuteChanged();
            }
        }

        public string ImputFilePSSPath
        {
            get { return deviceMonitorViewModel.ImputFilePSSPath; }
            set
            {
                if (deviceMonitorViewModel.ImputFilePSSPath == value)
                {
                    return;
                }

                deviceMonitorViewModel.ImputFilePSSPath = value;
                OnPropertyChanged();
                StartImportPssCommand.RaiseCanExecuteChanged();
            }
        }

        #endregion

        #region Handler for ICommands

        /// <summary>
        /// Extensions are compared without the dot and case-insensitively, so "Cams.DB" yields
        /// "DB", which matches ExtDb.
        /// </summary>
        private const string ExtBravania = "bravania";
        private const string ExtCsv = "csv";
        private const string ExtDb = "db";

        private void OpenOutputFilePathDialog_Execute()
        {
            // Only .db files are offered here, while the export step also recognizes the bravania
            // extension.
            SaveFileDialog saveFileDialog = new()
            {
                Filter = "Database file (*.db)|*.db",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            // ShowDialog returns a nullable bool and only an explicit true means confirmation, so
            // cancelling leaves the path unchanged.
            if (saveFileDialog.ShowDialog() == true)
            {
                OutputFilePath = saveFileDialog.FileName;
            }
        }

        private void OpenInputFilePathDialog_Execute()
        {
            // The three filters match the three extensions that StartImport_Execute dispatches on.
            OpenFileDialog openFileDialog = new()
            {
                Filter = "Database file (*.db)|*.db|CSV file (*.csv)|*.csv|BRAVANIA file (*.bravania)|*.bravania",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            if (openFileDialog.ShowDialog() == true)
            {
                InputFilePath = openFileDialog.FileName;
            }
        }

        private void OpenInputFilePssPathDialog_Execute()
        {
            OpenFileDialog openFileDialog = new()
            {
                Filter = "XML file (*.xml)|*.xml",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // Setting this path enables StartImportPssCommand through the property setter.
                ImputFilePSSPath = openFileDialog.FileName;
            }
        }

        private void StartExport_Execute()
        {
            string outputPath = OutputFilePath;
            // Takes the text after the last dot: "D:\out\list.bravania" gives "bravania"; with no dot,
            // LastIndexOf returns -1, so the whole path is taken.
            string extension = outputPath.Substring(outputPath.LastIndexOf('.') + 1);

            // The export format follows the extension: bravania selects the native format and db
            // selects the database format.
            if (extension.Equals(ExtBravania, StringComparison.OrdinalIgnoreCase))
            {
                applicationService.ExportDevicesToFile(outputPath, Services.ImportExportManager.FILETYPE.BRAVANIA);
            }
            else if (extension.Equals(ExtDb, StringComparison.OrdinalIgnoreCase))
            {
                applicationService.ExportDevicesToFile(outputPath, Services.ImportExportManager.FILETYPE.DB);
            }
            else
            {
                // Any other extension exports nothing, so the dialog stays open.
                return;
            }

            // Runs after either branch once the service call has returned.
            closeDialog();
        }

        private bool StartExport_CanExecute()
        {
            // Whitespace-only paths count as empty and keep the button disabled.
            return !string.IsNullOrWhiteSpace(OutputFilePath);
        }

        private void StartImport_Execute()
        {
            try
            {
                string inputPath = InputFilePath;

                BRAVANIA.BRAVANIALogger.Info("Import devices", $"Source {inputPath}");

                string extension = inputPath.Substring(inputPath.LastIndexOf('.') + 1);
                // Lower-cased once for the switch: "Cams.CSV" yields "CSV", which is lowered to
                // "csv" and gives FILETYPE.CSV.
                Services.ImportExportManager.FILETYPE fileType = extension.ToLowerInvariant() switch
                {
                    ExtCsv => Services.ImportExportManager.FILETYPE.CSV,
                    ExtBravania => Services.ImportExportManager.FILETYPE.BRAVANIA,
                    ExtDb => Services.ImportExportManager.FILETYPE.DB,
                    _ => Services.ImportExportManager.FILETYPE.BRAVANIA
                };

                // CSV and BRAVANIA go through the generic file import with the type chosen above; db
                // files use a separate database import that takes no type.
                if (extension.Equals(ExtCsv, StringComparison.OrdinalIgnoreCase)
                    || extension.Equals(ExtBravania, StringComparison.OrdinalIgnoreCase))
                {
                    applicationService.ImportDevicesFromFile(inputPath, fileType);
                }
                else if (extension.Equals(ExtDb, StringComparison.OrdinalIgnoreCase))
                {
                    applicationService.ImportDevicesFromDatabaseFile(inputPath);
                }
                else
                {
                    // Any other extension imports nothing, so the dialog stays open.
                    return;
                }
                closeDialog();
            }
            catch (Exception ex)
            {
                // Any failure from reading or importing is logged here and the dialog still
                // closes, so the exception does not propagate past this handler.
                BRAVANIA.BRAVANIALogger.Error("Import devices from file", ex);
                closeDialog();
            }
        }

        private bool StartImport_CanExecute()
        {
            return !string.IsNullOrWhiteSpace(InputFilePath);
        }

        private void StartImportPss_Execute()
        {
            // Unlike the file import, this call is not wrapped in try/catch, so an exception from
            // the service propagates to the command invoker before the dialog closes.
            applicationService.ImportDevicesFromSmartPss();
            closeDialog();
        }

        private bool StartImportPss_CanExecute()
        {
            // Gated on the XML path chosen through the browse command or the bound field.
            return !string.IsNullOrWhiteSpace(ImputFilePSSPath);
        }

        private void Close_Execute()
        {
            // Closes without clearing anything, so chosen paths remain on the parent view model.
            closeDialog();
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // CallerMemberName supplies the calling property's name, so setters pass nothing; the
            // null-conditional invoke covers the case of no subscribers.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
