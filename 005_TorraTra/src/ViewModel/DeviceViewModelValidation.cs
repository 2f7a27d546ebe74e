/*
 * Extension methods that vet a DeviceViewModel. IsValid requires all text fields to be non-blank
 * and both ports to be non-negative. It can optionally log a warning that lists the fields but
 * reports only whether the password is blank. CheckDuplicity reports whether another listed device
 * shares the DeviceID, or shares the name, address and port.
 */
using BRAVANIA;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorraTra.ViewModel
{
    public static class DeviceViewModelValidation
    {
        public static bool IsValid(this DeviceViewModel deviceVM, bool showMessage)
        {
            // Port 0 passes the > -1 test, while Port 554 with RTSPPort -1 fails.
            bool _isDeviceValid = deviceVM != null
                && !string.IsNullOrWhiteSpace(deviceVM.FriendlyName)
                && !string.IsNullOrWhiteSpace(deviceVM.DeviceID)
                && !string.IsNullOrWhiteSpace(deviceVM.IPAddr) && deviceVM.Port > -1 && deviceVM.RTSPPort > -1
                && !string.IsNullOrWhiteSpace(deviceVM.Username) && !string.IsNullOrWhiteSpace(deviceVM.Password);
            if (showMessage && _isDeviceValid == false)
            {
                // A null deviceVM also reaches this branch, so the ?. operators keep the log line
                // from throwing. The password value itself is never written.
                bool isPasswordEmpty = string.IsNullOrWhiteSpace(deviceVM?.Password);
                BRAVANIALogger.WarningStatus(
                    "[DEVICE_NOT_VALID]",
                    $"FriendlyName \"{deviceVM?.FriendlyName}\" :: DeviceID \"{deviceVM?.DeviceID}\" :: IPAddr \"{deviceVM?.IPAddr}\" :: Port \"{deviceVM?.Port}\" :: RTSPPort \"{deviceVM?.RTSPPort}\" :: Username \"{deviceVM?.Username}\" :: PasswordIsNull \"{isPasswordEmpty}\"");
            }
            return _isDeviceValid;
        }

        public static bool CheckDuplicity(
            this DeviceViewModel deviceVM,
            IEnumerable<DeviceViewModel> existingDevices)
        {
            if (deviceVM == null || existingDevices == null)
                return false;

            // An IDDevice of 0 is checked against every entry. A nonzero IDDevice skips entries
            // with the same IDDevice, so an edited device never matches its own saved copy. Text
            // matches ignore case: "Cam1" and "cam1" with equal IPAddr and Port 80 match, but with
            // Port 81 they don't.
            return existingDevices.Any(existing =>
            (deviceVM.IDDevice == 0 || deviceVM.IDDevice != existing.IDDevice) &&
            ((!string.IsNullOrWhiteSpace(deviceVM.DeviceID) &&
            deviceVM.DeviceID.Equals(existing.DeviceID, StringComparison.OrdinalIgnoreCase))
            ||
            (!string.IsNullOrWhiteSpace(deviceVM.FriendlyName) &&
            !string.IsNullOrWhiteSpace(deviceVM.IPAddr) &&
            deviceVM.FriendlyName.Equals(existing.FriendlyName, StringComparison.OrdinalIgnoreCase) &&
            deviceVM.IPAddr.Equals(existing.IPAddr, StringComparison.OrdinalIgnoreCase) &&
            deviceVM.Port == existing.Port)));
        }

    }
}
