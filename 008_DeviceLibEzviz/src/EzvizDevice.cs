/*
 * Device model for a cloud camera account: the login handle is the int LoginId that
 * SDKWrapperEzviz derives from the access token. A device built with a serial stands for that
 * camera of the account; one built without stands for the account itself and lists its cameras.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using HKNetSDKCS;
using BRAVANIA;
using Newtonsoft.Json;

namespace DeviceLib.Ezviz
{
    public class EzvizDevice : DeviceX32
    {
        #region Fields and constants
        private const string PLATFORM = "https://open.ezvizlife.com";

        private const string DEVICE_LIST = "/api/lapp/device/list";

        private const uint PAGE_SIZE = 50;

        public string theAppKey;

        public string theSelectedSerialDevice;
        #endregion

        public EzvizDevice()
        {
            SetVendor(DeviceVendor.EZVIZ);
            SetIsCloud(true);
        }

        public EzvizDevice(string aSerial, string anAccessTokenStr, string aSessionIdStr, string deviceId) : base(aSerial, 0, string.Empty, string.Empty, 0)
        {
            SetVendor(DeviceVendor.EZVIZ);
            SetIsCloud(true);
            theSelectedSerialDevice = aSerial;
            SerialNumber = aSerial;
            AccessTokenStr = anAccessTokenStr;
            SessionIdStr = aSessionIdStr;
            DeviceId = deviceId;
        }

        /// <summary>
        /// True when the cloud reports the selected camera reachable.
        /// </summary>
        public bool CheckConnectivity()
        {
            return EzvizSDKAddon.GetStatusByHttp(PLATFORM, AccessTokenStr, theSelectedSerialDevice);
        }

        /// <summary>
        /// Gives the device a play session id unless it already holds one.
        /// </summary>
        public void AllocSession()
        {
            if (string.IsNullOrEmpty(SessionIdStr))
            {
                SessionIdStr = Guid.NewGuid().ToString("N");
            }
        }

        /// <summary>
        /// Stops any stream on the session, drops the session id and the login.
        /// </summary>
        public bool CloseAllocation()
        {
            if (!string.IsNullOrEmpty(SessionIdStr))
            {
                EzvizNetSDKCS.OpenSDK_StopRealPlayEx(SessionIdStr);
                SessionIdStr = null;
            }
            SetUnitializedLoginId();
            return true;
        }

        /// <summary>
        /// Reads the account's device list page by page until the reported total is collected or a
        /// page comes back empty. A failed or unreadable reply ends the listing with what was read.
        /// </summary>
        public List<EzvizDeviceInfo> GetEzvizDevices()
        {
            var aDevices = new List<EzvizDeviceInfo>();
            uint aPage = 0;
            while (true)
            {
                string aRequestParams = "accessToken=" + AccessTokenStr + "&pageStart=" + aPage + "&pageSize=" + PAGE_SIZE;
                IntPtr aResult = 0;
                int lenRet = 0;
                EzvizDeviceExtenderInfo aReply = null;
                try
                {
                    EzvizNetSDKCS.OpenSDK_HttpSendWithWait(PLATFORM + DEVICE_LIST, aRequestParams, aRequestParams, ref aResult, ref lenRet);
                    aReply = JsonConvert.DeserializeObject<EzvizDeviceExtenderInfo>(Marshal.PtrToStringAnsi(aResult, lenRet));
                }
                catch (Exception anException)
                {
                    BRAVANIALogger.Debug(LogPrefix, anException);
                }

                if (aReply?.data == null || aReply.data.Count == 0)
                {
                    break;
                }
                aDevices.AddRange(aReply.data);
                if (aReply.page == null || aDevices.Count >= aReply.page.total)
                {
                    break;
                }
                aPage++;
            }
            return aDevices;
        }
    }
}
