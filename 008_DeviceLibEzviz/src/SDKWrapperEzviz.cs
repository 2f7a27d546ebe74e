/*
 * Adapts cloud cameras to the SDKWrapperBase contract by forwarding calls to the EzvizDevice held
 * in Device. Connect drives the login: while LoginId is -1, it asks Ezviz_Token_Url for a token
 * with the app key and secret and hands it to the native SDK. It then derives LoginId from the
 * token, sets the online status and connectivity level, and allocates a session. Disconnect closes
 * that allocation, and Arm reports whether a login exists. GetCurrentTimeFromSDK uses the device's
 * session id to open a short live stream and read the camera's on-screen time, and several other
 * overrides return fixed values.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using HKNetSDKCS;
using BRAVANIA;
using BRAVANIA.Common.Extensions;
using static BRAVANIA.DeviceLib.DeviceDataStructure;

using static DeviceLib.Common.EntrustedDeviceServerResponse;

namespace DeviceLib.Ezviz
{
    internal class SessionContext
    {
        public string DeviceSerial { get; set; }

        public int ChannelNo { get; set; }
    }

    public class SDKWrapperEzviz : SDKWrapperBase
    {
        /// <summary>
        /// Every override casts this to EzvizDevice with as. If a Device of another type is stored,
        /// the cast gives null and the next member access throws.
        /// </summary>
        public override Device Device { get; set; }

        public SDKWrapperEzviz() { }

        public SDKWrapperEzviz(Device device)
        {
            Device = device;
        }

        #region Overriden from base
        /// <summary>
        /// Connect uses this result to choose between the CheckDevice and Cloud connectivity
        /// levels.
        /// </summary>
        public override bool CheckConnectivity()
        {
            return (this.Device as EzvizDevice).CheckConnectivity();
        }

        //
        // Summary:
        //     Arms the alarm. Must be implemented by each BRAVANIA.DeviceLib.SDKWrapper.
        //
        // Returns:
        //     True if the alarm was successfully armed. False otherwise.
        public override bool Arm()
        {
            // The armed flag is set even when there is no login. The return value only reports
            // whether Connect has moved LoginId away from -1.
            this.Device.IsArmed = true;

            return (this.Device as EzvizDevice).LoginId != UNINITIALIZED;
        }

        public override bool Disarm()
        {
            this.Device.IsArmed = false;

            return true;
        }

        public override bool SetStreamKey(string aStreamKey)
        {
            // The stored key is later passed to OpenSDK_StartRealPlayEx when the on-screen time is
            // read.
            this.Device.StreamKey = aStreamKey;
            return true;
        }

        public override void Reset(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceId, bool isManually)
        {
            (Device as EzvizDevice).Reset(anAddress, aPort, anUser, aPassword, aRtspPort, deviceId, isManually);
        }

        //
        // Summary:
        //     Connects the alarm. Must be implemented by each BRAVANIA.DeviceLib.SDKWrapper.
        //
        // Returns:
        //     True if the device was successfully connected. False otherwise.
        public override bool Connect(string anAppKey = null, string aSecretKey = null)
        {

            // Posts the app key and secret as form fields to the token endpoint and parses the
            // JSON body. Any failure, including the exception EnsureSuccessStatusCode throws on a
            // non-success status, is logged and yields null.
            async Task<EntrustedDeviceServerResponseRootObject> GetEzvizToken()
            {
                EntrustedDeviceServerResponseRootObject anInstance = null;
                try
                {
                    using var client = new HttpClient();
                    using var content = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("appKey", anAppKey),
                        new KeyValuePair<string, string>("appSecret", aSecretKey)
                    });

                    using var response = await client.PostAsync(Global.GetGlobalConfig("Ezviz_Token_Url"), content);
                    response.EnsureSuccessStatusCode();

                    var resultStr = await response.Content.ReadAsStringAsync();
                    anInstance = JsonConvert.DeserializeObject<EntrustedDeviceServerResponseRootObject>(resultStr);
                }
                catch (Exception anException) 
                {
                    BRAVANIALogger.Debug(this.Device.LogPrefix, anException);
                }

                return anInstance;
            }

            bool isConnected = false;

            // A LoginId of -1 marks a device with no login. Any other value means an earlier
            // Connect succeeded, so the else branch returns true without contacting the cloud.
            if ((this.Device as EzvizDevice).LoginId == UNINITIALIZED)
            {
                // An app key already stored on the device is kept, and the argument fills the key
                // only when it is empty.
                if (string.IsNullOrEmpty((this.Device as EzvizDevice).theAppKey))
                {
                    (this.Device as EzvizDevice).theAppKey = anAppKey;
                }

                // Login operations
                try
                {
                    Task<EntrustedDeviceServerResponseRootObject> aTask = TaskExtension.Run("Ezviz_GetAccessToken", async () =>
                    {
                       return await GetEzvizToken();
                    });
                    // Each pass waits up to five seconds. The loop ends once the request has
                    // finished, with or without a token, or after ten passes. The null-conditional
                    // checks below also cover the null that GetEzvizToken returns on failure.
                    int times = 0;
                    do
                    {
                        aTask.Wait(5000);
                        times++;
                        if (times >= 10)
                        {
                            break;
                        }
                    } while (!aTask.IsCompleted);

                    // Without a new token, including a request still running after the ten passes,
                    // AccessTokenStr keeps its earlier value, and that value is still handed to the
                    // SDK below.
                    if (aTask.IsCompleted && aTask.Result?.Data?.AccessToken != null)
                    {
                        (this.Device as EzvizDevice).AccessTokenStr = aTask.Result.Data.AccessToken;
                    }

                    else
                    {
                         BRAVANIALogger.Debug(this.Device.LogPrefix, "aTask.Result.Data.AccessToken == null");
                    }

                    // A zero return is taken as acceptance. LoginId is then the sum of the token's
                    // ASCII byte values: for example, the token "AB" gives 65 + 66 = 131.
                    if (EzvizNetSDKCS.OpenSDK_SetAccessToken((this.Device as EzvizDevice).AccessTokenStr) == 0)
                    {
                        (this.Device as EzvizDevice).LoginId = 0;
                        var bytes = Encoding.ASCII.GetBytes((this.Device as EzvizDevice).AccessTokenStr);
                        foreach (byte b in bytes)
                            (this.Device as EzvizDevice).LoginId += b;
                    }

                    // A rejected token leaves LoginId at -1, so the device goes Offline and
                    // Connect returns false. An empty accepted token sums to 0, which also counts
                    // as Offline.
                    this.Device.SetStatus((this.Device as EzvizDevice).LoginId > 0 ? DeviceStatus.Online : DeviceStatus.Offline);
                    if (this.Device.Status == DeviceStatus.Online)
                    {
                        if (CheckConnectivity())
                        {
                            (this.Device as EzvizDevice).SetConnLevel(ConnectivityLevel.CheckDevice);
                        }
                        else
                        {
                            (this.Device as EzvizDevice).SetConnLevel(ConnectivityLevel.Cloud);
                        }
                        isConnected = true;
                    }

                    (this.Device as EzvizDevice).AllocSession();
                }
                catch (Exception anException)
                {
                    // Exceptions from the wait, the SDK calls or the session allocation are
                    // logged, and Connect returns whatever value isConnected held at that point.
                    BRAVANIALogger.Debug((this.Device as EzvizDevice).LogPrefix, anException);
                }
            }
            else
            {
                isConnected = true;
            }

            return isConnected;
        }

        //
        // Summary:
        //     Disconnects the alarm. Must be implemented by each BRAVANIA.DeviceLib.SDKWrapper.
        //
        // Returns:
        //     True if the device was successfully disconnected. False otherwise.
        public override bool Disconnect()
        {
            bool success = true;

            // Only a device that has logged in has an allocation to close, so otherwise
            // disconnecting counts as success.
            if ((this.Device as EzvizDevice).LoginId != UNINITIALIZED)
            {
                success = (this.Device as EzvizDevice).CloseAllocation();
            }

            return success;
        }

        public override async Task<Tuple<long, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, string alarmUniqueID, string logPrefix, bool aWaitForVideo = false)
        {
            return null;
        }

        //
        // Summary:
        //     Get the device OSD time.
        //
        // Parameters:
        //   UTC_DST:
        //      Proper UTC & DST value to use per device given.
        //
        // Returns:
        //      DateTime Device OSD time..
        public override DateTime GetCurrentTimeFromSDK(bool UTC_DST = true)
        {
            // MinValue is returned when the device is not online. Once it is online, the fallback
            // becomes the local clock, which is kept when the stream won't open or the OSD read
            // fails.
            DateTime dateNow = DateTime.MinValue;

            if (this.Device.Status == DeviceStatus.Online)
            {
                try
                {
                    dateNow = DateTime.Now;

                    // The OSD time comes from a live stream, so a play session with no window
                    // handle is opened on channel 1 of the selected serial with the stored stream
                    // key. A negative return skips the read.
                    if (EzvizNetSDKCS.OpenSDK_StartRealPlayEx(this.Device.SessionIdStr,
                                        IntPtr.Zero,
                                        (this.Device as EzvizDevice).theSelectedSerialDevice,
                                        1,
                                        (this.Device as EzvizDevice).StreamKey) > -1)
                    {
                        try
                        {
                            EzvizNetSDKCS._STREAM_TIME stTime;

                            var result = EzvizNetSDKCS.OpenSDK_GetOSDTime
                                            (this.Device.SessionIdStr,
                                              out stTime);
                            
                            // The SDK time is only converted when the result is zero and the year
                            // and month are positive. Otherwise the local time set above stands.
                            if ((result == 0) && (stTime.iYear > 0 && stTime.iMonth > 0))
                            {
                                dateNow = new DateTime((int)stTime.iYear, (int)stTime.iMonth, (int)stTime.iDay, 
                                                       (int)stTime.iHour, (int)stTime.iMinute, (int)stTime.iSecond);
                            }
                        }
                        catch (Exception anException)
                        {
                            BRAVANIALogger.Debug(Device.LogPrefix, anException);
                        }

                        // Stopping runs in its own try, so the stream is closed even when the OSD
                        // read threw.
                        try
                        {
                            EzvizNetSDKCS.OpenSDK_StopRealPlayEx(this.Device.SessionIdStr);
                        }
                        catch (Exception anException)
                        {
                            BRAVANIALogger.Debug (Device.LogPrefix, anException);
                        }
                    }
                }
                catch (Exception anException)
                {
                    BRAVANIALogger.Debug(Device.LogPrefix, anException);
                }
            }

            return dateNow;
        }

        public override int GetDownloadProgress(long aDownloadId, DateTime startTime, DateTime endTime, string logPrefix, string alarmUniqueID = "")
        {
            return 0;
        }

        public override void LoadCloudToDictionary(string userAccCloud, string passAccCloud)
        {
        }

        public override bool LoginCloudDevice(IntPtr CloudHandle)
        {
            return false;
        }

        public override bool SearchDeviceDictionary(string userAccCloud, string address)
        {
            return false;
        }

        public override bool StopDownload(long aFileHandle, string filepath, string sender)
        {
            return false;
        }

        /// <summary>
        /// Passes the flag straight to GetCurrentTimeFromSDK and returns its result.
        /// </summary>
        public override DateTime GetCurrentTime(bool UTC_DST)
        {
            return GetCurrentTimeFromSDK(UTC_DST);
        }

        public override string GetErrorMessage(int errorCodeInt)
        {
            return string.Empty;
        }

        public override int NETDEV_GetLastError_Wrap(ref bool restartSDKs, string sender)
        {
            return 0;
        }
        #endregion
    }
}
