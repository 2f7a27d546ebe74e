/*
 * Base for vendor device services: derived classes supply connection, arming, time and recording
 * operations, while this class adds disconnect logging and the shared flow that downloads an alarm
 * clip and attaches it to the alarm event. That flow has the derived DownloadVideoAsync start a
 * download, then polls GetDownloadProgress and the file on disk until the clip looks complete or
 * the wait runs out. It then calls StopDownload and attaches the MP4 only if a usable file exists.
 * Device, set by the derived class, is checked for null again at each step of that flow.
 */
using static SASMSDK.SASMSDKCS;
using BRAVANIA.Common.Extensions;
using BRAVANIA.Common.Logger;
using BRAVANIA.DeviceLib;
using BRAVANIA.Services.Interfaces;
using System;
using System.IO;
using System.Threading.Tasks;
using static UNVSDK.UNNetSDKCS;

namespace BRAVANIA.Services.Devices
{
    public abstract class DeviceLibServiceBase : IDeviceLibServiceBase, IDisposable, global::DeviceLib.Interfaces.IDeviceOperations
    {
        private bool disposedValue;

        public abstract global::DeviceLib.Device Device { get; set; }

        #region Methods

        /// <summary>
        /// Forwards to the derived Connect and returns its result unchanged.
        /// </summary>
        public bool ConnectAndUpdateCounter(string appKey = null, string secretKey = null)
        {
            return Connect(appKey, secretKey);
        }


        /// <summary>
        /// Logs an info line with the vendor and device id only when the derived Disconnect reports
        /// success.
        /// </summary>
        public bool DisconnectAndUpdateCounter()
        {
            bool result = Disconnect();
            if (result)
            {
                BRAVANIALogger.Info($"{Device.Vendor} | {Device.DeviceId}", "Device has been Disconnected!");
            }
            return result;
        }

        public virtual void CheckDiskStatus()
        {
            // Overriden from derived classes...
        }

        /// <summary>
        /// Problems this method detects are reported as error log lines carrying a cause code, the
        /// alarm id and the channel, not as exceptions or a return value.
        /// </summary>
        public async Task DownloadVideoAndAttachAsync(string aFileName,
                                                      int aChannelNumber,
                                                      DateTime aStartTime,
                                                      DateTime aStopTime,
                                                      string alarmUniqueID,
                                                      string logPrefix,
                                                      global::DeviceLib.Events.GenericEventArgs args = null)
        {
            string aFilePath = Path.Combine(Global.VIDEO_TEMP_FOLDER, aFileName);
            Tuple<long, string> aVideoDownloadDetails = Tuple.Create(-1L, $"{aFilePath}.mp4");

            // Pre-alarm seconds come from DeviceDataStructure, and the page value comes from the
            // third item of the first changeset entry, or is 0 without an event. A null result is
            // treated below as a failed download, and a handle of -1 as no recording in the
            // alarm's range.
            aVideoDownloadDetails = await DownloadVideoAsync(aChannelNumber, aStartTime, aStopTime, aFilePath, false, DeviceDataStructure.PRE_ALARM_SECS, Device?.RtspPort ?? 0, args?.Changeset[0].Item3 ?? 0, alarmUniqueID, logPrefix, true);

            if (aVideoDownloadDetails != null && Device != null)
            {
                if (aVideoDownloadDetails.Item1 != -1L)
                {
                    // Polls at most 36 times with 5-second pauses, up to 180 seconds, and leaves
                    // early once progress reads 100 or the file reaches 4096 bytes. Example:
                    // progress hitting 100 on the third poll costs two pauses, or 10 seconds.
                    const int maxAttempts = 36;
                    int tries = 0;
                    int aDownloadProgress = 0;
                    string destPath = aVideoDownloadDetails.Item2;
                    bool progressDone;
                    bool fileLooksDone;
                    do
                    {
                        if (Device != null)
                        {
                            aDownloadProgress = GetDownloadProgress(aVideoDownloadDetails.Item1, aStartTime, aStopTime, logPrefix, alarmUniqueID);
                        }
                        progressDone = aDownloadProgress == 100;
                        // A file of 4096 bytes or more counts as finished even if progress never
                        // reports 100.
                        fileLooksDone = File.Exists(destPath) && new FileInfo(destPath).Length >= 4096;
                        if (!progressDone && !fileLooksDone && tries < maxAttempts)
                        {
                            await Task.Delay(5_000);
                        }
                        tries++;
                    }
                    while (Device != null && !progressDone && !fileLooksDone && tries < maxAttempts);

                    // Dar margen al hilo de descarga del SDK para cerrar cabecera/trailer MP4 en disco tras la barra al 100%.
                    await Task.Delay(1500);
                    // Called whether the loop ended by completion or by timeout.
                    StopDownload(aVideoDownloadDetails.Item1, aVideoDownloadDetails.Item2, logPrefix);

                    string mp4Path = aVideoDownloadDetails.Item2;
                    // The same 4096-byte threshold decides attachment, so a timed-out download
                    // that left enough data on disk is still attached.
                    if (File.Exists(mp4Path) && new FileInfo(mp4Path).Length >= 4096)
                    {
                        args?.AttachVideo(Tuple.Create(aChannelNumber, mp4Path));
                    }
                    else
                    {
                        BRAVANIALogger.Error(logPrefix, $"Error al adjuntar vídeo | causa=descarga_iniciada_sin_fichero | La descarga SDK no dejó fichero utilizable en disco | {Global.UUID_STRING}: {alarmUniqueID} | Canal: {aChannelNumber}");
                    }
                }
                else
                {
                    BRAVANIALogger.Error(logPrefix, $"Error al adjuntar vídeo | causa=canal_sin_grabacion_en_rango | No hay grabación utilizable en el intervalo de la alarma | {Global.UUID_STRING}: {alarmUniqueID} | Canal: {aChannelNumber}");
                }
            }
            else if (Device != null)
            {
                // Reached when the download result was null: an offline or SDK-restarting device
                // is logged with that cause, other vendors log a generic failure, and a vendor
                // equal to Global.EZVIZ_STRING logs nothing.
                if (Device.StopDueOffline())
                {
                    string why = Device.RestartSDKs ? "El dispositivo está reiniciando el SDK" : "El dispositivo no está ONLINE";
                    BRAVANIALogger.Error(logPrefix, $"Error al adjuntar vídeo | causa=dispositivo_sin_conexion_o_reiniciando | {why} | {Global.UUID_STRING}: {alarmUniqueID} | Canal: {aChannelNumber}");
                }
                else if (Device?.Vendor != Global.EZVIZ_STRING)
                {
                    BRAVANIALogger.Error(logPrefix, $"Error al adjuntar vídeo | causa=descarga_fallo | Resultado nulo al descargar el vídeo | {Global.UUID_STRING}: {alarmUniqueID} | Canal: {aChannelNumber}");
                }
            }
        }

