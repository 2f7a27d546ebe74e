/*
 * Runs asynchronous jobs under a fixed cap on how many run at once, and drops extra work instead
 * of queueing it. A caller gets its job's result, or the fallback value when every slot is busy or
 * the job throws.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DeviceLib.Utils {
    public class AsyncTaskQueue: IDisposable {
        private readonly SemaphoreSlim _concurrencySemaphore;
        public AsyncTaskQueue(int maxConcurrentTasks = 3) {
            // A cap below 1 would make every call fall back, so it is rejected.
            if (maxConcurrentTasks < 1) throw new ArgumentOutOfRangeException(nameof(maxConcurrentTasks), "Must be at least 1.");
            _concurrencySemaphore = new SemaphoreSlim(maxConcurrentTasks);
        }
        public async Task<T> EnqueueOrIgnoreAsync<T>(string alarmUniqueID, string deviceVendor, string deviceID, string sender, Func<Task<T>> taskFunc, T fallbackValue) {
            // A zero timeout never waits: with the default cap of 3, a fourth call made while
            // three jobs run returns fallbackValue at once.
            if (await _concurrencySemaphore.WaitAsync(0)) {
                try {
                    return await taskFunc();
                } catch (Exception e) {
                    BRAVANIA.BRAVANIALogger.Debug($"{deviceVendor} | {deviceID}", $"AsyncTaskQueue: download queue full '{sender}' | {BRAVANIA.Global.UUID_STRING}: {alarmUniqueID}",e);
                    return fallbackValue;
                } finally {
                    // The slot is freed on success and failure alike.
                    _concurrencySemaphore.Release();
                }
            }

            BRAVANIA.BRAVANIALogger.WarningStatus($"{deviceVendor} | {deviceID}", $"AsyncTaskQueue: Cola saturada para '{sender}' | {BRAVANIA.Global.UUID_STRING}: {alarmUniqueID}");
            return fallbackValue;
        }


        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Virtual method to dispose internal fields
        /// </summary>
        /// <param name="disposing">True if invoked from within the class</param>
        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                disposedValue = true;
            }
        }
        public void Dispose() {
            Dispose(true);
        }
        #endregion
    }
}
