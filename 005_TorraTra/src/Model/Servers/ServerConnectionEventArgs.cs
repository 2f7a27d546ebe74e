/*
 * Event arguments carrying one read-only connection flag, raised by ARCServer.Connected on each
 * change and exposed as IsOnline.
 */
using System;

namespace TorraTra.Model.Servers;

/// <summary>
///     Evento que informa de caidas y restablecimientos en la conexión
/// </summary>
public class ServerConnectionEventArgs : EventArgs
{
    private readonly bool deviceOnline;

    public ServerConnectionEventArgs(bool deviceOnline)
    {
        this.deviceOnline = deviceOnline;
    }

    public bool IsOnline => deviceOnline;
}
