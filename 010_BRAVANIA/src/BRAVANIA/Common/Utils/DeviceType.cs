// Device type numbers compared with Device.DevType (an int that SetDevType stores).
namespace BRAVANIA.Common.Utils
{
    public static class DeviceType
    {
        public const int UNIVIEW_NVR = 1;
    }
}
