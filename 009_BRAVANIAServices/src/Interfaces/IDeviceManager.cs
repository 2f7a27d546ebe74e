using DeviceLib.Ezviz;
using BRAVANIA.Common.Utils;

namespace BRAVANIA.Services.Interfaces;
public interface IDeviceManager : IDisposable
{
    Dictionary<string, bool> AllowedBrands { get; set; }
    void Init();
    void UninitializeSDKs();
    IDeviceLibServiceBase CreateDevice(string address, int port, string user, string password, int rtspPort, string deviceID, DeviceVendorEnum vendor = DeviceVendorEnum.UNKNOWN);
    IDeviceLibServiceBase CreateDevice(string appKey, string secretKey);
    IDeviceLibServiceBase CreateDevice(string aSerial, string anAccessTokenStr, string aSessionIdStr, string deviceId, string appKey, string secretKey);
}
