using DeviceLib.Ezviz;

namespace BRAVANIA.Services.Interfaces;
public interface IDeviceLibServiceEzviz
{
    List<EzvizDeviceInfo> GetEzvizDevices();
}
