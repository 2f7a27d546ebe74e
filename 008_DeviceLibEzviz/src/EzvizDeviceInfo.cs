/*
 * Models one device entry of the cloud's device list as Newtonsoft.Json reads it: serial, name and
 * the cameraInfo entries of its cameras.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DeviceLib.Ezviz
{
    public class EzvizDeviceInfo
    {
        [JsonProperty(PropertyName = "deviceSerial")]
        public string deviceSerial { get; set; }

        [JsonProperty(PropertyName = "deviceName")]
        public string deviceName { get; set; }

        /// <summary>
        /// Empty rather than null when the JSON has no cameraInfo key, as callers read Count.
        /// </summary>
        [JsonProperty(PropertyName = "cameraInfo")]
        public List<cameraInfo> cameraInfo { get; set; } = new List<cameraInfo>();
    }
}
