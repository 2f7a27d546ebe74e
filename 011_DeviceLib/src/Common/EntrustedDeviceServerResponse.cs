/*
 * JSON models for a cloud server reply that carries an access token. The root holds code, msg and
 * a data object with the token, expiry and area domain, mapped by Newtonsoft.Json property names.
 */
namespace DeviceLib.Common {
    public static class EntrustedDeviceServerResponse {
        public class EntrustedDeviceServerResponseRootObject {
            public EntrustedDeviceServerResponseRootObject() {
            }
            [Newtonsoft.Json.JsonProperty("data")]
            public EzvizDataInfo Data { get; set; }
            [Newtonsoft.Json.JsonProperty(PropertyName = "code")]
            public string  Code { get; set; }
            [Newtonsoft.Json.JsonProperty(PropertyName = "msg")]
            public string Msg { get; set; }
        }
        public class EzvizDataInfo {
            [Newtonsoft.Json.JsonProperty(PropertyName = "accessToken")]
            public string AccessToken { get; set; }

            /// <summary>
            /// The expiry stays as the raw string; nothing here parses it.
            /// </summary>
            [Newtonsoft.Json.JsonProperty(PropertyName = "expireTime")]
            public string ExpireTime { get; set; }

            [Newtonsoft.Json.JsonProperty(PropertyName = "areaDomain")]
            public string AreaDomain { get; set; }

            /// <summary>
            /// Copies the three strings from another instance; a null argument throws.
            /// </summary>
            public EzvizDataInfo(EzvizDataInfo anEzvizDataInfo) {
                AccessToken = anEzvizDataInfo.AccessToken;
                ExpireTime = anEzvizDataInfo.ExpireTime;
                AreaDomain = anEzvizDataInfo.AreaDomain;
            }
            /// <summary>
            /// Newtonsoft.Json uses this parameterless constructor, so fields missing from the JSON
            /// stay empty rather than null. Data on the root stays null when "data" is absent.
            /// </summary>
            public EzvizDataInfo() {
                AccessToken = string.Empty;
                ExpireTime = string.Empty;
                AreaDomain= string.Empty;
            }

            public EzvizDataInfo(string anAccessToken, string anExpireTime, string anAreaDomain) {
                AccessToken = anAccessToken;
                ExpireTime = anExpireTime;
                AreaDomain= anAreaDomain;
            }
        }
    }
}
