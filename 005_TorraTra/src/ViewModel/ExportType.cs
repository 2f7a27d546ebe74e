/*
 * Export filter choices: a device connection state, unknown, or the selected devices.
 */
namespace TorraTra.ViewModel
{
    public enum ExportType
    {
        ONLINE,
        OFFLINE,
        DISCONNECTED,
        UNKNOWN,
        SELECTED
    }
}
