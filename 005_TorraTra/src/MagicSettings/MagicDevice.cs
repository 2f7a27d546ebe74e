/*
 * Reads a preset device list from a JSON file with Newtonsoft.Json. MagicDevices holds the list
 * and a RemoveOtherDevices flag, and MagicDevice carries connection data and per-event switches.
 * MagicDevicesReader.Read fills the caller's variable and returns whether the read succeeded.
 */
using Newtonsoft.Json;
using System.IO;

namespace TorraTra.MagicSettings
{
    public class MagicDevices
    {
        public List<MagicDevice> Devices { get; set; }

        public MagicDevices()
        {
            // Starts non-null, so a file without a Devices key yields an empty list rather than
            // null.
            Devices = new List<MagicDevice>();
        }
        public bool RemoveOtherDevices { get; set; }
    }

    public class MagicDevice
    {
        /// <summary>
        /// These four event switches default to true when the JSON omits them, while the four
        /// Activate flags further down default to false.
        /// </summary>
        public bool ActivateLineCrossingEvent { get; set; } = true;
        public bool ActivateEnterRegionEvent { get; set; } = true;
        public bool ActivateExitRegionEvent { get; set; } = true;
        public bool ActivateIntrusionEvent { get; set; } = true;
        /// <summary>
        /// Parameterless constructor that JsonConvert uses to create each entry before it sets the
        /// properties.
        /// </summary>
        public MagicDevice(){}

        /// <summary>
        /// Contador - Forma 1 de uso: se incrementa cada vez que tenga los mismos datos el mismo dispositivo
        /// </summary>
        public int Counter { get; set; } = 0;
        /// <summary>
        /// Nombre amistoso del dispositivo - Forma 1 de uso
        /// </summary>
        public string FriendlyName { get; set; }
        /// <summary>
        /// Device ID - Forma 2 de uso
        /// </summary>
        public string DeviceID { get; set; }
        /// <summary>
        /// Dirección IP - Forma 1 de uso
        /// </summary>
        public string IPAddr { get; set; }
        /// <summary>
        /// Username - Forma 1 de uso
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// Password - Forma 1 de uso
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// Clave Secreta - Forma 1 de uso
        /// </summary>
        public string SecretKey { get; set; }
        /// <summary>
        /// Nombre del grupo donde esta el dispositivo - Forma 1 y 2 de uso
        /// </summary>
        public string Group { get; set; }
        /// <summary>
        /// Notas donde podremos aclarar algo del dispositivo - Forma 1 y 2 de uso
        /// </summary>
        public string Notes { get; set; }
        /// <summary>
        /// Puerto al que se quiere conectar - Forma. 1 de uso
        /// </summary>
        public string Port { get; set; }
        /// <summary>
        /// Puerto RTSP al que se quiere conectar - Forma. 1 de uso
        /// </summary>
        public string RTSPPort { get; set; }

        /// <summary>
        /// Activar/Desactivar evento: Problemas con el disco duro - Forma 2 de uso
        /// </summary>
        public bool ActivateHardDiskEvent { get; set; }
        /// <summary>
        /// Activar/Desactivar evento: Problemas con la imagen - Forma 2 de uso
        /// </summary>
        public bool ActivateVideoLossEvent { get; set; }
        /// <summary>
        /// Activar/Desactivar evento: Bloqueo de imagen - Forma 2 de uso
        /// </summary>
        public bool ActivateVideoMaskingEvent { get; set; }
        /// <summary>
        /// Activar/Desactivar evento: Detección de movimiento - Forma 2 de uso
        /// </summary>
        public bool ActivateMotionDetectionEvent { get; set; }
    }

    public static class MagicDevicesReader
    {
        /// <summary>
        /// Returns false and leaves magicDevices unchanged when the file is missing or when reading
        /// or parsing throws; on success the ref is overwritten with the parsed result.
        /// </summary>
        public static bool Read(string filepath, ref MagicDevices? magicDevices)
        {
            // Checked first, so a missing file gives false without entering the try.
            if (!File.Exists(filepath))
            {
                return false;
            }

            try
            {
                string json;
                using (var reader = new StreamReader(filepath))
                {
                    json = reader.ReadToEnd();
                }
                // A file containing the literal null deserializes to null, so the method can
                // return true with magicDevices set to null.
                magicDevices = JsonConvert.DeserializeObject<MagicDevices>(json);
                return true;
            }
            catch 
            {
                // Any exception, from I/O or malformed JSON, is swallowed and reported only
                // through the false return.
                return false;
            }
        }
    }
}
