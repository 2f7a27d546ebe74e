/*
 * Defines deployment environments and device vendors with fixed numeric values; three vendor
 * members carry Description attributes whose display names differ from the identifier.
 */
using System.ComponentModel;

namespace BRAVANIA
{
    public enum AppEnvironment
    {
        DEV = 0,
        UAT = 1,
        PROD = 2,
        Debug = DEV,
    }
}

namespace BRAVANIA.Common.Utils
{
    public enum DeviceVendorEnum
    {
        UNKNOWN = 0,
        FENDATOR = 1,
        XSECURITY = 2,
        EZVIZ = 3,
        [Description("Uniview")]
        UNIVIEW = 4,
        XTRALIS = 5,
        [Description("FendatorSmart")]
        T_SASM = 6,
        [Description("Hikvision")]
        HIKVISION = 7,
    }

}
