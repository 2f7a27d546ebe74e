/*
 * Declares the application's routed UI commands as shared static instances that windows bind to.
 * Each entry has Spanish display text, a name equal to its field name, and this class as owner
 * type. The commands hold no logic: invoking one does nothing until a CommandBinding for it is
 * registered on an element in the routing path.
 */
using System.Windows.Input;

namespace TorraTra.ViewModel
{

    /// <summary>
    /// Static, so every window refers to the same command objects. A CommandBinding matches its
    /// command by instance, so a new RoutedUICommand with identical text would not reach existing
    /// handlers.
    /// </summary>
    public static class ViewCommands
    {
        /// <summary>
        /// Device editing: create a device, start an edit, then save or discard the pending
        /// changes, as the display texts state.
        /// </summary>
        public static readonly RoutedUICommand OpenDeviceRegDlgCommand = new("Nuevo dispositivo", "OpenDeviceRegDlgCommand", typeof(ViewCommands));
        public static readonly RoutedUICommand EditDeviceCommand = new("Editar dispositivo", "EditDeviceCommand", typeof(ViewCommands));
        public static readonly RoutedUICommand CommitEditDeviceCommand = new("Guardar cambios", "CommitEditDeviceCommand", typeof(ViewCommands));
        public static readonly RoutedUICommand CancelEditDeviceCommand = new("Cancelar cambios", "CancelEditDeviceCommand", typeof(ViewCommands));
        /// <summary>
        /// Commands that open the server settings and about dialogs, delete the selected device,
        /// and open the import/export window and the help window.
        /// </summary>
        public static readonly RoutedUICommand OpenServerConfDlgCommand = new("Configuración del servidor", "OpenServerConfDlgCommand", typeof(ViewCommands));
        public static readonly RoutedUICommand OpenAboutDlgCommand = new("Acerca de...", "OpenAboutDlgCommand", typeof(ViewCommands));
        public static readonly RoutedUICommand DeleteDeviceCommand = new("Elimina el dispositivo seleccionado", "DeleteDeviceCommand", typeof(ViewCommands));
        public static readonly RoutedUICommand ImportExportCommand = new("Abre la ventana para importar/exportar", "ImportExportCommand", typeof(ViewCommands));
        public static readonly RoutedUICommand OpenHelpWindowCommand = new("Abre la ventana de ayuda de la aplicación", "OpenHelpWindowCommand", typeof(ViewCommands));
        /// <summary>
        /// Path pickers for the local video and event log folders, then for the target export file
        /// and the source import file.
        /// </summary>
        public static readonly RoutedUICommand OpenVideoPathDialogCommand = new("Abrir el dialogo para seleccionar la ruta local para los videos", "OpenVideoPathDialogCommand", typeof(ViewCommands));
        public static readonly RoutedUICommand OpenLogPathDialogCommand = new("Abrir el dialogo para seleccionar la ruta local para el log de eventos", "OpenLogPathDialogCommand", typeof(ViewCommands));
        public static readonly RoutedUICommand OpenOutputFilePathDialogCommand = new("Abre el dialogo para seleccionar la ruta del archivo destino", "OpenOutputFilePathDialogCommand", typeof(ViewCommands));
        public static readonly RoutedUICommand OpenInputFilePathDialogCommand = new("Abre el dialogo para seleccionar la ruta del archivo origen", "OpenInputFilePathDialogCommand", typeof(ViewCommands));
        /// <summary>
        /// Start exporting the device list to a file, or importing it from one.
        /// </summary>
        public static readonly RoutedUICommand StartExportCommand = new("Empieza la exportacion de la lista de dispositivos a fichero", "StartExportCommand", typeof(ViewCommands));
        public static readonly RoutedUICommand StartImportCommand = new("Empieza la importación de la lista de dispositivos desde fichero", "StartImportCommand", typeof(ViewCommands));
        /// <summary>
        /// Reconnect or disconnect a single device; ReconnectAllDevicesCommand further down targets
        /// all devices.
        /// </summary>
        public static readonly RoutedUICommand ReconnectDeviceCommand = new("Reconectar con dispositivo", "ReconnectDeviceCommand", typeof(ViewCommands));
        public static readonly RoutedUICommand DisconnectDeviceCommand = new("Desconectar dispositivo", "DisconnectDeviceCommand", typeof(ViewCommands));
        
        /// <summary>
        /// Entries ending in _DEV are development tools: a disk S.M.A.R.T. check, a recorder
        /// reboot, and the power-cycle test, whose runner does nothing unless the environment is
        /// DEV.
        /// </summary>
        public static readonly RoutedUICommand EnableSmartMonitoringCommand_DEV = new("Ejecutar comprobación S.M.A.R.T. (disco)", "EnableSmartMonitoringCommand_DEV", typeof(ViewCommands));
        public static readonly RoutedUICommand RebootNvrCommand_DEV =  new("Reiniciar NVR", "RebootNvrCommand_DEV", typeof(ViewCommands));
        public static readonly RoutedUICommand ShellyDevDisconnectTestCommand_DEV =
            new("Shelly: ciclos corte alimentación (DEV)", "ShellyDevDisconnectTestCommand_DEV", typeof(ViewCommands));

        /// <summary>
        /// Import from a second source format through its own file picker, and reload a separate
        /// set of devices.
        /// </summary>
        public static readonly RoutedUICommand OpenImputFilePSSPathDialogCommand = new("Abre el dialogo para seleccionar la ruta del archivo SmartPSS origen", "OpenImputFilePSSPathDialogCommand", typeof(ViewCommands));
        public static readonly RoutedUICommand StartImportPSSCommand = new("Empieza la importación de la lista de dispositivos desde fichero SmartPSS", "StartImportPSSCommand", typeof(ViewCommands));
        public static readonly RoutedUICommand LoadEzvizDevicesCommand = new("Recargar dispositivos EZVIZ", "LoadEzvizDevicesCommand", typeof(ViewCommands));
        public static readonly RoutedUICommand ReconnectAllDevicesCommand = new("Reconectar todos los dispositivos", "ReconnectAllDevicesCommand", typeof(ViewCommands));
    }

}
