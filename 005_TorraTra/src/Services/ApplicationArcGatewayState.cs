/*
 * Lets services ask whether events may go to the alarm receiving centre without reaching into the
 * window object. Bind stores a delegate that returns the current ServerViewModel.
 */
using Microsoft.Extensions.DependencyInjection;
using TorraTra.ViewModel;
using System;
namespace TorraTra.Services;

/// <summary>
/// Expone la gateway ARC registrada por la aplicación sin depender de <see cref="App.Current"/>.
/// Antes de invocar <see cref="Bind"/>, no hay servidor registrado.
/// </summary>
public static class ApplicationArcGatewayState
{
    private static Func<ServerViewModel> serverAccessor = () => null;

    public static void Bind(Func<ServerViewModel> getServer)
    {
        serverAccessor = getServer
                         ?? throw new ArgumentNullException(nameof(getServer));
    }

    /// <summary>
    /// False si no hay registro o si el servidor (Manitou o SBN) no está conectado al equipo receptor.
    /// </summary>
    public static bool CanForwardToServer()
    {
        // The accessor is called on every check, so it always sees whichever view model is
        // current.
        ServerViewModel server = serverAccessor();
        if (server == null)
        {
            return false;
        }

        if (server.SelectedServer is ServerType.Manitou or ServerType.SBN)
        {
            return server.Connected;
        }

        // VDM, Softguard, Avante and any other type are allowed without checking Connected.
        return true;
    }
}
