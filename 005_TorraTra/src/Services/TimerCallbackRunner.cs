/*
 * Runs a timer callback and never lets its exception out. Ignore discards the exception silently,
 * LogWarning writes a status warning with only ex.Message, and any other policy logs an error with
 * the full exception.
 */
using System;
using BRAVANIA;
using TorraTra.Services.Abstractions;

namespace TorraTra.Services
{
    /// <summary>
    /// Executes a timer callback and applies a consistent error policy.
    /// Timer SetTimerCallback remains in the host; this centralizes try/catch and logging.
    /// </summary>
    public static class TimerCallbackRunner
    {
        /// <param name="errorMessage">Optional message; defaults to a short description.</param>
        public static void Run(
            string timerName,
            Action callback,
            TimerErrorPolicy errorPolicy = TimerErrorPolicy.LogError,
            string? errorMessage = null)
        {
            try
            {
                callback?.Invoke();
            }
            catch (Exception ex)
            {
                if (errorPolicy == TimerErrorPolicy.Ignore)
                    return;

                // A null errorMessage becomes the default text plus the timer name, for example
                // "Timer callback failed: Ping".
                string message = errorMessage ?? $"Timer callback failed: {timerName}";

                if (errorPolicy == TimerErrorPolicy.LogWarning)
                {
                    BRAVANIALogger.WarningStatus(timerName, $"{message} :: {ex.Message}");
                    return;
                }

                BRAVANIALogger.Error(timerName, message, ex);
            }
        }
    }
}
