/*
 * Tracks which device ids have a live SDK session and publishes their count to
 * Global.DevicesConnected, which every log line shows. A concurrent dictionary serves as a set of
 * ids. Each call that actually adds or removes an id, and each change of the cap, republishes the
 * count. The count is clamped by a cap taken from the device list size and the configured maximum.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace BRAVANIA
{
    /// <summary>
    /// Sesiones SDK activas (una por dispositivo). Actualiza <see cref="Global.DevicesConnected"/>.
    /// </summary>
    public static class ConnectedDevicesRegistry
    {
        /// <summary>
        /// Used as a set: only the keys matter, and the byte value is always 0.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> s_registered = new();
        /// <summary>
        /// Starts at int.MaxValue, so until UpdatePublishCap runs the published count equals the
        /// registered count.
        /// </summary>
        private static int s_publishCap = int.MaxValue;

        public static int RegisteredSessionCount => s_registered.Count;

        /// <summary>
        /// Tras <see cref="DevicesManager.GetAllDevices"/> en background: aplica el cupo y vuelve a publicar con las sesiones ya registradas por red.
        /// </summary>
        public static void UpdatePublishCap(int deviceListCount, int maxDevicesFromConfig)
        {
            // With 12 listed devices and a configured maximum of 10, the cap is 10. A maximum of 0
            // or less means no limit and keeps 12, and a negative list count becomes 0.
            int n = Math.Max(0, deviceListCount);
            if (maxDevicesFromConfig > 0)
                n = Math.Min(n, maxDevicesFromConfig);

            Interlocked.Exchange(ref s_publishCap, n);
            Republish();
        }

        /// <summary>One SDK session started. Idempotent per device id.</summary>
        public static bool TryRegisterSession(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
                return false;

            // A duplicate id returns false without republishing.
            if (!s_registered.TryAdd(deviceId, 0))
                return false;

            Republish();
            return true;
        }

        /// <summary>One SDK session ended.</summary>
        public static bool TryUnregisterSession(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
                return false;

            if (!s_registered.TryRemove(deviceId, out _))
                return false;

            Republish();
            return true;
        }

        private static void Republish()
        {
            // Counting and publishing run under one lock, so a count read before a later change
            // cannot be published after that change's own count.
            lock (s_registered)
            {
                int reg = s_registered.Count;
                int cap = Volatile.Read(ref s_publishCap);
                // With 15 registered sessions and a cap of 10, the value 10 is published.
                Global.DevicesConnected = Math.Max(0, Math.Min(reg, cap));
            }
        }

        /// <summary>
        /// Registra los IDs indicados como online y retira las sesiones registradas que no están en la lista.
        /// </summary>
        public static void AlignConnectedDevices(System.Collections.Generic.IEnumerable<string> onlineDeviceIds)
        {
            // A null list changes nothing, while an empty list unregisters every session.
            if (onlineDeviceIds == null)
                return;

            var expected = new System.Collections.Generic.HashSet<string>(
                System.Linq.Enumerable.Where(onlineDeviceIds, id => !string.IsNullOrWhiteSpace(id)));

            foreach (var id in expected)
                TryRegisterSession(id);

            // Keys are copied first so removals don't run against the live enumeration.
            // Registration happens before removal, so ids present in both stay registered.
            foreach (var key in System.Linq.Enumerable.ToArray(s_registered.Keys))
            {
                if (!expected.Contains(key))
                    TryUnregisterSession(key);
            }
        }

        public static void Clear()
        {
            lock (s_registered)
            {
                s_registered.Clear();
                // The publish cap is left as it was.
                Global.DevicesConnected = 0;
            }
        }
    }
}
