/*
 * Asks the cloud, through the native SDK's blocking HTTP call, whether one device is reachable.
 * The URL is the platform base address plus the device-info path, and the query string carries the
 * access token and the device serial.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using HKNetSDKCS;

namespace DeviceLib.Ezviz
{
    public static class EzvizSDKAddon
    {
        #region Fields and constants
        private const string ONLINE_STATUS = "/api/lapp/device/info";

        private const string ACCESS_TOKEN = "accessToken=";

        private const string DEVICE_SERIAL = "&deviceSerial=";

        private const string OK_CODE = "200";
        #endregion

        public static bool GetStatusByHttp(string aPlatform, string anAccessTokenStr, string aDeviceSerial)
        {
            string anURL = aPlatform + ONLINE_STATUS;
            // With the token "t1" and the serial "S9", this gives
            // "accessToken=t1&deviceSerial=S9".
            string aRequestParams = ACCESS_TOKEN + anAccessTokenStr + DEVICE_SERIAL + aDeviceSerial;
            string resultStr = string.Empty;
            IntPtr aResult = 0;
            int lenRet = 0;
            try
            {
                EzvizNetSDKCS.OpenSDK_HttpSendWithWait(anURL, aRequestParams, aRequestParams, ref aResult, ref lenRet);
                // Reads lenRet bytes at aResult as an ANSI string.
                resultStr = Marshal.PtrToStringAnsi(aResult, lenRet);
            }
            catch (Exception anException)
            {
                BRAVANIA.BRAVANIALogger.Debug("EzvizSDKAddon | GetStatusByHttp", anException);
            }

            // An exception leaves resultStr empty, so this check returns false. Otherwise the
            // device counts as reachable when the raw text has a status of 1 or holds the literal
            // code 20018.
            return resultStr.Contains("\"status\":1") || resultStr.Contains("\"code\":\"20018\"") ;
        }
    }
}
