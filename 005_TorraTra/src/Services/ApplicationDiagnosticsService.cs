/*
 * Scans the Windows Application and System event logs, newest entry first, for the most recent
 * crash of this program and the most recent shutdown record. Each one found is written to the
 * warning log as a single line. Both searches share one time window taken from the configured
 * minutes and stop at the first entry older than it. Failures are caught and logged, so the caller
 * never sees an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BRAVANIA;

namespace TorraTra.Services;

public static class ApplicationDiagnosticsService
{
    public static void LogLastCrashAndWindowsReboot()
    {
        try
        {
            // The window starts at now minus the configured minutes, so a value of 30 examines
            // only entries from the last half hour. A value that cannot be converted throws here
            // and is logged by the outer catch.
            var limitTime = DateTime.Now.AddMinutes(-Convert.ToInt32(Global.GetGlobalConfig("Timer_Crash_Logger_Minutes")));
            DateTime processStartTime;
            try
            {
                processStartTime = Process.GetCurrentProcess().StartTime;
            }
            catch
            {
                // If the start time can't be read, now is used instead, so any earlier crash entry
                // still counts as before this run.
                processStartTime = DateTime.Now;
            }

            var appCrash = FindLatestEvent("Application", entry =>
            {
                var isBeforeStart = entry.TimeGenerated < processStartTime;
                var isError = entry.EntryType == EventLogEntryType.Error;
                var isCrashSource = entry.Source == "Application Error" ||
                                   entry.Source == ".NET Runtime" ||
                                   entry.Source == "Application Hang";

                // A crash must predate this process, so an error logged by the current run is
                // never reported as the last crash.
                return isBeforeStart && isError && isCrashSource &&
                       (entry.Message?.Contains("BRAVANIA.TorraTra") ?? false);
            });
            if (appCrash != null)
            {
                BRAVANIALogger.WarningStatus("Log_CrashApp", "[LAST_APP_CRASH] " + FormatEntry(appCrash));
            }

            var rebootEventIds = new HashSet<int> { 6006, 6008 };

            var winEvent = FindLatestEvent("System", entry =>
            {
                var isShutdownSource = entry.Source == "EventLog" || entry.Source == "USER32";
                // Only the low 16 bits of InstanceId are the event ID, so higher bits set in
                // InstanceId don't stop a match on 6006 or 6008.
                var isShutdownEventId = rebootEventIds.Contains((int)(entry.InstanceId & 0xFFFF));

                return isShutdownSource && isShutdownEventId;
            });
            if (winEvent != null)
            {
                var eventId = (int)(winEvent.InstanceId & 0xFFFF);
                var description = eventId switch
                {
                    6006 => "SYSTEM_SHUTDOWN (apagado limpio)",
                    6008 => "UNEXPECTED_SHUTDOWN (apagado inesperado / corte de energía)",
                    _ => $"UNKNOWN ({eventId})"
                };
                BRAVANIALogger.WarningStatus("Log_CrashApp", "[LAST_WINDOWS_REBOOT] " + description + " | " + FormatEntry(winEvent));
            }

            EventLogEntry? FindLatestEvent(string logName, Func<EventLogEntry, bool> predicate)
            {
                try
                {
                    using EventLog log = new(logName);
                    // Walking backwards from the last index returns the newest match first. The
                    // break relies on entries being in time order, so everything at or before the
                    // first too-old entry is skipped.
                    for (var i = log.Entries.Count - 1; i >= 0; i--)
                    {
                        try
                        {
                            var entry = log.Entries[i];
                            if (entry.TimeGenerated < limitTime)
                                break;

                            if (predicate(entry))
                                return entry;
                        }
                        catch
                        {
                            // Ignore problems reading individual entries (some events may not be mappable)
                        }
                    }
                }
                catch (Exception ex)
                {
                    BRAVANIALogger.Error($"Log_CrashApp ({logName})", ex);
                }
                // Null means no match inside the window, or that the log could not be opened.
                return null;
            }
        }
        catch (Exception ex)
        {
            BRAVANIALogger.Error("Log_CrashApp", $"Error global analizando el Visor de eventos: {ex}");
        }

        // Each property read is guarded on its own, so one unreadable field becomes N/A, zero or a
        // placeholder instead of losing the whole line.
        static string FormatEntry(EventLogEntry entry)
        {
            // Make messages single line-friendly for logs
            string msg;
            try
            {
                msg = entry.Message.Replace("\r", "").Replace("\n", " | ");
            }
            catch
            {
                msg = "Mensaje inaccesible";
            }

            string category;
            try { category = entry.Category; }
            catch { category = "N/A"; }

            string machine;
            try { machine = entry.MachineName; }
            catch { machine = "N/A"; }

            long instanceId;
            try { instanceId = entry.InstanceId; }
            catch { instanceId = 0; }

            string user;
            try { user = entry.UserName ?? "N/A"; }
            catch { user = "N/A"; }

            return $"Time: {entry.TimeGenerated:yyyy-MM-dd HH:mm:ss} | " +
                   $"Source: {entry.Source} | " +
                   $"EventID: {instanceId & 0xFFFF} | " +
                   $"Type: {entry.EntryType} | " +
                   $"Category: {category} | " +
                   $"Machine: {machine} | " +
                   $"User: {user} | " +
                   $"Message: {msg}";
        }
    }
}
