/*
 * Turns callbacks from the Uniview and Fendator Smart device kits into calls on the matching
 * monitored device. SetAllCallbacks hands this class's static handlers to a vendor service. Each
 * handler tags the event with a fresh GUID for log correlation, finds the Device through the
 * registry supplied by Initialize, and passes the event to a per-event vendor wrapper that is
 * disposed right after. Lookup matches the kit's login handle against each device, consults
 * DevicesIdsStore only for logging, and may fall back to the first online device of that vendor.
 * ManageCallbacksForDevice, called per device, re-registers handlers, runs the Uniview
 * alarm-silence check and keeps the OfflineSince stamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceLib;
using DeviceLib.FendatorSmart;
using DeviceLib.Uniview;
using TorraTra.ViewModel;
using BRAVANIA;
using BRAVANIA.Common.Utils;
using BRAVANIA.Services.Interfaces;

namespace TorraTra.Services
{
    /// <summary>
    /// Routes unmanaged SDK callbacks (C API) to the matching <see cref="DeviceViewModel"/> in the registry.
    /// </summary>
    public static class SdkCallbackDispatcher
    {
        /// <summary>
        /// Set once by Initialize. While it is null, Devices() yields an empty list, so every
        /// lookup returns null and no callback reaches a wrapper.
        /// </summary>
        private static IDeviceRegistry? registry;

        /// <summary>
        /// Composition-root hook that supplies the device registry. Must be called once during
        /// application startup before any callbacks are dispatched.
        /// </summary>
        public static void Initialize(IDeviceRegistry deviceRegistry)
            => registry = deviceRegistry ?? throw new ArgumentNullException(nameof(deviceRegistry));

        /// <summary>
        /// Picks the handler pair by the service's concrete type, and the vendor method's result is
        /// returned. Any other service type registers nothing and returns false, which
        /// ManageCallbacksForDevice treats as a failed registration.
        /// </summary>
        public static bool SetAllCallbacks(IDeviceLibServiceBase service)
        {
            if (service is BRAVANIA.Services.Devices.DeviceLibServiceUniview uniview)
                return uniview.SetAllCallbacks(
                    PerformAlarmCallbackUniview,
                    PerformExceptionCallBackUniview,
                    PerformStructAlarmCallbackUniview);
            if (service is BRAVANIA.Services.Devices.DeviceLibServiceFendatorSmart fendatorSmart)
                return fendatorSmart.SetAllCallbacks(
                    PerformAlarmCallbackFendatorSmart,
                    PerformExceptionCallbackFendatorSmart);
            return false;
        }

        private static IReadOnlyList<DeviceViewModel> Devices()
            => registry?.GetMonitoredDeviceViewModels() ?? Array.Empty<DeviceViewModel>();

        // ── Uniview callbacks ──

        private static void PerformStructAlarmCallbackUniview(
            IntPtr lpUserID,
            ref UNVSDK.UNNetSDKCS.NETDEV_STRUCT_ALARM_INFO_S pstAlarmInfo,
            ref UNVSDK.UNNetSDKCS.NETDEV_STRUCT_DATA_INFO_S pstAlarmData,
            IntPtr lpUserData)
        {
            // The catch keeps any exception from escaping back into the unmanaged kit that invoked
            // this handler; the other handlers follow the same pattern.
            try
            {
                string callbackId = Guid.NewGuid().ToString();
                Device? device = SearchUniviewDevice(lpUserID, callbackId, reportDeviceIdUnknown: true);
                // use using device
                if (device != null)
                    using (var univiewWrapper = new DeviceLib.Uniview.SDKWrapperUniview(device))
                        univiewWrapper.PerformStructAlarmCallback(lpUserID, ref pstAlarmInfo, ref pstAlarmData, callbackId);
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Error("Uniview", $"PerformStructAlarmCallbackUniview Exception device_id: {lpUserID:X}", ex);
            }
        }

        /// <summary>
        /// Alarm types checked only for report type 0. A match turns off the online-device fallback
        /// in SearchUniviewDevice, so such an event is handled only when its handle matches a
        /// device exactly.
        /// </summary>
        private static readonly List<int> ignoredEvents = new()
        {
            // Eventos de perdida de comunicacion que no se pueden filtrar por config -> se ignoran
            410, // SDK Version 202410: 410 = alarmar cuando se Inicia BRAVANIA y los DVR están apagados (no me interesa la alarma).
            1421,
            1422,
            401
        };

        private static void PerformAlarmCallbackUniview(
            IntPtr lpUserID,
            ref UNVSDK.UNNetSDKCS.NETDEV_REPORT_INFO_S pstReportInfo,
            IntPtr lpBuf,
            int dwBufLen,
            IntPtr lpUserData)
        {
            try
            {
                // The same GUID goes to the lookup and to the wrapper, so their log lines for this
                // one event can be matched.
                string callbackId = Guid.NewGuid().ToString();
                bool isIgnoredEvent = false;

                // Only report type 0 reads stAlarmInfo.dwAlarmType. For any other report type the
                // flag stays false and the fallback stays allowed.
                if (pstReportInfo.dwReportType == 0)
                    isIgnoredEvent = ignoredEvents.Contains(pstReportInfo.stAlarmInfo.dwAlarmType);

                // Example: dwReportType 0 with dwAlarmType 1421 gives reportDeviceIdUnknown false.
                // Any alarm type outside the list, or a nonzero report type, gives true.
                Device? device = SearchUniviewDevice(lpUserID, callbackId, reportDeviceIdUnknown: !isIgnoredEvent);

                if (device != null)
                    using (var univiewWrapper = new DeviceLib.Uniview.SDKWrapperUniview(device))
                        univiewWrapper.PerformAlarmCallback_v30(lpUserID, ref pstReportInfo, lpBuf, dwBufLen, lpUserData, callbackId);
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Error("Uniview", $"PerformAlarmCallbackUniview Error en el callback de alarma Uniview device_id: {lpUserID:X}", ex);
            }
        }

        private static void PerformExceptionCallBackUniview(IntPtr lpUserID, int dwType, IntPtr lpExpHandle, IntPtr lpUserData)
        {
            try
            {
                // Here the GUID appears only in the lookup's log lines; the wrapper call does not
                // receive it.
                string callbackId = Guid.NewGuid().ToString();
                Device? device = SearchUniviewDevice(lpUserID, callbackId, reportDeviceIdUnknown: true);

                // use using device
                if (device != null)
                {
                    using (var univiewWrapper = new DeviceLib.Uniview.SDKWrapperUniview(device))
                        univiewWrapper.PerformExceptionCallBack(lpUserID, dwType, lpExpHandle, lpUserData);
                }
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Error("Uniview", $"PerformExceptionCallBackUniview Error en el callback de excepción Uniview.", ex);
            }
        }

        /// <summary>
        /// Returns the Uniview device whose theDevHandle equals the kit's handle. If none matches
        /// and reportDeviceIdUnknown is true, it returns the first online Uniview device instead
        /// and logs it; otherwise it returns null. A device that is returned while the handle has
        /// no dictionary entry is still used, and that case is only logged. Any exception is logged
        /// at debug level and yields null.
        /// </summary>
        private static Device? SearchUniviewDevice(IntPtr lpUserID, string uuid, bool reportDeviceIdUnknown)
        {
            try
            {
                // Validar que devices no sea null o esté vacío
                IReadOnlyList<DeviceViewModel> devices = Devices();
                // No device is returned while the registry is empty or while any device's
                // RestartSDKs() returns true, so callbacks arriving then are not passed on.
                if (devices.Count == 0 || devices.Any(x => x?.RestartSDKs() == true))
                {
                    return null;
                }

                // The entry from the shared handle-to-id dictionary, or null when the handle has
                // no entry. It never decides the result.
                var deviceLibIdFromCallback = DevicesIdsStore.UniviewIntPtr.ContainsKey(lpUserID) ? DevicesIdsStore.UniviewIntPtr[lpUserID] : null;
                // If two devices share a handle, the first one in registry order wins.
                var deviceFromCallback = devices
                            .Where(x => x?.deviceLibService?.Device != null && x.DeviceVendor?.VendorEnum == DeviceVendorEnum.UNIVIEW)
                            .Where(x => x?.deviceLibService?.Device is UniviewDevice device && device.theDevHandle == lpUserID)
                            .FirstOrDefault()?
                            .deviceLibService?.Device;

                // A mismatch is logged only when both the dictionary id and the matched device id
                // are present.
                if (deviceLibIdFromCallback != null && deviceFromCallback?.DeviceId != null && !deviceLibIdFromCallback.Equals(deviceFromCallback.DeviceId))
                {
                    string msgevent = "SearchUniviewDevice | deviceFromCallback_not_equals";
                    BRAVANIALogger.Info(msgevent, $" lpUserID {lpUserID:X} :: DevideId => diccionario {deviceLibIdFromCallback} != callback {deviceFromCallback?.DeviceId} | {Global.UUID_STRING}: {uuid}");
                }

                // Registro de eventos no mapeados sólo si no el tipo informado de evento.
                if (reportDeviceIdUnknown && deviceFromCallback == null)
                {
                    // Fallback is the first online Uniview device in registry order, whatever its
                    // handle. The log line records both the searched handle and the substituted
                    // one.
                    Device? onlineDevice = devices
                    .Where(x => x?.deviceLibService?.Device != null && x.DeviceVendor?.VendorEnum == DeviceVendorEnum.UNIVIEW)
                    .Where(x => x.deviceLibService?.Device?.IsOnline == true)
                    .FirstOrDefault()?
                    .deviceLibService?.Device;

                    if (onlineDevice != null)
                    {
                        BRAVANIALogger.Info("SearchUniviewDevice | deviceFromCallback_not_found_in_devices", $" buscando device_HEXA: {lpUserID:X}. Utilizando device_HEXA: {((UniviewDevice)onlineDevice).theDevHandle:X} | {Global.UUID_STRING}: {uuid}");
                        deviceFromCallback = onlineDevice;
                    }
                }

                // Un dispositivo UNIVIEW ONLINE debería estar en el diccionario; advertir si no lo está
                if (reportDeviceIdUnknown && deviceLibIdFromCallback == null && deviceFromCallback != null)
                    BRAVANIALogger.Info("SearchUniviewDevice | deviceFromCallback_not_found_in_dictionary", $" buscando device_HEXA: {lpUserID:X}. Utilizando device_HEXA: {((UniviewDevice)deviceFromCallback).theDevHandle:X} | {Global.UUID_STRING}: {uuid}");

                // Se usa el LPUserID para obtener el objeto device
                return deviceFromCallback;
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Debug("SearchUniviewDevice", "Exception", ex);
            }
            return null;
        }

        // ── Fendator Smart callbacks ──

        private static void PerformAlarmCallbackFendatorSmart(int lCommand, int lUserID, IntPtr pBuf, uint dwBufLen, IntPtr pUser)
        {
            try
            {
                // Format "N" gives 32 hex digits without hyphens. The id is passed only to the
                // lookup's log lines.
                var correlationId = Guid.NewGuid().ToString("N");
                Device? device = SearchFendatorSmartDevice(lUserID, correlationId);
                // use using device
                if (device != null)
                    using (var fendatorSmartWrapper = new DeviceLib.FendatorSmart.SDKWrapperFendatorSmart(device))
                        fendatorSmartWrapper.PerformAlarmCallback(lCommand, lUserID, pBuf, dwBufLen, pUser);
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Error("PerformAlarmCallbackFendatorSmart", "Error en el callback de alarma Fendator Smart.", ex);
            }
        }

        /// <summary>
        /// Uses the same lookup and per-event wrapper as the alarm handler, and passes the kit's
        /// exception type and handle through unchanged.
        /// </summary>
        private static void PerformExceptionCallbackFendatorSmart(uint dwType, int lUserID, int lHandle, IntPtr pUser)
        {
            try
            {
                var correlationId = Guid.NewGuid().ToString("N");
                Device? device = SearchFendatorSmartDevice(lUserID, correlationId);
                // use using device
                if (device != null)
                    using (var fendatorSmartWrapper = new DeviceLib.FendatorSmart.SDKWrapperFendatorSmart(device))
                        fendatorSmartWrapper.PerformExceptionCallback(dwType, lUserID, lHandle, pUser);
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Error("PerformExceptionCallbackFendatorSmart", "Error en el callback de excepción Fendator Smart.", ex);
            }
        }

        /// <summary>
        /// Matches LoginId against the kit's user id among Fendator Smart devices. Unlike the Uniview
        /// search, it has no empty-registry or RestartSDKs guard and no flag to suppress the
        /// fallback. Whenever no LoginId matches, the first online Fendator Smart device is returned.
        /// The dictionary is again consulted only for logging.
        /// </summary>
        private static Device? SearchFendatorSmartDevice(int lUserID, string? correlationId)
        {
            try
            {
                var devices = Devices();
                // The correlation suffix is left out of the log lines when no id is supplied.
                var uuidPart = string.IsNullOrEmpty(correlationId) ? "" : $" | {Global.UUID_STRING}: {correlationId}";

                var deviceLibIdFromCallback = DevicesIdsStore.FendatorSmart.ContainsKey(lUserID) ? DevicesIdsStore.FendatorSmart[lUserID] : null;
                var deviceFromCallback = devices
                .Where(x => x?.deviceLibService?.Device != null && x.DeviceVendor?.VendorEnum == DeviceVendorEnum.T_SASM)
                .Where(x => x?.deviceLibService?.Device is FendatorSmartDevice device && device.LoginId == lUserID)
                .FirstOrDefault()?
                .deviceLibService?.Device;

                if (deviceLibIdFromCallback != null && deviceFromCallback?.DeviceId != null && !deviceLibIdFromCallback.Equals(deviceFromCallback.DeviceId))
                {
                    string msgevent = "SearchFendatorSmartDevice | deviceFromCallback_not_equals";
                    BRAVANIALogger.Info(msgevent, $" lpUserID {lUserID} :: DevideId => diccionario {deviceLibIdFromCallback} != callback {deviceFromCallback?.DeviceId}{uuidPart}");
                }

                if (deviceFromCallback == null)
                {
                    deviceFromCallback = devices
                    .Where(x => x?.deviceLibService?.Device != null && x.DeviceVendor?.VendorEnum == DeviceVendorEnum.T_SASM)
                    .Where(x => x.deviceLibService?.Device?.IsOnline == true)
                    .FirstOrDefault()?
                    .deviceLibService?.Device;

                    if (deviceFromCallback != null)
                        BRAVANIALogger.Info("SearchFendatorSmartDevice | deviceFromCallback_not_found_in_devices", $" buscando device_HEXA: {lUserID}. Utilizando device_HEXA: {((FendatorSmartDevice)deviceFromCallback).LoginId}{uuidPart}");
                }

                if (deviceLibIdFromCallback == null && deviceFromCallback != null)
                    BRAVANIALogger.Info("SearchFendatorSmartDevice | deviceFromCallback_not_found_in_dictionary", $" buscando device_HEXA: {lUserID}. Utilizando device_HEXA: {((FendatorSmartDevice)deviceFromCallback).LoginId}{uuidPart}");

                // Se usa el LPUserID para obtener el objeto device
                return deviceFromCallback;
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Debug("SearchFendatorSmartDevice", "Exception", ex);
            }
            return null;
        }

        /// <summary>
        /// If the device is online, registers the SDK callbacks for Fendator Smart or UNIVIEW when they are not registered yet.
        /// </summary>
        /// <returns>Returns "True" if device status is Online and callbacks are Set.</returns>
        public static bool ManageCallbacksForDevice(DeviceViewModel aCurrent)
        {
            // Without a vendor Device nothing can be registered, so the device counts as not
            // ready.
            var device = aCurrent.deviceLibService?.Device;
            if (device == null)
                return false;

            // IsP2P is taken from the view model on every call, before any status check.
            device.IsP2P = aCurrent.IsP2P;

            // if_Should_be_connected
            bool bIsOnline = device.Status == BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.ONLINE
                          && device.ConnLevel == BRAVANIA.DeviceLib.DeviceDataStructure.ConnectivityLevel.CONNECTIVITY_PING_OK;

            // SQS-registered devices do not depend on SDK callbacks — no re-registration here.
            if (device.IsSqsRegistered)
            {
                // SQS-registered devices skip both registration and the silence check. Online
                // clears OfflineSince, offline leaves it as it is, and the result is just the
                // online state.
                if (bIsOnline)
                    device.ClearOfflineSince();
                return bIsOnline;
            }

            // Alarm-silence watchdog (UNIVIEW): fuerza re-registro si el DVR está online pero las alarmas cesaron.
            int callbackSilenceRefreshMinutes = 0;
            // A missing or non-numeric setting leaves 0, which turns the silence check off.
            // Convert.ToInt32 of null also gives 0.
            try { callbackSilenceRefreshMinutes = Convert.ToInt32(Global.GetGlobalConfig("Callback_Silence_Refresh_Minutes")); } catch { }

            // The check runs only for online Uniview devices that have no re-registration already
            // pending.
            if (!device.PendingSdkCallbackRegistration && bIsOnline && callbackSilenceRefreshMinutes > 0 && device.DevVendor == DeviceLib.DeviceVendor.UNIVIEW)
            {
                DateTime lastAlarmUtc = device.LastAlarmCallbackUtc;
                // The value is truncated to whole minutes, so 29.9 minutes of silence counts as
                // 29.
                int minutesSilent = (int)(DateTime.UtcNow - lastAlarmUtc).TotalMinutes;

                // Example: with a setting of 30 and a last alarm 45 minutes ago, 45 >= 30, so the
                // flags below are reset. A MinValue stamp is skipped, so a device with no recorded
                // alarm is never forced by this check.
                if (lastAlarmUtc != DateTime.MinValue && minutesSilent >= callbackSilenceRefreshMinutes)
                {
                    BRAVANIALogger.WarningStatus(aCurrent.LogPrefix, $"[callback_alarm_silence] No alarms in {minutesSilent} minutes while ONLINE — forcing SDK callback re-registration");

                    // Clearing both registered flags and setting the pending flag makes
                    // bCanCallbackSet false below. That sends the device through SetAllCallbacks
                    // during this same call.
                    device.PendingSdkCallbackRegistration = true;
                    device.IsAlarmCallbackRegistered = false;
                    device.IsExceptionCallbackRegistered = false;
                }
            }

            // if_can_set_callbacks
            bool bCanCallbackSet = device.IsExceptionCallbackRegistered && device.IsAlarmCallbackRegistered && !device.PendingSdkCallbackRegistration;

            if (!bCanCallbackSet)
            {
                // The result replaces bCanCallbackSet, and a failure disconnects the device. This
                // method does not itself change the registered or pending flags after a successful
                // registration.
                bCanCallbackSet = SetAllCallbacks(aCurrent.deviceLibService);
                if (!bCanCallbackSet)
                    aCurrent.DisconnectDevice(false, true);
            }

            // Set OfflineSince
            if (bIsOnline && bCanCallbackSet)
            {
                // Online with handlers in place clears the offline stamp.
                device.ClearOfflineSince();
            }
            else if (bIsOnline && !bCanCallbackSet)
            {
                // Online but without handlers counts as offline. The stamp is written only while
                // unset, so it keeps the time of the first failed call instead of moving forward
                // on each call.
                if (device.IsOfflineStampUnset(device.OfflineSince))
                {
                    device.SetOffline(DateTime.UtcNow);
                    BRAVANIALogger.Debug(aCurrent.LogPrefix, $"set_OfflineSince: {device.OfflineSince} :: SdkCallbackDispatcher.ManageCallbacksForDevice");
                }
            }

            // True only when the device is online and its handlers are set. An offline device
            // returns false, and its OfflineSince is not touched here.
            return bIsOnline && bCanCallbackSet;
        }
    }
}
