/*
 * Returns the trimmed address up to its first underscore, so " ABC123_2 " gives "ABC123"; a blank
 * address gives an empty string.
 */
namespace BRAVANIA.Common.Utils;

public static class DeviceHelper
{
    public static string ExtractSerial(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
            return string.Empty;

        var trimmed = address.Trim();

        // Si contiene "_", extraemos lo que hay antes.
        var index = trimmed.IndexOf('_');
        if (index < 0)
            return trimmed;

        return trimmed.Substring(0, index);
    }
}
