/*
 * Models a paged device-list response. Newtonsoft.Json fills data with EzvizDeviceInfo items, and
 * page with the page number, the page size and the total count.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DeviceLib.Ezviz
{
    public class EzvizDeviceExtenderInfo
    {
        [JsonProperty(PropertyName = "data")]
        public List<EzvizDeviceInfo> data { get; set; }

        [JsonProperty(PropertyName = "page")]
        public Page page { get; set; }
    }

    public class Page
    {
        [JsonProperty(PropertyName = "page")]
        public uint page { get; set; }

        [JsonProperty(PropertyName = "size")]
        public uint size { get; set; }

        [JsonProperty(PropertyName = "total")]
        public uint total { get; set; }
    }
}
