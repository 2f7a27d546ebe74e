/*
 * Data record for one log entry, mapped by Newtonsoft attributes to camelCase JSON keys; every
 * field, including the last connection time, is a nullable string.
 */
using Newtonsoft.Json;

namespace TorraTra.Model.Logs
{
    internal class LogViewModel
    {
        [JsonProperty("productKey")]
        public string? ProductKey { get; set; }

        [JsonProperty("errorMsg")]
        public string? ErrorMsg { get; set; }

        [JsonProperty("lastConnection")]
        public string? LastConnection { get; set; }

        [JsonProperty("binaryVersion")]
        public string? BinaryVersion { get; set; }

        [JsonProperty("windowVersion")]
        public string? WindowVersion { get; set; }
    }
}
