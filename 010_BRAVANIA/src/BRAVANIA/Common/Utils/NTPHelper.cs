/*
 * Gives an estimate of the current UTC time, corrected by an offset measured against public
 * network time servers. Under a lock, GetNtpTime refreshes the offset at most once every ten
 * minutes by asking each server in turn over UDP, then subtracts the cached offset from the local
 * clock. The offset, the last-attempt time and the lock are static, so all callers in the process
 * share one correction.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace BRAVANIA.Common.Utils;

public static class NTPHelper
{
    private static readonly string[] NtpServers =
    {
        "hora.roa.es",
        "es.pool.ntp.org",
        "time.google.com",
        "time.cloudflare.com"
    };

    private static readonly object ntpSkewLock = new();
    private static double ntpSkewSeconds;
    private static DateTime ntpLastSyncUtc = DateTime.MinValue;
    private static readonly TimeSpan ntpRefreshInterval = TimeSpan.FromMinutes(10);

    private const int QueryTimeoutMs = 3000;

    /// <summary>
    /// Devuelve la fecha y hora actuales basándose en la hora NTP. 
    /// Intenta sincronizar con el servidor NTP si es necesario, usando protección de hilos. 
    /// Si no se puede sincronizar, utiliza el último desfase calculado.
    /// </summary>
    public static DateTimeOffset GetNtpTime()
    {
        lock (ntpSkewLock)
        {
            // Comprueba si han pasado más de 10 minutos desde el último intento de sincronización
            if (DateTime.UtcNow - ntpLastSyncUtc > ntpRefreshInterval)
            {
                if (TryRefreshNtpSkew(out var newSkew))
                {
                    // Skew is local time minus server time: a local clock 2.5 s ahead gives 2.5,
                    // and subtracting it brings later readings back to server time.
                    ntpSkewSeconds = newSkew;
                }
                else
                {
                    BRAVANIALogger.Debug("NTPHelper", "Todos los servidores NTP fallaron; se mantiene el desfase cacheado hasta el próximo refresco.");
                }

                // The attempt time is stamped even when every server fails, so the previous offset
                // stays in use and the failure is retried only after the next interval, not on
                // every call.
                ntpLastSyncUtc = DateTime.UtcNow;
            }

            // Siempre calcula la hora NTP estimada basándose en el desfase (sincronizado o cacheado)
            return DateTimeOffset.UtcNow.AddSeconds(-ntpSkewSeconds);
        }
    }

    private static bool TryRefreshNtpSkew(out double skewSeconds)
    {
        // Servers are tried in array order and the first that answers wins; if all fail, the zero
        // returned is ignored by the caller.
        foreach (var host in NtpServers)
        {
            try
            {
                var ntpTime = QueryNtpTime(host, QueryTimeoutMs);
                var localUtc = DateTimeOffset.UtcNow;
                var diff = localUtc - ntpTime;
                skewSeconds = diff.TotalSeconds;
                return true;
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Debug("NTPHelper", $"Fallo consultando servidor NTP '{host}': {ex.Message}");
            }
        }

        skewSeconds = 0;
        return false;
    }

    private static DateTimeOffset QueryNtpTime(string ntpServerHost, int timeoutMs)
    {
        var ntpServerAddresses = Dns.GetHostAddresses(ntpServerHost);
        if (ntpServerAddresses.Length == 0)
            throw new SocketException((int)SocketError.HostNotFound);

        // Preferimos IPv4 cuando exista
        var ipAddress = Array.Find(ntpServerAddresses, a => a.AddressFamily == AddressFamily.InterNetwork)
                        ?? ntpServerAddresses[0];

        var ipEndPoint = new IPEndPoint(ipAddress, 123);

        // 48 bytes NTP v3 client request
        var ntpData = new byte[48];
        ntpData[0] = 0x1B;

        using var socket = new Socket(ipAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp)
        {
            ReceiveTimeout = timeoutMs,
            SendTimeout = timeoutMs
        };

        socket.Connect(ipEndPoint);
        socket.Send(ntpData);
        socket.Receive(ntpData);

        // Transmit Timestamp (campos seconds y fraction, big endian)
        var secondsSinceNtpEpoch = SwapEndianness(BitConverter.ToUInt32(ntpData, 40));
        // Both words are read in machine byte order and then reversed to undo the big-endian
        // layout; the first counts whole seconds from the 1900 epoch below.
        var fraction = SwapEndianness(BitConverter.ToUInt32(ntpData, 44));

        // Milisegundos y submilisegundos
        var milliseconds = (ulong)secondsSinceNtpEpoch * 1000 + (ulong)(fraction * 1000L / 0x100000000L);

        // NTP epoch: 1 Jan 1900 UTC
        var ntpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // fraction * 1000 / 2^32 turns the 32-bit fraction of a second into milliseconds, so
        // 0x80000000 adds 500 ms.
        return new DateTimeOffset(ntpEpoch.AddMilliseconds(milliseconds));
    }

    /// <summary>
    /// Reverses the four bytes, so 0x11223344 becomes 0x44332211, which yields the big-endian value
    /// on little-endian machines.
    /// </summary>
    private static uint SwapEndianness(uint x)
    {
        return ((x & 0x000000FF) << 24) +
               ((x & 0x0000FF00) << 8) +
               ((x & 0x00FF0000) >> 8) +
               ((x & 0xFF000000) >> 24);
    }
}
