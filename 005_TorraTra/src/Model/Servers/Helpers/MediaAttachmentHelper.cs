/*
 * Fetches the image or video bytes tied to an alarm, from an HTTP(S) address or a local file, and
 * returns them with a lowercase extension. GetMediaAttachmentDataAsync picks the source by path
 * prefix and downloads through DownloadImageAttachmentAsync, which retries only on 404. Both
 * sources go through one pooled-buffer copy loop. Failures are logged with the caller's prefix and
 * alarm identifier, and the caller receives null data instead of an exception.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BRAVANIA;

namespace TorraTra.Model.Servers.Helpers
{
    /// <summary>
    /// Helper para obtener imágenes o vídeos de alarma desde una ruta local o HTTP,
    /// con la lógica de reintentos con backoff exponencial y opcionalidad de descarga.
    /// </summary>
    internal static class MediaAttachmentHelper
    {
        /// <summary>
        /// Obtiene los bytes del fichero multimedia (imagen o vídeo) vinculado a una alarma.
        /// La ruta puede ser un fichero local o una URL HTTP.
        /// </summary>
        public static async Task<(byte[] Data, string Extension)> GetMediaAttachmentDataAsync(string logPrefix, string path, string alarmUniqueID)
        {
            // Any failure ends in the catch blocks below and yields (null, null), including a null
            // path failing in StartsWith.
            try
            {
                // The prefix test matches both http and https, case-insensitively.
                if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    byte[] data = await DownloadImageAttachmentAsync(logPrefix, path, alarmUniqueID);
                    if (data != null && data.Length > 0)
                    {
                        // A URL naming a video takes its extension from the path without the
                        // query, e.g. /cam/clip.MP4?t=1 gives mp4; other downloads are sniffed.
                        return (data, IsVideoPath(path)
                            ? Path.GetExtension(path.Split('?')[0]).TrimStart('.').ToLowerInvariant()
                            : DetectImageExtension(data));
                    }
                }
                else if (File.Exists(path))
                {
                    byte[] data;
                    // FileShare.ReadWrite lets the file open while another process still has it
                    // open for writing.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        data = await ReadStreamToByteArrayAsync(fs);
                    }

                    // An empty file falls through to the (null, null) result, as do an empty or
                    // failed download and a path that is neither HTTP nor an existing file.
                    if (data.Length > 0)
                    {
                        // A local video takes its extension from the file name, e.g. clip.MP4
                        // gives mp4; any other local file is sniffed.
                        string ext = IsVideoPath(path)
                            ? Path.GetExtension(path).TrimStart('.').ToLowerInvariant()
                            : DetectImageExtension(data);
                        return (data, ext);
                    }
                }
            }
            catch (OutOfMemoryException ex)
            {
                BRAVANIALogger.Error(logPrefix, $"Memoria insuficiente obteniendo media: {path} | {Global.UUID_STRING}: {alarmUniqueID}", ex);
            }
            catch (IOException ex)
            {
                BRAVANIALogger.Error(logPrefix, $"Error de lectura IO obteniendo media: {path} | {Global.UUID_STRING}: {alarmUniqueID}", ex);
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Error(logPrefix, $"Error inesperado obteniendo media: {path} | {Global.UUID_STRING}: {alarmUniqueID}", ex);
            }

            return (null, null);
        }

        private static string DetectImageExtension(byte[] data)
        {
            // These are the first four bytes of the PNG file signature. Data that does not start
            // with them, including arrays shorter than four bytes, is reported as jpg.
            if (data.Length >= 4 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
            {
                return "png";
            }
            return "jpg";
        }

        /// <summary>
        /// Descarga los bytes de una imagen desde una URL HTTP con reintentos y backoff exponencial.
        /// Devuelve null si la descarga falla definitivamente.
        /// </summary>
        public static async Task<byte[]> DownloadImageAttachmentAsync(string logPrefix, string url, string alarmUniqueID)
        {
            // Only a 404 is retried, up to five requests in all. Any other status, a 404 on the
            // fifth try or an exception returns null at once.
            int maxAttempts = 5;
            int attempt = 1;
            while (attempt <= maxAttempts)
            {
                try
                {
                    // ResponseHeadersRead completes as soon as the headers arrive, so the body is
                    // streamed into the copy loop rather than buffered first.
                    using (HttpResponseMessage response = await SharedImageHttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            using (Stream stream = await response.Content.ReadAsStreamAsync())
                            {
                                return await ReadStreamToByteArrayAsync(stream);
                            }
                        }

                        if (response.StatusCode == HttpStatusCode.NotFound && attempt < maxAttempts)
                        {
                            // The wait doubles from 200 ms: 200, 400, 800 and 1600 ms after
                            // attempts 1 to 4, which is 3 s in total before the last try.
                            int delay = 200 * (1 << (attempt - 1));
                            BRAVANIALogger.Warning(logPrefix, $"Imagen no disponible (404) en intento {attempt}/{maxAttempts}, se reintenta en {delay}ms :: {url} | {Global.UUID_STRING}: {alarmUniqueID}");
                            await Task.Delay(delay);
                        }
                        else
                        {
                            BRAVANIALogger.Warning(logPrefix, $"Imagen no disponible ({(int)response.StatusCode}) tras {attempt}/{maxAttempts} intento(s), se envía el evento sin imagen :: {url} | {Global.UUID_STRING}: {alarmUniqueID}");
                            return null;
                        }
                    }
                }
                catch (OutOfMemoryException ex)
                {
                    BRAVANIALogger.Error(logPrefix, $"Memoria insuficiente descargando imagen (intento {attempt}/{maxAttempts}) :: {url} | {Global.UUID_STRING}: {alarmUniqueID}", ex);
                    return null;
                }
                catch (Exception ex)
                {
                    BRAVANIALogger.Error(logPrefix, $"Error inesperado descargando imagen (intento {attempt}/{maxAttempts}) :: {url} | {Global.UUID_STRING}: {alarmUniqueID}", ex);
                    return null;
                }
                attempt++;
            }
            return null;
        }

        private static async Task<byte[]> ReadStreamToByteArrayAsync(Stream stream)
        {
            // The rented buffer may be longer than 81920 bytes, and reads use its actual length.
            // It goes back to the pool in finally even when a read throws.
            byte[] readBuffer = ArrayPool<byte>.Shared.Rent(81920);
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    while (true)
                    {
                        int bytesRead = await stream.ReadAsync(readBuffer, 0, readBuffer.Length);
                        // A zero-byte read marks the end of the stream, so an empty stream yields
                        // an empty array.
                        if (bytesRead == 0) break;
                        ms.Write(readBuffer, 0, bytesRead);
                    }
                    return ms.ToArray();
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(readBuffer);
            }
        }

        public static bool IsVideoPath(string path)
        {
            string[] videoExtensions = { ".avi", ".mp4", ".mkv", ".mov", ".wmv", ".ts", ".flv", ".m4v" };
            if (string.IsNullOrWhiteSpace(path)) return false;
            // The query string is cut off before the extension check, e.g. /cam/clip.MP4?t=1 gives
            // .mp4 and counts as video.
            string ext = Path.GetExtension(path.Split('?')[0]).ToLowerInvariant();
            return Array.Exists(videoExtensions, videoExt => videoExt == ext);
        }
        /// <summary>
        /// All downloads reuse this one static client, and its 5-second timeout applies to each
        /// request.
        /// </summary>
        private static readonly HttpClient SharedImageHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
    }
}
