/*
 * Wraps each device-library status code in a view-model object with a localised description for
 * display. The private constructor means the six static fields are the only instances, and Equals
 * and GetHashCode use only Code.
 */
using static BRAVANIA.DeviceLib.DeviceDataStructure;
using TorraTra.Properties;
using System.Collections.Generic;

namespace TorraTra.ViewModel;

public sealed class DeviceStatus
{
    /// <summary>
    /// The description is empty, so ToString shows no text for a healthy device.
    /// </summary>
    public static readonly DeviceStatus EVERYTHING_OK = new DeviceStatus(BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.EverythingOk, "");
    public static readonly DeviceStatus WRONG_CREDENTIALS = new DeviceStatus(BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.WrongCredentials, Resources.DeviceStatusWrongCredentials);
    public static readonly DeviceStatus ACCOUNT_BLOCKED = new DeviceStatus(BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.AccountBlocked, Resources.DeviceStatusAccountBlocked);
    public static readonly DeviceStatus DEVICE_OFFLINE = new DeviceStatus(BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.DeviceOffline, Resources.DeviceStatusOffline);
    public static readonly DeviceStatus MAX_USERS = new DeviceStatus(BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.MaximumUsers, Resources.DeviceStatusMaxUsers);
    public static readonly DeviceStatus UNKNOWN_DEVICE = new DeviceStatus(BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.UnknownDevice, Resources.DeviceStatusUnknown);

    /// <summary>
    /// Static initialisers run in textual order, so the fields above are set before this list is
    /// built and no entry is null.
    /// </summary>
    public static readonly List<DeviceStatus> Statuses = new List<DeviceStatus> {
        EVERYTHING_OK, WRONG_CREDENTIALS, ACCOUNT_BLOCKED, DEVICE_OFFLINE, MAX_USERS, UNKNOWN_DEVICE
    };

    public string Description { get; private set; }

    public BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus Code { get; private set; }

    private DeviceStatus(BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus aDeviceStatus, string aDescription)
    {
        Code = aDeviceStatus;
        Description = aDescription;
    }

    public override bool Equals(object anObject)
    {
        return anObject is DeviceStatus ds && Code == ds.Code;
    }

    public bool Equals(DeviceStatus anObject)
    {
        // A null argument returns false instead of throwing.
        return anObject != null && Code == anObject.Code;
    }

    public override string ToString()
    {
        return Description;
    }

    public override int GetHashCode()
    {
        // The enum's integer value is the hash, which agrees with Equals comparing only Code.
        return (int)Code;
    }
}
