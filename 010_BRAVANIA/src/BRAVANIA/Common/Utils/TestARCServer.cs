/*
 * Answers alarm-receiver messages on a loopback TCP port with fixed acknowledgements. The first
 * read of Instance creates one shared server, which starts listening and clears leftover test
 * videos. Each accepted client is then read on its own task until it closes or the shared token is
 * cancelled. The instance is reference counted: each read of Instance adds one, each Dispose
 * removes one, and the last Dispose stops the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BRAVANIA.Common.Utils;

public class TestARCServer : IDisposable
{
    private static TestARCServer _instance;
    private static readonly object _lock = new object();
    private static int _refCount = 0;
    private TcpListener _listener;
    private CancellationTokenSource _cts;
    private const int ARC_SERVER_PORT = 1111;

    /// <summary>
    /// Each get increments the count even when it returns the existing instance, so each read must
    /// be paired with one Dispose or the listener outlives its users.
    /// </summary>
    public static TestARCServer Instance
    {
        get
        {
            lock (_lock)
            {
                if (_instance == null)
                    _instance = new TestARCServer();
                _refCount++;
                return _instance;
            }
        }
    }

    private TestARCServer()
    {
        Start();
    }

    private void Start()
    {
        try
        {
            _cts = new CancellationTokenSource();
            _listener = new TcpListener(IPAddress.Loopback, ARC_SERVER_PORT);
            _listener.Start();

            DeleteTestVideos();

            // Bucle asíncrono sin bloqueo
            _listener.BeginAcceptTcpClient(OnClientAccepted, null);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            _listener = null;
            _cts = null;
        }
        catch (Exception ex)
        {
            Console.WriteLine("ARC Server error starting: " + ex.Message);
        }
    }

    private void OnClientAccepted(IAsyncResult ar)
    {
        var listener = _listener;
        if (listener == null) return;

        TcpClient client = null;
        try
        {
            client = listener.EndAcceptTcpClient(ar);
        }
        catch
        {
            return; // listener cerrado, símbolo de Dispose
        }

        // The next accept is queued before this client is served, so several clients are handled
        // at once; if queueing fails, this client is not served and is closed.
        try
        {
            // Seguimos escuchando en paralelo antes de ponernos a procesar el cliente
            listener.BeginAcceptTcpClient(OnClientAccepted, null);
        }
        catch
        {
            client.Dispose();
            return;
        }

        var token = _cts?.Token ?? CancellationToken.None;
        _ = HandleClientAsync(client, token);
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken token)
    {
        try
        {
            using (client)
            using (var netStream = client.GetStream())
            {
                byte[] buffer = new byte[1024];
                string message = "";

                while (!token.IsCancellationRequested)
                {
                    int read = await netStream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                    if (read == 0) break;

                    // Chunks are appended until a terminator appears, since one message can span
                    // several reads.
                    message += Encoding.ASCII.GetString(buffer, 0, read);

                    // The checks run in this order. An end-of-text control character gets a reply
                    // framed by start- and end-of-text characters; otherwise a closing sbn_rd or
                    // message tag gets its XML ack. Clearing message also drops any bytes after
                    // the terminator.
                    if (message.Contains("\u0003"))
                    {
                        byte[] resp = Encoding.ASCII.GetBytes("\u0002<?xml version=\"1.0\"?><Ack/>\u0003");
                        await netStream.WriteAsync(resp, 0, resp.Length, token).ConfigureAwait(false);
                        message = "";
                    }
                    else if (message.Contains("</sbn_rd>"))
                    {
                        byte[] resp = Encoding.ASCII.GetBytes("<?xml version=\"1.0\"?><sbn_rd xmlns=\"http://www.ibsiberia.com/schemas/sbn_rd\" version=\"1\"><ack/></sbn_rd>");
                        await netStream.WriteAsync(resp, 0, resp.Length, token).ConfigureAwait(false);
                        message = "";
                    }
                    else if (message.Contains("</message>"))
                    {
                        byte[] resp = Encoding.ASCII.GetBytes("<?xml version=\"1.0\"?><message xmlns=\"http://www.draravo.es/schema/vdm\" version=\"1.0\"><ack /></message>");
                        await netStream.WriteAsync(resp, 0, resp.Length, token).ConfigureAwait(false);
                        message = "";
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    /// <summary>
    /// Deletes files whose names start with TEST from the shared application video folder, ignoring
    /// each failure so startup continues.
    /// </summary>
    private void DeleteTestVideos()
    {
        try
        {
            var contextFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fendator Labs", "Fendator Device Monitor", "video");
            if (Directory.Exists(contextFolderPath))
            {
                var files = Directory.GetFiles(contextFolderPath, "TEST*");
                foreach (var file in files)
                {
                    try { File.Delete(file); } catch (Exception) { }
                }
            }
        }
        catch (Exception) { }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _refCount--;
            // At zero, cancelling the token ends every client loop, and stopping the listener
            // makes the pending accept callback return. Clearing _instance lets the next Instance
            // read build a fresh server on the same port.
            if (_refCount <= 0)
            {
                if (_instance != null)
                {
                    _cts?.Cancel();
                    _cts?.Dispose();
                    _cts = null;
                    _listener?.Stop();
                    _listener = null;
                    _instance = null;
                }
            }
        }
    }
}
