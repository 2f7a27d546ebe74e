/*
 * Gives Device a long login handle where -1 means no session and any other value, including 0,
 * makes IsLoginOK true; outside subclasses it changes only through SetLoginId or
 * SetUnitializedLoginId.
 */
using BRAVANIA.DeviceLib;

namespace DeviceLib;

// ReSharper disable once IdentifierTypo
public abstract class DeviceX64 : Device
{
    public long LoginId { get; protected set; } = DeviceDataStructure.UNINITIALIZEDx64;

    public DeviceX64() : base()
    {
    }

    public DeviceX64(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort) : base(anAddress, aPort, anUser, aPassword, aRtspPort)
    {
    }

    public override void SetUnitializedLoginId()
    {
        LoginId = DeviceDataStructure.UNINITIALIZEDx64;
    }

    public override bool IsLoginOK => (LoginId != DeviceDataStructure.UNINITIALIZEDx64);

    /// <summary>
    /// Storing -1 here makes IsLoginOK false again.
    /// </summary>
    public void SetLoginId(long loginId)
    {
        LoginId = loginId;
    }
}
