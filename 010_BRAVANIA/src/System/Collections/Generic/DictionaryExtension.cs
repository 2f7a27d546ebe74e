/*
 * String-to-string dictionary helpers that do nothing when the dictionary is null or the key is
 * null, empty or whitespace, instead of throwing.
 */
namespace System.Collections.Generic
{
    public static class DictionaryExtension
    {
        /// <summary>
        /// An existing key keeps its current value and the new one is dropped.
        /// </summary>
        public static void TryAdd(this Dictionary<string, string> keyValues, string key, string value)
        {
            if (keyValues == null || String.IsNullOrWhiteSpace(key)) return;

            if (!keyValues.ContainsKey(key))
            {
                keyValues.Add(key, value);
            }

        }

        /// <summary>
        /// Overwrites an existing key or adds a new one, so after repeated calls the last value is
        /// kept.
        /// </summary>
        public static void AddOrUpdate(this Dictionary<string, string> keyValues, string key, string value)
        {
            if (keyValues == null || String.IsNullOrWhiteSpace(key)) return;

            if (keyValues.ContainsKey(key))
                keyValues[key] = value;
            else
                keyValues.Add(key, value);

        }
    }
}
