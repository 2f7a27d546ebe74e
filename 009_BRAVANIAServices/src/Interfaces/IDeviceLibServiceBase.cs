using DeviceLib;
using DeviceLib.Interfaces;

namespace BRAVANIA.Services.Interfaces;
public interface IDeviceLibServiceBase : IDisposable, IDeviceOperations
{
    bool ConnectAndUpdateCounter(string? appKey = null, string? secretKey = null);
    bool SetAllCallbacks(SASMSDK.SASMSDKCS.NET_MESSAGE_CALLBACK_EX alarmCallback, SASMSDK.SASMSDKCS.EXCEPTION_CALLBACK exceptionCallback);
    bool SetAllCallbacks(UNVSDK.UNNetSDKCS.NETDEV_AlarmMessCallBack_PF_V30 alarmCallback, UNVSDK.UNNetSDKCS.NETDEV_ExceptionCallBack_PF exceptionCallback, UNVSDK.UNNetSDKCS.NETDEV_StructAlarmMessCallBack_PF structAlarmCallback);
    bool DisconnectAndUpdateCounter();
}
