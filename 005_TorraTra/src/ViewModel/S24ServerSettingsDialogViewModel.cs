/*
 * Backs the server settings dialog. Folder pickers write the chosen recording and log paths
 * straight into the Server view model, which the root monitor view model owns. Saving or
 * cancelling runs that root view model's commit or cancel command. The dialog is closed only
 * through the action the view passes in, and SaveAndRestart's confirmation box decides between
 * commit, close and restart or a plain close.
 */
using System;
using System.Windows;
using Microsoft.Win32;

using TorraTra.Properties;
using BRAVANIA.Services.Interfaces;

namespace TorraTra.ViewModel
{
    /// <summary>
    /// ViewModel del diálogo de configuración del servidor S24.
    /// </summary>
    public sealed class S24ServerSettingsDialogViewModel
    {
        /// <summary>
        /// The root view model owns both the edited Server and the commit and cancel commands, so
        /// this class keeps no edit state of its own.
        /// </summary>
        private readonly DeviceMonitorViewModel monitorViewModel;
        private readonly IApplicationService applicationService;

        // Acción para cerrar el diálogo (la inyecta la View).
        private readonly Action closeDialog;

        /// <summary>
        /// Constructor
        /// </summary>
        public S24ServerSettingsDialogViewModel(
            // ViewModel raíz de la aplicación
            DeviceMonitorViewModel monitorViewModel,
            // Servicio para reiniciar la aplicación si se decide reinicio tras guardar
            IApplicationService applicationService,
            // Acción para cerrar el diálogo. La View inyecta la operación para cerrar el diálogo.
            Action closeDialog)
        {
            // Checking for null here means the commands never meet a null dependency later.
            this.monitorViewModel = monitorViewModel ?? throw new ArgumentNullException(nameof(monitorViewModel));
            this.applicationService = applicationService ?? throw new ArgumentNullException(nameof(applicationService));
            this.closeDialog = closeDialog ?? throw new ArgumentNullException(nameof(closeDialog));

            // Each command is created once and exposed through a get-only property for the view to
            // bind.
            OpenVideoPathDialogCommand = new DelegateCommand(OpenVideoPathDialog_Execute);
            OpenLogPathDialogCommand = new DelegateCommand(OpenLogPathDialog_Execute);
            SaveAndRestartCommand = new DelegateCommand(SaveAndRestart_Execute);
            CancelAndCloseCommand = new DelegateCommand(CancelAndClose_Execute);
            CloseCommand = new DelegateCommand(Close_Execute);
        }

        #region Commands

        /// <summary>
        /// Abre un cuadro de diálogo para seleccionar el path local de grabaciones
        /// </summary>
        public DelegateCommand OpenVideoPathDialogCommand { get; }

        /// <summary>
        /// Abre un cuadro de diálogo para seleccionar el path local del log
        /// </summary>
        public DelegateCommand OpenLogPathDialogCommand { get; }

        /// <summary>
        /// Guarda la configuración del servidor y reinicia la aplicación
        /// </summary>
        public DelegateCommand SaveAndRestartCommand { get; }

        /// <summary>
        /// Cancela los cambios y cierra el diálogo
        /// </summary>
        public DelegateCommand CancelAndCloseCommand { get; }

        /// <summary>
        /// Cierra el diálogo sin cambios
        /// </summary>
        public DelegateCommand CloseCommand { get; }

        #endregion

        #region Properties

        // Servidor editado/mostrado en UI
        public ServerViewModel Server => monitorViewModel.Server;

        #endregion

        #region Command_Functions

        // Selección de carpeta de grabaciones local
        private void OpenVideoPathDialog_Execute()
        {
            // The picker opens at the current path; if it is dismissed, ShowDialog does not return
            // true and the path is left unchanged.
            OpenFolderDialog openFolderDlg = new()
            {
                InitialDirectory = Server.ServerLocalRecPath
            };
            if (openFolderDlg.ShowDialog() == true)
                Server.ServerLocalRecPath = openFolderDlg.FolderName;
        }

        // Ídem para carpeta de logs
        private void OpenLogPathDialog_Execute()
        {
            // Same flow as the recording folder, applied to the log path.
            OpenFolderDialog openFolderDlg = new()
            {
                InitialDirectory = Server.ServerLocalLogPath
            };
            if (openFolderDlg.ShowDialog() == true)
                Server.ServerLocalLogPath = openFolderDlg.FolderName;
        }

        // Guardar y reiniciar la aplicación para aplicar los cambios
        private void SaveAndRestart_Execute()
        {
            // Answering No closes the dialog without committing or cancelling, which is what
            // CloseCommand does.
            if (MessageBox.Show(Resources.MessageRestart, global::BRAVANIA.Global.PRODUCT_NAME, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Commit runs before the dialog closes and before the restart is requested, so the
                // settings are saved by the time RestartBRAVANIA is called.
                monitorViewModel.CommitServerSettingsEditCommand.Execute(null);
                closeDialog();
                applicationService.RestartBRAVANIA(global::BRAVANIA.Global.LOG_GENERIC_SENDER);
            }
            else
            {
                closeDialog();
            }
        }

        // Cancelar los cambios y cerrar el diálogo
        private void CancelAndClose_Execute()
        {
            // Cancel runs before closing, so the root view model has restored the previous values
            // by the time the dialog is gone.
            monitorViewModel.CancelServerSettingsEditCommand.Execute(null);
            closeDialog();
        }

        // Cerrar el diálogo sin cambios
        private void Close_Execute()
        {
            // The edit is neither committed nor cancelled; any values already written to Server
            // remain as they are.
            closeDialog();
        }

        #endregion
    }
}
