/*
 * Abstract base for links to an alarm receiving centre. Subclasses implement every event handler
 * as an async Task: device online status, alarms with or without video attachments, disk, video
 * loss and masking, motion, line crossing, region entry and exit, intrusion and arming. The base
 * class holds the connection settings, two TcpClient fields, a periodic checker timer and a
 * semaphore that serializes writes to the stream. The Connected setter raises
 * ServerConnectionEvent only when the value actually changes. GetAckTimeoutMs scales the
 * acknowledgement wait with payload size. Dispose releases the clients, the timer and the
 * semaphore once, guarded by the Disposed flag.
 */
using BRAVANIA;
using BRAVANIA.Common;
using static BRAVANIA.DeviceLib.DeviceDataStructure;
using BRAVANIA.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace TorraTra.Model.Servers
{
	/// <summary>
	///     Clase base para las implementaciones de clases de servidor que recibirán las peticiones de eventos.
	/// 
	///     <b>La nomenclatura y los conceptos son heredados de las claves ARC, y podrían cambiar en el futuro.</b>
	/// </summary>
	public abstract class ARCServer
    {
	    /// <summary>
	    /// Delegado para el evento de notificación de cambio en el estado de conexión del servidor
	    /// </summary>
	    /// <param name="sender">El origen del evento</param>
	    /// <param name="args"></param>
	    public delegate void ServerConnectionEventHandler(object sender, ServerConnectionEventArgs args);

        protected int keepAliveRunning;
        protected CommType auxCommType;
        protected readonly IFilesService FilesService;

        protected const int CHECK_SERVER_TIMER = 150000;

        protected static readonly int WSAECONNREFUSED =
            10061; // Cuando el servidor no está levantado provoca esta excepción al intentar la conexión

        /// <summary>
        /// Dispose disposes this client and sets it to null, so any code that runs after disposal
        /// sees null here.
        /// </summary>
        protected TcpClient TcpClient;

        /// <summary>
        /// This second client is handled the same way as TcpClient in Dispose: it is disposed in
        /// its own try block and then nulled.
        /// </summary>
        protected TcpClient TcpClientContinuous;

        // Timer para comprobar la conexión con el servidor
        protected Timer theTcpClientConnectionServerCheckerTimer;

        // Reenvio de evento qué falle (Nº de reintentos)
        protected static readonly int MAX_CONNECTION_ATTEMPTS = 3;
        protected static readonly int MAX_RETRIES = 3;

        // Tiempos por defecto para esperar el ACK de una trama enviada (en ms)
        // El timeout se calcula como base + payload * factor para que los paquetes
        // grandes (actualizaciones de APK, etc.) no fallen por timeout en redes lentas.
        protected static readonly int ACK_TIMEOUT_MS = 5000;
        /// <summary>
        /// This is added once per whole 1024 bytes of payload, so a 4096-byte frame waits 5000 + 4
        /// * 50 = 5200 ms.
        /// </summary>
        protected static readonly int ACK_TIMEOUT_MS_PER_KB = 50;   // ~200ms extras cada 4KB
        /// <summary>
        /// The cap is reached when the extra time is 55000 ms or more, which means 1100 whole
        /// kilobytes (1,126,400 bytes) or larger payloads.
        /// </summary>
        protected static readonly int ACK_TIMEOUT_MS_MAX = 60000;   // Cap a 60s
        protected static readonly int KEEPALIVE_PERIOD = 30000;

        /// <summary>
        /// This is the backing field for Connected. Assigning it directly changes the state without
        /// raising ServerConnectionEvent.
        /// </summary>
        protected bool theConnected;
        /// <summary>
        /// This is set at the end of Dispose(bool), so a second Dispose call skips all release
        /// steps.
        /// </summary>
        protected bool Disposed;
	    public abstract CommType CommType { get; set; }

	    /// <summary>
	    /// Comprueba el estado de la conexión con el servidor periódicamente
	    /// </summary>
	    /// <param name="aMessage"></param>
	    protected abstract void ServerConnectionCheckerTimerCallback(object aMessage);

	    /// <summary>
	    ///     Informar del cambio en el estado de la conexión de un dispositivo
	    /// </summary>
	    /// <param name="deviceId">
	    /// Ip o número de serie del dispositivo
	    /// </param>
	    /// <param name="connectivityLevel"></param>
	    /// <param name="alarmUniqueID">
	    ///     Sufijo para el event_id para que los eventos de desconexión de un dispositivo se marquen como unicos.
	    /// </param>
	    /// <param name="vendor">Tipo del dispositivo</param>
	    public abstract Task deviceOnlineStatusChange(string deviceId, ConnectivityLevel connectivityLevel,
		    string? alarmUniqueID = null, string? vendor = null);

	    /// <summary>
	    ///     Obtiene los pre-eventos, envía eventos, notifica desconexión de dispositivo
	    /// </summary>
	    /// <param name="deviceId">IP or SerialNumber of the device</param>
	    /// <param name="changeset">Item1 -> Channel, Item2 -> onOff, Item3 -> visible/hidden  </param>
	    /// <param name="vendor">Tipo del dispositivo</param>
	    public abstract Task handleUnrecEvent(string deviceId, List<Tuple<int, bool, int>> changeset, string? vendor = null);

        /// <summary>
        /// Realiza el envío de alarmas.
        /// </summary>
        /// <param name="deviceId">IP or SerialNumber of the device</param>
        /// <param name="changeset">Item1 -> Channel, Item2 -> onOff, Item3 -> visible/hidden  </param>
        /// <param name="alarmUniqueID"></param>
        /// <param name="vendor">Tipo del dispositivo</param>
        public abstract Task handleAlarmEvent(string deviceId, List<Tuple<int, bool, int>> changeset,
		    string? alarmUniqueID = null, string? vendor = null);

		/// <summary>
		/// This overload takes a single change tuple plus a list of attachment tuples, instead of a
		/// changeset. The other event kinds below follow the same pair pattern.
		/// </summary>
		public abstract Task handleAlarmEvent(string deviceId, Tuple<int, bool, int> change,
			List<Tuple<int, string>> videoAttachments,
			string? alarmUniqueID = null, string? vendor = null);

        public abstract Task handleHardDiskEvent(string deviceId, List<Tuple<int, bool, int>> changeset,
		    string? alarmUniqueID = null, string? vendor = null);

        public abstract Task handleVideoLossEvent(string deviceId, List<Tuple<int, bool, int>> changeset,
		    string? alarmUniqueID = null, string? vendor = null);

        public abstract Task handleVideoMaskingEvent(string deviceId, List<Tuple<int, bool, int>> changeset,
		    string? alarmUniqueID = null, string? vendor = null);

	    public abstract Task handleVideoMaskingEvent(string deviceId, Tuple<int, bool, int> change,
		    List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = null, string? vendor = null);

	    public abstract Task handleMotionDetectionEvent(string deviceId, List<Tuple<int, bool, int>> changeset,
		    string? alarmUniqueId = null, string? vendor = null);

	    public abstract Task handleMotionDetectionEvent(string deviceId, Tuple<int, bool, int> change,
		    List<Tuple<int, string>> videoAttachments, string? alarmUniqueId = null, string? vendor = null);

	    public abstract Task handleLineCrossingEvent(string deviceId, List<Tuple<int, bool, int>> changeset,
		    string? alarmUniqueID = null, string? vendor = null);

	    public abstract Task handleLineCrossingEvent(string deviceId, Tuple<int, bool, int> change,
		    List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = null, string? vendor = null);

	    public abstract Task handleExitRegionEvent(string deviceId, List<Tuple<int, bool, int>> changeset,
		    string? alarmUniqueID = null, string? vendor = null);

	    public abstract Task handleExitRegionEvent(string deviceId, Tuple<int, bool, int> change,
		    List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = null, string? vendor = null);

	    public abstract Task handleEnterRegionEvent(string deviceId, List<Tuple<int, bool, int>> changeset,
		    string? alarmUniqueID = null, string? vendor = null);

	    public abstract Task handleEnterRegionEvent(string deviceId, Tuple<int, bool, int> change,
		    List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = null, string? vendor = null);

	    public abstract Task handleIntrusionEvent(string deviceId, List<Tuple<int, bool, int>> changeset,
		    string? alarmUniqueID = null, string? vendor = null);
	    public abstract Task handleIntrusionEvent(string deviceId, Tuple<int, bool, int> change,
		    List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = null, string? vendor = null);

        /// <summary>
        /// Arming carries only a boolean state, with no channel changeset and no attachments.
        /// </summary>
        public abstract Task handleArmedEvent(string deviceId, bool armed, string? alarmUniqueID = null, string? vendor = null);

        /// <summary>
        /// Calcula el timeout para ACK dinámicamente según el tamaño del payload.
        /// Fórmula: ACK_TIMEOUT_MS + (payloadBytes / 1024) * ACK_TIMEOUT_MS_PER_KB
        /// Con un máximo de ACK_TIMEOUT_MS_MAX.
        /// </summary>
        protected static int GetAckTimeoutMs(int payloadBytes)
        {
            // Integer division drops the remainder, so payloads under 1024 bytes add nothing, and
            // 3000 bytes adds 2 * 50 = 100 ms. The largest int divided by 1024 and multiplied by
            // 50 still fits in an int.
            int extra = (payloadBytes / 1024) * ACK_TIMEOUT_MS_PER_KB;
            // For example, 2 MB is 2048 KB, which gives 5000 + 102400 ms. That is clamped to 60000
            // ms.
            return Math.Min(ACK_TIMEOUT_MS_MAX, ACK_TIMEOUT_MS + extra);
        }


		#region Propiedades
		/// <summary>
		///     Dirección a la que nos conectamos
		/// </summary>
		public string Address { get; protected set; }

	    /// <summary>
	    ///     Puerto al que nos conectamos
	    /// </summary>
	    public int Port { get; protected set; }


		/// <summary>
		/// Evento con notificaciones de cambio en la conexión.
		/// </summary>
		public event ServerConnectionEventHandler? ServerConnectionEvent;

		/// <summary>
		///     Conexión correcta (Sólo consultable)
		/// </summary>
		public bool Connected
		{
			get { return theConnected; }
			protected set
			{
				// Assigning the current value again is ignored, so subscribers hear only real
				// transitions.
				if (value != theConnected)
				{
					theConnected = value;
					// The handler list is copied to a local first, so an unsubscribe from another
					// thread between the null check and the call cannot cause a
					// NullReferenceException. The handlers run synchronously on the thread that
					// set the property.
					ServerConnectionEventHandler? onChange = ServerConnectionEvent;
					onChange?.Invoke(this, new ServerConnectionEventArgs(value));
				}
			}
		}

		/// <summary>
		///     True si está habilitado como servidor de eventos. (False, no enviará eventos).
		/// </summary>
		public bool Enabled { get; set; }
		/// <summary>
		///     ID de Gateway que informa al servidor.
		/// </summary>
		public int GatewayID { get; protected set; }

		/// <summary>
		///     ID de cuenta para enviar las trama de test.
		/// </summary>
		public string? TestID { get; protected set; }

		/// <summary>
		///     Frecuencia de los test en horas.
		/// </summary>
		public int TestFrequency { get; protected set; }

		/// <summary>
		///     Ruta local donde se guardan las grabaciones del video de las alarmas.
		/// </summary>
		public string? LocalRecordingPath { get; set; }

		/// <summary>
		///     Ruta local donde se guardan los logs de las alarmas.
		/// </summary>
		public string? LocalLogPath { get; set; }
		public bool SyslogEnabled { get; set; }

		#endregion

		// Semáforo para serializar el acceso al NetworkStream (evita mezcla de tramas en eventos concurrentes)
        protected SemaphoreSlim? theNetSem = new(1, 1);

        /// <summary>
        /// Consructor parametrizado.
        /// </summary>
        /// <param name="anAddress"></param>
        /// <param name="aPort"></param>
        /// <param name="aGatewayID"></param>
        /// <param name="aTestID"></param>
        /// <param name="aTestFrequency"></param>
        /// <param name="anEnabled"></param>
        /// <param name="aSyslogEnabled"></param>
        protected ARCServer(string anAddress, int aPort, int aGatewayID,
            string? aTestID = null, int aTestFrequency = -1,
            bool anEnabled = true, bool aSyslogEnabled = false, IFilesService? filesService = null)
        {
            Address = anAddress;
            Port = aPort;
            GatewayID = aGatewayID;
            TestID = aTestID;
            TestFrequency = aTestFrequency;
            Enabled = anEnabled;
            SyslogEnabled = aSyslogEnabled;
            // The parameter defaults to null, yet a null value throws ArgumentNullException here.
            // Callers must always supply a files service, and construction fails after the earlier
            // fields are assigned.
            FilesService = filesService ?? throw new ArgumentNullException(nameof(filesService));
        }

        /// <summary>
        ///     Libera los recursos del servidor
        /// </summary>
        public void Dispose()
        {
            // Passing true releases both the TCP clients and the timer and semaphore.
            Dispose(true);
            // This tells the runtime that finalization is no longer needed once resources have
            // been released explicitly.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Libera los recursos del servidor
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return without touching the already-nulled fields.
            if (!Disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources.
                    if (TcpClient != null)
                    {
                        // Each client gets its own try block, so a failure while disposing one
                        // does not stop the other from being released. The exception is only
                        // logged at debug level.
                        try
                        {
                            TcpClient.Dispose();
                        }
                        catch (Exception ex)
                        {
                            BRAVANIALogger.Debug("ARCServer | Dispose", "Error al cerrar TcpClient", ex);
                        }
                        finally
                        {
                            // The field is nulled in finally, so it is cleared even when Dispose
                            // throws.
                            TcpClient = null;
                        }
                    }

                    if (TcpClientContinuous != null)
                    {
                        try
                        {
	                        TcpClientContinuous.Dispose();
                        }
                        catch (Exception ex)
                        {
                            BRAVANIALogger.Debug("ARCServer | Dispose", "Error al cerrar TcpClientContinuous", ex);
                        }
                        finally
                        {
                            TcpClientContinuous = null;
                        }
                    }
                }

                // Release unmanaged resources. If disposing is false, only the following code is executed.
                if (theTcpClientConnectionServerCheckerTimer != null)
                {
                    // The timer and semaphore are released whether disposing is true or false.
                    // Nulling them stops the object from keeping references to disposed instances.
                    theTcpClientConnectionServerCheckerTimer.Dispose();
                    theTcpClientConnectionServerCheckerTimer = null;
                }
                if (theNetSem != null)
                {
                    // After this, theNetSem is null, so any later wait on it must check for null
                    // first.
                    theNetSem.Dispose();
                    theNetSem = null;
                }
                Disposed = true;
            }
        }
	}
}
