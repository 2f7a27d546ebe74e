/*
 * Overloads of AddOrUpdate for dictionaries keyed by native handle or by int. They always store
 * the new string, and they log the old and new values at info level whenever the key already
 * exists. Callers write keyValues.AddOrUpdate(key, value). The three-argument call inside each
 * overload binds to the ConcurrentDictionary instance method, so it does not recurse.
 */
using System.Collections.Concurrent;

namespace System.Collections.Concurrent
{
    public static class ConcurrentDictionaryExtension
    {
        /// <summary>
        /// Forzamos que se actualice mediante nuevo valor. Problema para el control de desconexiones.
        /// </summary>
        public static void AddOrUpdate(this ConcurrentDictionary<nint, string> keyValues, nint key, string value)
        {
            if (keyValues == null) return;

            if (keyValues.TryGetValue(key, out var oldValue))
            {
                // Handle keys print in hexadecimal, so a key of 6699 shows as 1A2B.
                BRAVANIA.BRAVANIALogger.Info($"Dictionary update", $"key: {key.ToString("X")} :: oldvalue: {oldValue} :: newValue {value}");
            }

            keyValues.AddOrUpdate(key, value, (a, currentValue) =>
            {
                return value;
            });
        }

        /// <summary>
        /// Forzamos que se actualice mediante nuevo valor. Problema para el control de desconexiones.
        /// </summary>
        public static void AddOrUpdate(this ConcurrentDictionary<int, string> keyValues, int key, string value)
        {
            if (keyValues == null) return;

            if (keyValues.TryGetValue(key, out var oldValue))
            {
                BRAVANIA.BRAVANIALogger.Info($"Dictionary update", $"key: {key.ToString()} :: oldvalue: {oldValue} :: newValue {value}");

            }

            keyValues.AddOrUpdate(key, value, (a, currentValue) =>
            {
                return value;
            });
        }

    }
}
