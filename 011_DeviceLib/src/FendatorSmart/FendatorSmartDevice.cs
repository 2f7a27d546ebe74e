/*
 * Device model for FendatorSmart (SASM) recorders: the 32-bit login handle of DeviceX32, which the
 * callback lookup reads, and the alarm channel SDKWrapperFendatorSmart.Arm opens (-1 while none is
 * open).
 */
namespace DeviceLib.FendatorSmart
{
    public class FendatorSmartDevice : DeviceX32
    {
        public int alarmChannelID = -1;

        public FendatorSmartDevice(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string aDeviceId)
            : base(anAddress, aPort, anUser, aPassword, aRtspPort)
        {
            DevVendor = DeviceVendor.T_SASM;
            DeviceId = aDeviceId;
        }
    }
}
