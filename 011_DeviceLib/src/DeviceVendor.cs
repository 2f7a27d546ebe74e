/*
 * Defines a fixed set of vendor instances, each with a numeric id, a display string and an enum
 * value. Equality and hash code use only the numeric id, so the public parameterless constructor
 * yields a new object that is equal to UNKNOWN though not the same reference. Device reads
 * VendorEnum when building event arguments and ToString for log prefixes.
 */
using System;
using System.Collections.Generic;
using BRAVANIA.Common.Utils;

namespace DeviceLib;

/// <summary>
/// Summary description for DeviceVendor.
/// The Flyweight class for all the unique vendors in BRAVANIA/EZIIP.
/// 
/// There will only ever be one unique instance of each
/// vendor. This avoids multiple instances. This won’t affect
/// the way the client works with the classes.
/// </summary>
public sealed class DeviceVendor
{
    /// <summary>
    /// Static fields initialize in text order; UNKNOWN comes first and Vendors last, so the list
    /// holds no null entries.
    /// </summary>
    public static readonly DeviceVendor UNKNOWN =
        new DeviceVendor(-1, BRAVANIA.Global.UNKNOWN_STRING, DeviceVendorEnum.UNKNOWN);
    public static readonly DeviceVendor FENDATOR = 
        new DeviceVendor(0, BRAVANIA.Global.HIKVISION_STRING, DeviceVendorEnum.FENDATOR);
    public static readonly DeviceVendor XSECURITY =
        new DeviceVendor(1, BRAVANIA.Global.DAHUA_STRING, DeviceVendorEnum.XSECURITY);
    public static readonly DeviceVendor EZVIZ =
        new DeviceVendor(2, BRAVANIA.Global.EZVIZ_STRING, DeviceVendorEnum.EZVIZ);
    public static readonly DeviceVendor UNIVIEW =
        new DeviceVendor(3, BRAVANIA.Global.UNIVIEW_STRING, DeviceVendorEnum.UNIVIEW);
    /// <summary>
    /// T_SASM and HIKVISION share id 5 and the same string, so Equals treats them as one vendor and
    /// they hash alike; only VendorEnum tells them apart.
    /// </summary>
    public static readonly DeviceVendor T_SASM =
        new DeviceVendor(5, BRAVANIA.Global.SAFIRESMART_STRING, DeviceVendorEnum.T_SASM);
    public static readonly DeviceVendor HIKVISION =
        new DeviceVendor(5, BRAVANIA.Global.SAFIRESMART_STRING, DeviceVendorEnum.HIKVISION);

    /// <summary>
    /// A search by Equals for id 5 stops at T_SASM, which comes before HIKVISION.
    /// </summary>
    public static readonly List<DeviceVendor> Vendors =
        [
            UNKNOWN,
            FENDATOR,
            XSECURITY,
            EZVIZ,
            UNIVIEW,
            T_SASM,
            HIKVISION
        ];

    private string vendorString; // string representation of the vendor.
    private int vendor; // for speed we use int internally

    public DeviceVendorEnum VendorEnum;

    /*
     * Public Facing Methods go below here..
     */

    /// <summary>
    /// Constructor takes and int for speed. Make this private so outside code
    /// cant get at it. Force them to work with the static versions above.
    /// </summary>
    /// <param name="aVendorId"></param>
    /// <param name="aVendorString"></param>
    private DeviceVendor( int aVendorId, string aVendorString, DeviceVendorEnum vendorEnum )
    {
        vendor = aVendorId;
        vendorString = aVendorString;
        VendorEnum = vendorEnum;
    }

    /// <summary>
    /// Copies UNKNOWN's values rather than returning UNKNOWN itself.
    /// </summary>
    public DeviceVendor()
    {
        vendor = UNKNOWN.vendor;
        vendorString = UNKNOWN.vendorString;
        VendorEnum = UNKNOWN.VendorEnum;
    }

    public override bool Equals( object obj )
    {
        DeviceVendor that = obj as DeviceVendor;
        // Compares only the numeric id; the string and enum are ignored.
        return that != null && vendor == that.vendor;
    }

    public bool Equals( DeviceVendor obj )
    {
        return obj != null && vendor == obj.vendor;
    }

    public override string ToString()
    {
        return vendorString;
    }

    /// <summary>
    /// HashCode is used all over the place in the Hash map stuff
    /// so its important to override this when overriding Equals
    /// or you might get some weird behaviour.
    /// 
    /// In this example hash code is built by the type id.
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode()
    {
        // The id itself is the hash, consistent with Equals.
        return vendor;
    }
}
