/*
 * Gives Device an int login handle where -1 means no session and IsLoginOK is true for any other
 * value, including 0; the public setter accepts any handle.
 */
using BRAVANIA.DeviceLib;

namespace DeviceLib;

// ReSharper disable once IdentifierTypo
public abstract class DeviceX32: Device
{
    public int LoginId { get; set; } = DeviceDataStructure.UNINITIALIZED;

    protected DeviceX32()
    {
    }

    public DeviceX32(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort) : base(anAddress, aPort, anUser, aPassword,  aRtspPort)
    {
    }

    public override void SetUnitializedLoginId()
    {
        LoginId = DeviceDataStructure.UNINITIALIZED;
    }

    public override bool IsLoginOK => (LoginId != DeviceDataStructure.UNINITIALIZED);
}
