using System.IO;
using DeviceLib;
using DeviceLib.Ezviz;
using DeviceLib.FendatorSmart;
using DeviceLib.Uniview;
using System.Net;
using BRAVANIA.Common.Extensions;
using BRAVANIA.Common.Utils;
using static BRAVANIA.DeviceLib.DeviceDataStructure;
using BRAVANIA.Services.Interfaces;

namespace BRAVANIA.Services.Devices;
public class DeviceManager : IDeviceManager, IDisposable
{
    private bool disposedValue = false;

    public Dictionary<string, bool> AllowedBrands { get; set; } = new Dictionary<string, bool>();

    public DeviceManager()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        // Quita TLS 1.0 heredado previo
        ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Tls;

        // Asegura TLS 1.1 y 1.2 activos
        ServicePointManager.SecurityProtocol |=
            SecurityProtocolType.Tls11
            | SecurityProtocolType.Tls12;

        ServicePointManager.SecurityProtocol |=
            SecurityProtocolType.Tls11
            | SecurityProtocolType.Tls12;

        AllowedBrands.Clear();

        AllowedBrands.Add(Global.UNIVIEW_STRING, false);
        AllowedBrands.Add(Global.SAFIRESMART_STRING, false);
        AllowedBrands.Add(Global.EZVIZ_STRING, false);
        AllowedBrands.Add(Global.HIKVISION_STRING, false);
        AllowedBrands.Add(Global.DAHUA_STRING, false);
    }
    public void Init()
    {
        if (!Directory.Exists(Global.LOG_BASEDIR_SDK))
        {
            Directory.CreateDirectory(Global.LOG_BASEDIR_SDK);
        }

        if(AllowedBrands[Global.UNIVIEW_STRING])
        {
            try
            {
                UNVSDK.UNNetSDKCS.NETDEV_Init();
                UNVSDK.UNNetSDKCS.NETDEV_SetLogPath(Global.LOG_BASEDIR_SDK);
                UNVSDK.UNNetSDKCS.NETDEV_SetConnectTime(Global.SDKTimeoutSeconds, Global.SDKConnectionRetries);
                int receiveTimeout = ReadPositiveIntConfig("Rev_Timeout_Seconds", Global.SDKTimeoutSeconds);
                int fileReportTimeout = ReadPositiveIntConfig("FileReport_Timeout_Seconds", 60);
                UNVSDK.UNNetSDKCS.NETDEV_REV_TIMEOUT_S stTimeOut = new UNVSDK.UNNetSDKCS.NETDEV_REV_TIMEOUT_S { dwRevTimeOut = receiveTimeout, dwFileReportTimeOut = fileReportTimeout };
                UNVSDK.UNNetSDKCS.NETDEV_SetRevTimeOut(ref stTimeOut);
            }
            catch (Exception ex) 
            {
                BRAVANIALogger.Debug("DeviceManager | Init | Uniview", ex);
            }
        }

        if(AllowedBrands[Global.SAFIRESMART_STRING])
        {
            try
            {
                SASMSDK.SASMSDKCS.NET_SDK_Init();
                SASMSDK.SASMSDKCS.NET_SDK_SetNat2Addr("c2020.autonat.com", 7968);
                SASMSDK.SASMSDKCS.NET_SDK_SetLogToFile(true, Global.LOG_BASEDIR_SDK, false, 5);
            }
            catch(Exception ex)
            {
                BRAVANIALogger.Debug("DeviceManager | Init | FENDATOR SMART", ex);
            }
        }
    }
    private static int ReadPositiveIntConfig(string key, int fallback)
    {
        return int.TryParse(Global.GetGlobalConfig(key), out int value) && value > 0
            ? value : fallback;
    }
    public IDeviceLibServiceBase CreateDevice(string address, int port, string user, string password, int rtspPort, string deviceID, DeviceVendorEnum vendor = DeviceVendorEnum.UNKNOWN)
    {
        IDeviceLibServiceBase forced = new DeviceLibServiceUnknown(new UnknownDevice(address, port, user, password, rtspPort));
        HashSet<Task<IDeviceLibServiceBase>> brandTasks = new HashSet<Task<IDeviceLibServiceBase>>();
        IDeviceLibServiceBase lastAttempt = default;

        if (vendor == DeviceVendorEnum.UNKNOWN || vendor == DeviceVendorEnum.UNIVIEW)
        {
            if (AllowedBrands[Global.UNIVIEW_STRING])
            {
                Task<IDeviceLibServiceBase> taskUniview = TaskExtension.Run<IDeviceLibServiceBase>("UniviewDeviceCreation", () =>
                {
                    DeviceLibServiceUniview deviceUniview = new DeviceLibServiceUniview(
                        new UniviewDevice(address, port, user, password, rtspPort, deviceID));
                    deviceUniview.ConnectAndUpdateCounter();
                    return deviceUniview;
                });

                brandTasks.Add(taskUniview);
            }
        }

        if (vendor == DeviceVendorEnum.UNKNOWN || vendor == DeviceVendorEnum.HIKVISION || vendor == DeviceVendorEnum.FENDATOR)
        {
            if (AllowedBrands.ContainsKey(Global.HIKVISION_STRING) && AllowedBrands[Global.HIKVISION_STRING])
            {
                Task<IDeviceLibServiceBase> taskHikvision = TaskExtension.Run<IDeviceLibServiceBase>(Global.HIKVISION_STRING, () =>
                {
                    DeviceLibServiceHikvision deviceHikvision = new DeviceLibServiceHikvision(new DeviceLib.Hikvision.HikvisionDevice(address, port, user, password, rtspPort, deviceID));
                    deviceHikvision.Connect(null, null);
                    return deviceHikvision;
                });

                brandTasks.Add(taskHikvision);
            }
        }

        if (vendor == DeviceVendorEnum.UNKNOWN || vendor == DeviceVendorEnum.T_SASM)
        {
            if (AllowedBrands[Global.SAFIRESMART_STRING])
            {
                Task<IDeviceLibServiceBase> taskFendatorSmart = TaskExtension.Run<IDeviceLibServiceBase>("FendatorSmartDeviceCreation", () =>
                {
                    DeviceLibServiceFendatorSmart deviceFendatorSmart = new DeviceLibServiceFendatorSmart(
                        new FendatorSmartDevice(address, port, user, password, rtspPort, deviceID));
                    deviceFendatorSmart.ConnectAndUpdateCounter();
                    return deviceFendatorSmart;
                });

                brandTasks.Add(taskFendatorSmart);
            }
        }

        while (brandTasks.Count > 0)
        {
            Task<IDeviceLibServiceBase> firstCompleted = Task.WhenAny(brandTasks).Result;

            try
            {
                IDeviceLibServiceBase attempt = firstCompleted.Result;
                brandTasks.Remove(firstCompleted);

                if (SDKFounded(attempt))
                {
                    return attempt;
                }

                lastAttempt = attempt;
            }
            catch
            {
                brandTasks.Remove(firstCompleted);
            }
        }

        if (lastAttempt?.Device != null)
        {
            lastAttempt.Device.SetConnLevel(ConnectivityLevel.None);
        }

        return lastAttempt ?? forced;
    }

    public IDeviceLibServiceBase CreateDevice(string appKey, string secretKey)
    {
        DeviceLibServiceEzviz sDevice = new DeviceLibServiceEzviz(new EzvizDevice());
        sDevice.Connect(appKey, secretKey);
        return sDevice;
    }

    public IDeviceLibServiceBase CreateDevice(string aSerial, string anAccessTokenStr, string aSessionIdStr, string deviceId, string appKey, string secretKey)
    {
        DeviceLibServiceEzviz sDevice = new DeviceLibServiceEzviz(new EzvizDevice(aSerial, anAccessTokenStr, aSessionIdStr, deviceId));
        sDevice.ConnectAndUpdateCounter(appKey, secretKey);
        return sDevice;
    }

    private bool SDKFounded(IDeviceLibServiceBase device)
    {
        return (device.Device.Status != DeviceStatus.VendorNotSupported && device.Device.Status != DeviceStatus.AuthFailed);
    }

    public void UninitializeSDKs()
    {
        TaskExtension.Run("UninitializeUNNetSDKCS", () =>
        {
            UninitializeDHClient();
            UninitializeHCNetSDK();
            UninitializeUNNetSDKCS();
            UninitializeSASMSDKCS();
            UninitializeEzvizNetSDKCS();
        });

    }

    private void UninitializeDHClient()
    {
        try
        {
            if (AllowedBrands[Global.DAHUA_STRING])
            {
                DHNetSDK.DHClient.DHCleanup();
            }
        }
        catch (Exception ex)
        {
            BRAVANIALogger.Debug("UninitializeDHClient", ex);
        }
    }

    private void UninitializeHCNetSDK()
    {
        try
        {
            if (AllowedBrands[Global.HIKVISION_STRING])
            {
                HCNetSDK.HCNetSDK.NET_DVR_Cleanup();
            }
        }
        catch (Exception ex)
        {
            BRAVANIALogger.Debug("UninitializeHCNetSDK", ex);
        }
    }

    private void UninitializeUNNetSDKCS()
    {
        try
        {
            if (AllowedBrands[Global.UNIVIEW_STRING])
            {
                UNVSDK.UNNetSDKCS.NETDEV_Cleanup();
            }
        }
        catch (Exception ex)
        {
            BRAVANIALogger.Debug("UninitializeUNNetSDKCS", ex);
        }
    }

    private void UninitializeSASMSDKCS()
    {
        try
        {
            if (AllowedBrands[Global.SAFIRESMART_STRING])
            {
                SASMSDK.SASMSDKCS.NET_SDK_Cleanup();
            }
        }
        catch (Exception ex)
        { 
            BRAVANIALogger.Debug("UninitializeSASMSDKCS", ex);
        }
    }

    private void UninitializeEzvizNetSDKCS()
    {
        try
        {
            if (AllowedBrands[Global.EZVIZ_STRING])
            {
                HKNetSDKCS.EzvizNetSDKCS.OpenSDK_Logout();
                HKNetSDKCS.EzvizNetSDKCS.OpenSDK_FiniLib();
            }
        }
        catch (Exception ex)
        {
            BRAVANIALogger.Debug("UninitializeHKNetSDKCS", ex);
        }
    }
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            disposedValue = true;
        }
    }

    public void Dispose()
    {
        // No cambie este código. Coloque el código de limpieza en el método "Dispose(bool disposing)".
        Dispose(disposing: true);
    }
}
