/*
 * Models one camera entry of a device list as Newtonsoft.Json reads it, with each JSON key mapped
 * by attribute to a property. Each camera holds a list of videoQualityInfo entries, one for each
 * stream it offers, each with a stream type, a level and a name.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DeviceLib.Ezviz
{
    // Define the cameraInfo model class
    public class cameraInfo
    {
        [JsonProperty(PropertyName = "cameraCover")]
        public string cameraCover { get; set; }

        [JsonProperty(PropertyName = "cameraName")]
        public string cameraName { get; set; }

        /// <summary>
        /// Unlike its neighbours, the C# name starts with a capital, and the JsonProperty attribute
        /// keeps the lowercase JSON key.
        /// </summary>
        [JsonProperty(PropertyName = "cameraNo")]
        public int CameraNo { get; set; }

        [JsonProperty(PropertyName = "deviceSerial")]
        public string deviceSerial { get; set; }

        [JsonProperty(PropertyName = "isShared")]
        public string isShared { get; set; }

        [JsonProperty(PropertyName = "permission")]
        public int permission { get; set; }

        [JsonProperty(PropertyName = "videoLevel")]
        public int videoLevel { get; set; }

        /// <summary>
        /// Newtonsoft.Json leaves this null when the JSON has no videoQualityInfos key, so check it
        /// before iterating.
        /// </summary>
        [JsonProperty(PropertyName = "videoQualityInfos")]
        public List<videoQualityInfo> videoQualityInfos { get; set; }
    }

    // Define the videoQualityInfo model class
    public class videoQualityInfo
    {
        [JsonProperty(PropertyName = "streamType")]
        public int streamType { get; set; }

        [JsonProperty(PropertyName = "videoLevel")]
        public int videoLevel { get; set; }

        [JsonProperty(PropertyName = "videoQualityName")]
        public string videoQualityName { get; set; }
    }
}