        /// <summary>
        /// Both overloads return false here, so callback registration happens only in derived
        /// classes that override the overload matching their SDK's delegates.
        /// </summary>
        public virtual bool SetAllCallbacks(NET_MESSAGE_CALLBACK_EX alarmCallback, EXCEPTION_CALLBACK exceptionCallback)
        {
            return false;
        }
        public virtual bool SetAllCallbacks(NETDEV_AlarmMessCallBack_PF_V30 alarmCallback, NETDEV_ExceptionCallBack_PF exceptionCallback, NETDEV_StructAlarmMessCallBack_PF structAlarmCallback)
        {
            return false;
        }
        public abstract bool StopDownload(long aFileHandle, string filepath, string sender);

        #endregion

        #region Interface

        public abstract bool Connect(string anAppKey = null, string aSecretKey = null);

        public abstract bool Disconnect();

        public abstract bool CheckConnectivity();

        public abstract bool Arm();

        public abstract bool Disarm();

        public abstract bool SetStreamKey(string aStreamKey);

        public abstract void Reset(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId, bool isManually);

        public abstract DateTime GetCurrentTimeFromSDK(bool UTC_DST = true);

        public abstract DateTime GetLatestRecordedTimeAvailable(int aChannel);

        public abstract void InformOfChangeAlarmInputs();

        public abstract DateTime GetCurrentTime(bool UTC_DST);

        public abstract Task<Tuple<long, string>> DownloadVideoAsync(int aChannel,
                                                                     DateTime aStartTime,
                                                                     DateTime aStopTime,
                                                                     string aFilePath,
                                                                     bool anAddExtension,
                                                                     int aDownloadAsyncWaiting,
                                                                     int aRtspPort,
                                                                     int aPageBit,
                                                                     string alarmUniqueID,
                                                                     string logPrefix,
                                                                     bool aWaitForVideo = false);

        public abstract int GetDownloadProgress(long aDownloadId, DateTime startTime, DateTime endTime, string logPrefix, string alarmUniqueID = "");

        #endregion

        #region IDisposable Support

        /// <summary>
        /// Only marks the object disposed; this level holds nothing to release, and repeated calls
        /// have no further effect.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
