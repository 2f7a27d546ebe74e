/*
 * Reads the Description attribute on a vendor enum member for display, falling back to the member
 * name.
 */
using System.ComponentModel;
using System.Reflection;

namespace BRAVANIA.Common.Utils
{
    public static class DeviceVendorEnumExtensions
    {
        /// <summary>
        /// Obtiene una descripción modificable sobre el enum
        /// </summary>
        public static string GetDescription(this DeviceVendorEnum deviceVendor)
        {
            FieldInfo? field = deviceVendor.GetType().GetField(deviceVendor.ToString());
            // A value with no named member, such as a cast integer, has no field and returns its
            // numeric text.
            if (field == null) return deviceVendor.ToString();

            DescriptionAttribute? attribute = field.GetCustomAttribute<DescriptionAttribute>();

            return attribute?.Description??deviceVendor.ToString();
        }

    }
}
