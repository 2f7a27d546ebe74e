/*
 * Maps SDK login ids back to device ids, using one concurrent dictionary keyed by native login
 * handle and another keyed by int login id. GetDeviceId picks the dictionary from the vendor. It
 * falls back to the sender when the login id is missing, zero or of the wrong type. When no id is
 * found, it builds a marked fallback text and logs it at info.
 */
using System;
using System.Collections.Concurrent;

namespace BRAVANIA.Common.Utils
{
    public static class DevicesIdsStore
    {
        public static ConcurrentDictionary<nint, string> UniviewIntPtr = new ConcurrentDictionary<nint, string>();
        public static ConcurrentDictionary<int, string> FendatorSmart = new ConcurrentDictionary<int, string>();

        /// <summary>
        /// Obtenemos la clave única del dispositivo a partir los loginId.
        /// El vendor nos ayuda a determinar el diccionario de búsqueda.
        /// Si no lo encontramos controlamos y añadimos un guid
        /// </summary>
        public static string GetDeviceId(string sender, object? loginId, DeviceVendorEnum deviceVendor, bool isLogPrefix = true, string? alarmUniqueId = null)
        {
            // The returned text is one of four things: the stored id, the sender, the sender
            // annotated with a differing stored id, or an unknown-id text.
            string correctDeviceIdFixed;
            switch (deviceVendor)
            {
                case DeviceVendorEnum.UNIVIEW:

                    // A boxed int passed here fails the type test, so the sender is used instead.
                    if (loginId is nint
                        && (nint)loginId != IntPtr.Zero)
                    {
                        // A miss leaves the value null, which leads into the unknown-id branch
                        // below.
                        UniviewIntPtr.TryGetValue((nint)loginId, out correctDeviceIdFixed);

                    }
                    else
                    {
                        correctDeviceIdFixed = sender;
                    }
                    break;
                case DeviceVendorEnum.T_SASM:

                    if (loginId is int
                        && (int)loginId != 0)
                    {
                        FendatorSmart.TryGetValue((int)loginId, out correctDeviceIdFixed);
                    }
                    else
                    {
                        correctDeviceIdFixed = sender;
                    }
                    break;
                default:
                    correctDeviceIdFixed = sender;
                    break;
            }

            var correctDeviceId = correctDeviceIdFixed;

            // When the lookup differs from the sender and isLogPrefix is true, both are returned,
            // as in "cam1 (correct_device_id_fixed: cam2)".
            if (isLogPrefix && correctDeviceIdFixed != null && !correctDeviceIdFixed.Equals(sender))
            {
                correctDeviceId = $"{sender} (correct_device_id_fixed: {correctDeviceIdFixed})";
            }

            // Int login id 7 with no entry and no alarmUniqueId gives "device_id_unknown-7-" followed by a
            // new GUID, so every such call yields a different text. A handle prints in
            // hexadecimal. A login id of neither type leaves the text starting directly with "-"
            // and the GUID.
            if (String.IsNullOrEmpty(correctDeviceIdFixed))
            {
                if (loginId is nint)
                {
                    correctDeviceId = $"device_id_unknown-{((nint)loginId).ToString("X")}";
                }
                else if (loginId is int)
                {
                    correctDeviceId = $"device_id_unknown-{((int)loginId).ToString()}";
                }

                // A non-empty alarmUniqueId suppresses both the GUID suffix and the info log.
                if (String.IsNullOrEmpty(alarmUniqueId))
                {
                    correctDeviceId += "-" + Guid.NewGuid().ToString();
                    switch (deviceVendor)
                    {
                        case DeviceVendorEnum.UNIVIEW:
                            var univiewIntPtr = "";
                            if (loginId is nint) univiewIntPtr = ((nint)loginId).ToString("X");
                            BRAVANIA.BRAVANIALogger.Info("Uniview | " + correctDeviceId, $"lpUserID not found for {univiewIntPtr} :: Check 'NO CONTEMPLADA'");
                            break;

                        case DeviceVendorEnum.T_SASM:
                            var lUserID = "";
                            if (loginId is int) lUserID = ((int)loginId).ToString();
                            BRAVANIA.BRAVANIALogger.Info("FendatorSmart | " + correctDeviceId, $"lUserID not found for {lUserID} :: Check 'NO CONTEMPLADA'");
                            break;
                    }

                }

            }
            return correctDeviceId;

        }


    }
}
