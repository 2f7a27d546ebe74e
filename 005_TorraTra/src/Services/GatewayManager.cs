/*
 * Coordinates the gateway's background work around a shared device collection owned by an
 * IGatewayHost, which must be set through Initialize before the other calls. Devices come from the
 * local database, a backup connection string or an import list. They pass duplicate and validity
 * checks, join that collection, and then go through BuildDevicesInternal, which stores them when
 * asked, sets up self-monitoring and calls InitTimerChecks. InitTimerChecks creates the recurring
 * timers through an IGatewayScheduler, and each Set helper returns early when its timer already
 * exists, so repeated calls add none. DisposeTimers cancels pending builds through the shared
 * cancellation source and disposes every timer.
 */
using TorraTra.Helpers;
using TorraTra.Model.Devices;
using TorraTra.Services.Abstractions;
using TorraTra.ViewModel;
using BRAVANIA;
using BRAVANIA.Common.Database;
using BRAVANIA.Common.Extensions;
using static BRAVANIA.DeviceLib.DeviceDataStructure;
using BRAVANIA.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TorraTra.Services;

/// <summary>
/// Orchestrates all background concerns of BRAVANIA: device loading and import, health checks,
/// offline reconnects, ARC server monitoring, EZVIZ cloud scanning, disk checks, backups and
/// cleanup of old files.
/// </summary>
public sealed class GatewayManager : IGatewayManager
{
    #region - Singleton -
    /// <summary>
    /// Lazy in its default thread-safe mode runs the private constructor once, on the first read of
    /// Instance, even when several threads race for it.
    /// </summary>
    private static readonly Lazy<GatewayManager> lazy = new(() => new GatewayManager());
    #endregion

    #region - Attributes -
    /// <summary>
    /// Set only by Initialize. The methods that need it check for null first: most log an
    /// InvalidOperationException and return, and the EZVIZ tick just skips.
    /// </summary>
    private IGatewayHost? host;
    /// <summary>
    /// Every timer in this class is created through this scheduler, and the returned handles are
    /// kept in the fields below.
    /// </summary>
    private readonly IGatewayScheduler scheduler;
    /// <summary>
    /// Created once and never replaced. BuildDevicesInternal links its token into each build run,
    /// so once DisposeTimers cancels it, any build on this instance stops at once.
    /// </summary>
    private readonly CancellationTokenSource shutdownCts = new();

    /// <summary>
    /// Keeps the EZVIZ tick from starting a second device-list load while the previous one is still
    /// running. The load's finally block clears it.
    /// </summary>
    private bool isRunningCheckEzvizDevice;
    /// <summary>
    /// Each handle stays null until its Set helper or StartEzvizAccountTimer creates it.
    /// DisposeTimers sets it back to null, which lets the Set helpers create it again.
    /// </summary>
    private ITimerHandle? checkOfflineDevicesTimer;
    private ITimerHandle? checkArcServerTimer;
    private ITimerHandle? checkEzvizAccountTimer;
    private ITimerHandle? checkDiskStatusTimer;
    private ITimerHandle? devicesBackupTimer;
    private ITimerHandle? deleteBackupTimer;
    private ITimerHandle? deleteLogPortsTimer;
    private ITimerHandle? checkStatusTimer;
    private ITimerHandle? logThreadsTimer;
    #endregion

    #region - Constructor -
    private GatewayManager()
    {
        scheduler = new SystemTimerScheduler();
    }
    #endregion

    #region - Accessors -
    /// <summary>
    /// Gets the single <see cref="GatewayManager"/> instance.
    /// </summary>
    public static GatewayManager Instance => lazy.Value;
    #endregion

    #region - Lifecycle -
    /// <summary>
    /// Initializes the manager with a <see cref="GatewayContext"/>.
    /// </summary>
    /// <remarks>
    /// Wraps the context in a <see cref="GatewayHostAdapter"/> and delegates to
    /// <see cref="Initialize(IGatewayHost)"/>.
    /// </remarks>
    /// <param name="ctx">The <see cref="GatewayContext"/> acting as the UI details.</param>
    public void Initialize(GatewayContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        Initialize(new GatewayHostAdapter(ctx));
    }

    /// <summary>
    /// Subscribes the manager to an <see cref="IGatewayHost"/> and performs any initial configuration needed.
    /// </summary>
    /// <param name="gatewayHost">The host details.</param>
    public void Initialize(IGatewayHost gatewayHost)
    {
        ArgumentNullException.ThrowIfNull(gatewayHost);
        // A later call replaces the host for methods that read this field. Timers already
        // scheduled by the Set helpers keep the host they received as a parameter.
        host = gatewayHost;
    }

    /// <summary>
    /// Starts the EZVIZ cloud device synchronization task, after a wait time.
    /// </summary>
    /// <remarks>
    /// If the license keys or configuration are missing, the tick is skipped. All checks live
    /// inside the callback so the timer rechecks on every tick.
    /// </remarks>
    /// <param name="startSeconds">Waiting time in seconds before the first execution.</param>
    /// <param name="periodMinutes">Periodic interval in minutes for subsequent executions.</param>
    public void StartEzvizAccountTimer(int startSeconds, int periodMinutes)
    {
        // Unlike the Set helpers, this replaces a running timer, so calling it again restarts the
        // schedule with the new delay and period.
        checkEzvizAccountTimer?.Dispose();
        checkEzvizAccountTimer = null;

        checkEzvizAccountTimer = scheduler.Schedule(() =>
            TimerCallbackRunner.Run("GatewayManager | StartEzvizAccountTimer", () =>
            {
                // Reads the field on every tick, so a host assigned after scheduling is picked up,
                // and before Initialize the tick does nothing.
                IGatewayHost? ctx = host;
                if (ctx is null)
                    return;

                // All four conditions are rechecked on each tick: no load in progress, EZVIZ
                // allowed by the device manager, and both licensing keys present. A missing device
                // manager counts as not allowed.
                if (!isRunningCheckEzvizDevice
                    && (ctx.DeviceManager?.AllowedBrands[Global.EZVIZ_STRING] ?? false)
                    && !string.IsNullOrEmpty(ctx.LicensingViewModel?.AppKey)
                    && !string.IsNullOrEmpty(ctx.LicensingViewModel?.SecretKey))
                {
                    // The connect call runs on the timer thread before the flag is raised. Only
                    // the list load moves to a background task, so the tick returns without
                    // waiting for it.
                    ctx.EzvizConnect();
                    isRunningCheckEzvizDevice = true;
                    _ = TaskExtension.Run("CheckEzvizAccount_LoadDevices", () =>
                    {
                        try
                        {
                            ctx.LoadEzvizDeviceList();
                        }
                        finally
                        {
                            // Runs whether the load succeeds or throws, so a failed load does not
                            // block later ticks.
                            isRunningCheckEzvizDevice = false;
                        }
                    });
                }
            }, TimerErrorPolicy.LogError, null),
            TimeSpan.FromSeconds(startSeconds),
            TimeSpan.FromMinutes(periodMinutes));
    }

    /// <summary>
    /// Starts the periodic (recurring) checks: offline reconnect, ARC server, devices backup,
    /// health and disk status.
    /// </summary>
    public void InitTimerChecks()
    {
        // Without a host the timers would have nothing to capture, so the method logs and starts
        // none.
        if (host is null)
        {
            BRAVANIALogger.Error("GatewayManager | InitTimerChecks",
                new InvalidOperationException("GatewayManager.Initialize must be called before InitTimerChecks."));
            return;
        }

        try
        {
            // The first ARC server check runs one minute after the timers are set up.
            const int arcServerStartSeconds = 60;
            // All three settings are parsed before any timer is created. A non-numeric value
            // throws FormatException, the catch below logs it, and no timer starts.
            int serverStatusMinutes = Convert.ToInt32(Global.GetGlobalConfig("Timer_Server_Status_Minutes"));
            int healthMinutes = Convert.ToInt32(Global.GetGlobalConfig("Timer_Health_Minutes"));
            int checkDiskMinutes = Convert.ToInt32(Global.GetGlobalConfig("Timer_Check_Disk_Status_Minutes"));

            // This helper parses its own interval setting. If that throws, the catch skips every
            // timer scheduled after it.
            SetCheckOfflineDevicesTimer(host);
            SetDevicesBackupTimer();
            SetDevicesBackupDeleteTimer();
            SetLogPortsDeleteTimer();
            SetCheckArcServerTimer(host, arcServerStartSeconds, serverStatusMinutes);

            // Counts devices not marked as disconnected, ignoring null entries. A null collection
            // counts as zero.
            int connectedDevicesCount = (host.Devices?.Where(x => x != null && !x.IsDisconnected).Count()) ?? 0;
            // The first health check waits 10 seconds per connected device: 30 devices give 300
            // seconds, and 0 devices give no delay at all.
            int healthStartSeconds = connectedDevicesCount * 10;
            SetDevicesHealthTimer(host, healthStartSeconds, healthMinutes);
            // The disk interval is passed as the first-run delay in minutes, and the helper reads
            // the same setting again for the period.
            SetCheckDiskStatusTimer(host, checkDiskMinutes);
            // The thread dump timer starts only when the setting is exactly "1".
            SetDevicesThreadsTimer(Global.GetGlobalConfig("Bool_Log_Threads") == "1");
        }
        catch (Exception ex)
        {
            // Timers created before the failure keep running, and those after it are not created.
            BRAVANIALogger.Error("GatewayManager | InitTimerChecks", ex);
        }
    }

    /// <summary>
    /// Cancels pending device builds and disposes all running timers.
    /// </summary>
    public void DisposeTimers()
    {
        // Cancel pending device builds first.
        try { shutdownCts.Cancel(); } catch { }

        // Periodic checks (each timer may be null if it was never started).
        checkStatusTimer?.Dispose(); checkStatusTimer = null;
        logThreadsTimer?.Dispose(); logThreadsTimer = null;
        // Disposing a handle only stops future ticks. Background tasks already started by a tick,
        // such as the offline reconnect pass, are not tracked by this class.
        checkOfflineDevicesTimer?.Dispose(); checkOfflineDevicesTimer = null;
        checkArcServerTimer?.Dispose(); checkArcServerTimer = null;
        checkEzvizAccountTimer?.Dispose(); checkEzvizAccountTimer = null;
        checkDiskStatusTimer?.Dispose(); checkDiskStatusTimer = null;

        // Long-term history timers.
        deleteLogPortsTimer?.Dispose(); deleteLogPortsTimer = null;
        deleteBackupTimer?.Dispose(); deleteBackupTimer = null;
        devicesBackupTimer?.Dispose(); devicesBackupTimer = null;
    }
    #endregion

    #region - Schedule helpers (coordination only) -
    /// <summary>
    /// Schedules the daily database backup at 22:00 local time and returns at once when the timer
    /// already exists.
    /// </summary>
    private void SetDevicesBackupTimer()
    {
        if (devicesBackupTimer != null)
        {
            return;
        }

        DateTime now = DateTime.Now;
        // The target is 22:00 today in local time, so the delay shrinks as the day goes on.
        DateTime today22 = new(now.Year, now.Month, now.Day, 22, 0, 0);
        TimeSpan delay = today22 - now;
        if (delay < TimeSpan.Zero)
        {
            // Once 22:00 has passed, the first backup runs one hour from now and then every 24
            // hours from that point. For example, a start at 23:15 backs up at 00:15 each day.
            delay = TimeSpan.FromHours(1);
        }

        // Runs under the Silent error policy, while most other timers here use LogError.
        devicesBackupTimer = scheduler.Schedule(() =>
            TimerCallbackRunner.Run("GatewayManager | SetDevicesBackupTimer", () => DatabaseManager.BackupDB(), TimerErrorPolicy.Silent, null),
            delay,
            TimeSpan.FromDays(1));
    }

    /// <summary>
    /// Writes a text snapshot of the named task counts 30 seconds after start and then every 8
    /// hours, but only when enabled.
    /// </summary>
    private void SetDevicesThreadsTimer(bool isEnabled)
    {
        if (!isEnabled || logThreadsTimer != null)
        {
            return;
        }

        logThreadsTimer = scheduler.Schedule(() =>
            TimerCallbackRunner.Run("GatewayManager | SetDevicesThreadsTimer", () =>
            {
                try
                {
                    string dumpDir = Global.LOG_BASEDIR_THREADS;
                    // Creates the dump folder on first use, so a fresh install does not fail the
                    // first write.
                    if (!Directory.Exists(dumpDir))
                    {
                        Directory.CreateDirectory(dumpDir);
                    }

                    // With an 8-hour period, the second-resolution timestamp gives each dump its
                    // own file.
                    string fileName = $"Threads_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
                    using StreamWriter writer = new(Path.Combine(dumpDir, fileName));

                    writer.WriteLine($"================= BRAVANIA TASKS DUMP AT {DateTime.Now} =================");
                    writer.WriteLine();

                    // Reads the internal BRAVANIA statistics dictionary directly.
                    var bravaniaTaskCounts = TaskExtension.GetAllTaskCounts();
                    // Names with a count of zero are dropped, so only names with running work are
                    // written, highest count first.
                    var activeBravaniaTasks = bravaniaTaskCounts.Where(x => x.Value > 0).ToList();

                    writer.WriteLine($"--- LOGICAL BRAVANIA TASKS RUNNING: {activeBravaniaTasks.Count} ---");
                    foreach (var task in activeBravaniaTasks.OrderByDescending(x => x.Value))
                    {
                        writer.WriteLine($"[RUNNING] Task Name: {task.Key} | Active Threads: {task.Value}");
                    }
                }
                catch (Exception ex)
                {
                    // This inner catch does its own logging because the runner is given the Silent
                    // policy for this callback.
                    BRAVANIALogger.Error("GatewayManager | SetDevicesThreadsTimer", ex);
                }
            }, TimerErrorPolicy.Silent, null),
            delay: TimeSpan.FromSeconds(30),
            period: TimeSpan.FromHours(8));
    }

    /// <summary>
    /// Deletes old database backup folders daily at 23:00, using the same one-hour fallback as the
    /// backup timer.
    /// </summary>
    private void SetDevicesBackupDeleteTimer()
    {
        if (deleteBackupTimer != null)
        {
            return;
        }

        DateTime now = DateTime.Now;
        DateTime today23 = new(now.Year, now.Month, now.Day, 23, 0, 0);
        TimeSpan delay = today23 - now;
        if (delay < TimeSpan.Zero)
        {
            // A start after 23:00, such as 23:40, runs the first cleanup at 00:40 and then every
            // 24 hours.
            delay = TimeSpan.FromHours(1);
        }

        deleteBackupTimer = scheduler.Schedule(() =>
            TimerCallbackRunner.Run("GatewayManager | SetDevicesBackupDeleteTimer", () =>
            {
                // The retention setting is read on every tick, so a changed value applies from the
                // next run.
                int retentionDays = Convert.ToInt32(Global.GetGlobalConfig("Backup_Retention_Days") ?? "30");
                DateTime cutoff = DateTime.Now.AddDays(-retentionDays);
                string backupsDir = Global.DATABASE_BASEDIR + "\\backups_db";

                if (Directory.Exists(backupsDir))
                {
                    foreach (string dir in Directory.GetDirectories(backupsDir))
                    {
                        // Each folder is handled in its own try, so a folder that cannot be read
                        // or deleted does not stop the rest.
                        try
                        {
                            // Age is measured by folder creation time. With 7 retention days, a
                            // folder created 8 days ago is deleted with all its contents.
                            if (Directory.GetCreationTime(dir) < cutoff)
                            {
                                Directory.Delete(dir, true);
                            }
                        }
                        catch { }
                    }
                }
            }, TimerErrorPolicy.Silent, null),
            delay,
            TimeSpan.FromDays(1));
    }

    /// <summary>
    /// Deletes old port and log files daily at 23:30.
    /// </summary>
    private void SetLogPortsDeleteTimer()
    {
        if (deleteLogPortsTimer != null)
        {
            return;
        }

        DateTime now = DateTime.Now;
        DateTime today2330 = new(now.Year, now.Month, now.Day, 23, 30, 0);
        TimeSpan delay = today2330 - now;
        if (delay < TimeSpan.Zero)
        {
            // Unlike the two backup timers, a time already past rolls over to 23:30 the next day:
            // a start at 23:45 gives a delay of 23 hours 45 minutes.
            delay = delay.Add(TimeSpan.FromDays(1));
        }

        deleteLogPortsTimer = scheduler.Schedule(() =>
            TimerCallbackRunner.Run("GatewayManager | SetLogPortsDeleteTimer", () =>
            {
                // Shares the Backup_Retention_Days setting with the backup cleanup and uses 30
                // when the setting returns null.
                int retentionDays = Convert.ToInt32(Global.GetGlobalConfig("Backup_Retention_Days") ?? "30");
                DateTime cutoff = DateTime.Now.AddDays(-retentionDays);
                string portsDir = Global.LOG_BASEDIR_PORTS;

                if (Directory.Exists(portsDir))
                {
                    // Lists the top-level files only and keeps names ending in .log or .ports,
                    // compared case-insensitively.
                    foreach (string file in Directory.GetFiles(portsDir, "*.*")
                        .Where(f => f.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
                                    f.EndsWith(".ports", StringComparison.OrdinalIgnoreCase)))
                    {
                        try
                        {
                            // Age here is the last write time, not the creation time used for
                            // backup folders.
                            if (File.GetLastWriteTime(file) < cutoff)
                            {
                                File.Delete(file);
                            }
                        }
                        catch { }
                    }
                }
            }, TimerErrorPolicy.LogError, null),
            delay,
            TimeSpan.FromDays(1));
    }

    /// <summary>
    /// Periodically forces a reconnect for devices whose status is fine but whose connectivity is
    /// offline.
    /// </summary>
    private void SetCheckOfflineDevicesTimer(IGatewayHost ctx)
    {
        if (checkOfflineDevicesTimer != null)
        {
            return;
        }

        // The same value serves as first delay and period: with 5, the first pass runs 5 minutes
        // after start and then every 5 minutes.
        int checkConnectivityMinutes = Convert.ToInt32(Global.GetGlobalConfig("Timer_Offline_CheckConnectivity_Minutes"));

        checkOfflineDevicesTimer = scheduler.Schedule(() =>
            TimerCallbackRunner.Run(
                "GatewayManager | CheckOfflineDevicesTimer",
                () =>
                {
                    // Uses the host passed in when the timer was created, not the current field
                    // value.
                    SynchronizedObservableCollection<DeviceViewModel>? devices = ctx.Devices;
                    // Skips the tick while the application is closing or no collection exists.
                    if (devices is null || ctx.IsClosing)
                        return;

                    // The reconnect work runs on a background task, so the timer callback returns
                    // right away.
                    _ = TaskExtension.Run("CheckOfflineDevicesTimer", () =>
                    {
                        try
                        {
                            // ToList takes a snapshot first, so changes to the collection during
                            // reconnects do not disturb the loop. EZVIZ devices and devices the
                            // user disconnected are left out.
                            foreach (DeviceViewModel d in devices
                                .Where(x => x != null
                                           && !x.IsEzvizDevice()
                                           && !x.IsDisconnected
                                           && x.Status == ViewModel.DeviceStatus.EVERYTHING_OK
                                           && x.ConnectivityLevel == DeviceViewModel.ConnectivityLevels.OFFLINE)
                                .ToList())
                            {
                                // Called only for devices whose status is EVERYTHING_OK while
                                // their connectivity level is OFFLINE.
                                d.ForceReconnectTimer();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors inside the background task are logged here, because the
                            // runner only sees errors raised before the task is started.
                            BRAVANIALogger.Error("CheckOfflineDevicesTimer", ex);
                        }
                    });
                },
                TimerErrorPolicy.LogError,
                null),
            TimeSpan.FromMinutes(checkConnectivityMinutes),
            TimeSpan.FromMinutes(checkConnectivityMinutes));
    }

    /// <summary>
    /// Runs the health check: it may restart the application, otherwise it reconciles each device
    /// and republishes the callback counts.
    /// </summary>
    private void SetDevicesHealthTimer(IGatewayHost ctx, int startSeconds, int periodMinutes)
    {
        if (checkStatusTimer != null)
        {
            return;
        }

        checkStatusTimer = scheduler.Schedule(
            () => TimerCallbackRunner.Run("StartCheckStatusTimer", () =>
            {
                bool restartRequired = false;
                string restartCause = string.Empty;
                SynchronizedObservableCollection<DeviceViewModel>? devices = ctx.Devices;

                // Skips the tick when no brand is allowed (a missing device manager counts as
                // none), when the collection is null or empty, or while closing.
                if (ctx.DeviceManager?.AllowedBrands.Any(x => x.Value) != true || (devices?.Count ?? 0) <= 0 || ctx.IsClosing)
                    return;

                // These counters are updated from the parallel loop below and published only after
                // it ends.
                int alarmsCallbackRegistered = 0;
                int exceptionsCallbackRegistered = 0;
                BRAVANIALogger.InfoStatus("StartCheckStatusTimer", $"STARTED AT {DateTime.Now} :: health_check_init");

                // 1. First check: memory performance.
                if (devices!.Any(x => x.RestartSDKs()))
                {
                    // Reached when a device's RestartSDKs returned true. Any stops at the first
                    // such device, so the devices after it are not asked on this tick.
                    restartRequired = true;
                    restartCause = "restart_due_memory_performance";
                }
                else
                {
                    // 2. Second check: 40% offline.
                    List<DeviceViewModel> connectedDevices = devices!
                        .Where(x => x.Status.Code == BRAVANIA.DeviceLib.DeviceDataStructure.DeviceStatus.EVERYTHING_OK)
                        .ToList();

                    // Offline devices are counted only among those whose status code is
                    // EVERYTHING_OK.
                    int totalOffline = connectedDevices.Count(x => x.ConnectivityLevel == DeviceViewModel.ConnectivityLevels.OFFLINE);

                    // A restart needs more than MinDevicesForOfflineReset such devices and at
                    // least 40% of them offline. With 20 devices, 8 offline gives 0.40 and
                    // restarts, while 7 gives 0.35 and does not.
                    if (connectedDevices.Count > ctx.MinDevicesForOfflineReset
                        && ((double)totalOffline / connectedDevices.Count) >= 0.40)
                    {
                        restartRequired = true;
                        restartCause = "restart_due_offline_devices_40_percent";
                    }
                }

                // 3. Third check: system ports.
                if (!restartRequired)
                {
                    // The port check runs only when neither earlier check asked for a restart. The
                    // using block disposes the system information object.
                    using (ISystemInformation sysInfo = new BRAVANIA.SystemInformation())
                    {
                        int ports = sysInfo.DisplayMemoryUsageReturnPorts(Global.LOG_SENDER_MEMORY_PERFORMANCE, true);
                        // Strictly more than 60,000 ports triggers the restart, so exactly 60,000
                        // does not.
                        if (ports > 60_000)
                        {
                            restartRequired = true;
                            restartCause = "restart_due_ports";
                        }
                    }
                }

                if (restartRequired)
                {
                    // Only one cause is passed, the first check that fired. Returning skips the
                    // per-device pass and the counter updates.
                    ctx.CloseAndRestartBRAVANIA(restartCause);
                    return;
                }

                ParallelOptions options = ctx.ParallelOptions;
                // Devices are processed in parallel, limited by the host's ParallelOptions.
                Parallel.ForEach(devices!, options, aCurrent =>
                {
                    // Checked per device so a close that starts mid-loop stops the remaining work.
                    if (ctx.IsClosing)
                        return;

                    aCurrent.ReconcileConnectivityLevel();

                    // A device counts as connected only when its library device reports
                    // EVERYTHING_OK. A missing service or device counts as not connected and as
                    // having no callbacks.
                    bool isConnectedStatus = aCurrent.deviceLibService?.Device?.ConnLevel == ConnectivityLevel.EVERYTHING_OK;
                    bool hasAlarmCallback = aCurrent.deviceLibService?.Device?.IsAlarmCallbackRegistered ?? false;
                    bool hasExceptionCallback = aCurrent.deviceLibService?.Device?.IsExceptionCallbackRegistered ?? false;

                    if (isConnectedStatus && hasAlarmCallback)
                    {
                        // Interlocked is needed because several loop bodies update the same
                        // counter at once.
                        Interlocked.Increment(ref alarmsCallbackRegistered);
                    }

                    if (isConnectedStatus && hasExceptionCallback)
                    {
                        Interlocked.Increment(ref exceptionsCallbackRegistered);
                    }

                    // Falls back to "no data" when the service or its device is missing.
                    string offlineSince = aCurrent.deviceLibService?.Device?.OfflineSince.ToString("dd/MM/yyyy HH:mm:ss") ?? "no data";
                    BRAVANIALogger.Debug(aCurrent.LogPrefix, $"Status: {aCurrent.Status.Code} | ConnLevel: {aCurrent.ConnectivityLevel} | IsAlarmCallbackRegistered: {hasAlarmCallback.ToString()} | IsExceptionCallbackRegistered: {hasExceptionCallback.ToString()} | OfflineSince: {offlineSince}");
                });

                // The globals are overwritten on each tick with the fresh counts, not added to.
                Global.AlarmsCallbackRegistered = alarmsCallbackRegistered;
                Global.ExceptionsCallbackRegistered = exceptionsCallbackRegistered;
                BRAVANIALogger.InfoStatus("AlarmsRegistered", $"alarms_callback_registered: {alarmsCallbackRegistered}");
                BRAVANIALogger.InfoStatus("ExceptionsRegistered", $"exceptions_callback_registered: {exceptionsCallbackRegistered}");

                // The health check reconciles connectivity via ReconcileConnectivityLevel, so refresh
                // the global total count after the updates.
                ctx.SyncGlobalDevicesConnected();

                // Post-tick invariant: the callback-driven ledger must agree with the Status/ConnLevel
                // recount the health check above just ratified.
                int devicesOnlineCounter = ctx.DevicesOnlineCounter();
                // A mismatch between the recount and the registry is only logged as a warning, and
                // nothing is corrected here.
                if (devicesOnlineCounter != ConnectedDevicesRegistry.RegisteredSessionCount)
                {
                    BRAVANIALogger.WarningStatus("DevicesConnected",
                        $"Ledger drift: UI recount(EVERYTHING_OK+ONLINE)={devicesOnlineCounter} registry={ConnectedDevicesRegistry.RegisteredSessionCount}");
                }

                BRAVANIALogger.InfoStatus("StartCheckStatusTimer", $"ENDED AT {DateTime.Now} :: health_check_finish");
            }, TimerErrorPolicy.LogError, "Fallo en el Timer de comprobación de salud (health)."),
            delay: TimeSpan.FromSeconds(startSeconds),
            period: TimeSpan.FromMinutes(periodMinutes));
    }

    /// <summary>
    /// Periodically asks each online device to check its disks.
    /// </summary>
    private void SetCheckDiskStatusTimer(IGatewayHost ctx, int startMinutes)
    {
        if (checkDiskStatusTimer != null)
        {
            return;
        }

        // The period comes from the setting read here, while the first-run delay comes from the
        // parameter.
        int checkDiskMinutes = Convert.ToInt32(Global.GetGlobalConfig("Timer_Check_Disk_Status_Minutes"));

        checkDiskStatusTimer = scheduler.Schedule(() =>
            TimerCallbackRunner.Run("StartCheckDiskStatusTimer", () =>
            {
                // Does nothing while no brand is allowed or the device manager is missing.
                if (ctx.DeviceManager?.AllowedBrands.Any(x => x.Value) == true)
                {
                    SynchronizedObservableCollection<DeviceViewModel>? devices = ctx.Devices;
                    ParallelOptions options = ctx.ParallelOptions;

                    // Devices marked as disconnected and null entries are filtered out before the
                    // parallel loop.
                    Parallel.ForEach(devices!.Where(x => x != null && !x.IsDisconnected), options, aCurrent =>
                    {
                        // Only devices whose connectivity level is ONLINE are checked, and closing
                        // is rechecked for each device.
                        if (!ctx.IsClosing && aCurrent.ConnectivityLevel == DeviceViewModel.ConnectivityLevels.ONLINE)
                        {
                            aCurrent.deviceLibService?.CheckDiskStatus();
                        }
                    });
                }
            }, TimerErrorPolicy.LogError, "Fallo en el Timer de comprobación de discos."),
            delay: TimeSpan.FromMinutes(startMinutes),
            period: TimeSpan.FromMinutes(checkDiskMinutes));
    }

    /// <summary>
    /// Periodically makes sure the ARC server instance exists and is connected.
    /// </summary>
    private void SetCheckArcServerTimer(IGatewayHost ctx, int startSeconds, int periodMinutes)
    {
        if (checkArcServerTimer != null)
        {
            return;
        }

        checkArcServerTimer = scheduler.Schedule(() =>
            TimerCallbackRunner.Run("arc_server_exception", () =>
            {
                ServerViewModel? server = ctx.Server;
                if (server is null)
                {
                    BRAVANIALogger.Info("arcserver_status", "server is null :: Server no creado, no existe conexión con el ARC Server porque desde BRAVANIA no se ha creado la instancia. Creando e iniciando...");
                    // When no server exists, the tick creates one and returns, so its connection
                    // state is first checked on the next tick.
                    ctx.EnsureArcServerIfNull();
                    return;
                }

                if (!server.Connected)
                {
                    // A server that exists but is not connected is reinitialized on this tick.
                    ctx.ReinitServer();
                    BRAVANIALogger.Info("arcserver_status", "Server reiniciado porque no estaba conectado.");
                }
            }, TimerErrorPolicy.LogError, null),
            TimeSpan.FromSeconds(startSeconds),
            TimeSpan.FromMinutes(periodMinutes));
    }
    #endregion

    #region - Device loading helpers -
    /// <summary>
    /// Initial pipeline: checks the collection exists, then loads, builds and stores the
    /// database devices within initial parameters.
    /// </summary>
    public void LoadInitialDevices()
    {
        if (host is null)
        {
            BRAVANIALogger.Error("GatewayManager | LoadInitialDevices",
                new InvalidOperationException("GatewayManager.Initialize must be called before LoadInitialDevices."));
            return;
        }

        try
        {
            // A null collection is logged and no load task is started.
            if (host.Devices == null)
            {
                BRAVANIALogger.Error("GatewayManager | LoadInitialDevices", new InvalidOperationException("Devices returned null."));
                return;
            }

            // Passing null selects the main database. The returned task is discarded and not
            // awaited.
            _ = TaskExtension.Run("LoadDevicesFrom database", async () => await LoadDevicesFromDatabaseInternalAsync(null).ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            // Reached only for exceptions raised while starting the load, after which the host
            // resets its collection.
            host.ResetDevicesCollectionOnLoadFailure();
            BRAVANIALogger.Error("GatewayManager | LoadInitialDevices", ex);
        }
    }

    /// <summary>
    /// Loads devices from a database backup using a temporary connection string.
    /// </summary>
    /// <param name="connectionStringTemp">Backup connection string.</param>
    public void LoadDevicesFromDatabaseTask(string connectionStringTemp)
    {
        // Performs no host check itself, since the internal method checks and logs. A non-empty
        // string selects the backup branch, which resets IDs and imports video matrices.
        _ = TaskExtension.Run("Import devices from database backup", async () =>
            await LoadDevicesFromDatabaseInternalAsync(connectionStringTemp).ConfigureAwait(false));
    }

    /// <summary>
    /// Processes a device collection from an import file.
    /// </summary>
    /// <param name="addList">Device list to process and add.</param>
    public void AddImportedDeviceList(SynchronizedObservableCollection<DeviceViewModel>? addList)
    {
        if (host is null)
        {
            BRAVANIALogger.Error("GatewayManager | AddImportedDeviceList",
                new InvalidOperationException("GatewayManager.Initialize must be called first."));
            return;
        }

        int devicesInitialized = 0;
        int devicesWrongConfiguration = 0;
        int duplicatesCount = 0;

        // A null list returns without logging anything.
        if (addList == null)
            return;

        // The import runs only when the list holds at least one non-EZVIZ device. A list of only
        // EZVIZ devices is ignored.
        if (addList.Any(x => !x.IsEzvizDevice()))
        {
            // RemoveEzviz clears and refills the caller's own collection, so after this call the
            // caller's list no longer holds EZVIZ devices.
            addList = RemoveEzviz(addList);

            List<DeviceViewModel> addedDevices = new();
            SynchronizedObservableCollection<DeviceViewModel> target = host.Devices!;
            int maxDevices = host.MaxDevices;

            foreach (var device in addList)
            {
                if (device.IsEzvizDevice())
                    continue;

                // A maxDevices of 0 means no limit. The limit counts rejected devices too: with a
                // limit of 5, 3 accepted and 2 duplicates, the loop stops before the sixth device.
                if (maxDevices != 0 && (devicesInitialized + devicesWrongConfiguration) >= maxDevices)
                    break;

                // Duplicates are counted both as wrong configuration and as duplicates for the
                // user message.
                if (DeviceViewModelValidation.CheckDuplicity(device, target))
                {
                    BRAVANIALogger.WarningStatus("[import_duplicate]", $"Device '{device.FriendlyName}' (ID: {device.DeviceID}) is already present. Skipping import.");
                    Interlocked.Increment(ref devicesWrongConfiguration);
                    duplicatesCount++;
                    continue;
                }

                if (DeviceViewModelValidation.IsValid(device, true))
                {
                    // The ID is reset to 0 before the device joins the collection and is stored.
                    device.IDDevice = 0;
                    target.Add(device);
                    addedDevices.Add(device);
                    Interlocked.Increment(ref devicesInitialized);
                }
                else
                {
                    Interlocked.Increment(ref devicesWrongConfiguration);
                }
            }

            LogReadDevicesNoOK(devicesWrongConfiguration, "file_bravania");
            // The disconnected count covers the whole collection, not only the devices imported
            // here.
            LogReadDevicesOK(devicesInitialized, target.Where(x => x.IsDisconnected).Count(), "file_bravania");
            if (duplicatesCount > 0)
            {
                // Dispatcher.Invoke runs the dialog on the UI thread and waits until it is
                // dismissed, so the steps below wait too.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show($"Se han detectado {duplicatesCount} dispositivos duplicados que no han sido importados.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                });
            }

            // When every device was rejected, nothing is stored or built.
            if (addedDevices.Count == 0)
            {
                return;
            }

            // The options are read before the task starts, so the background work uses the host's
            // settings as they were at this point.
            ParallelOptions options = host.ParallelOptions;
            _ = TaskExtension.Run("Import devices from file", async () =>
            {
                // Stores the added devices in the database in parallel.
                Parallel.ForEach(addedDevices, options, (device) =>
                {
                    try
                    {
                        // IsConnecting stays true while the device is being saved and is cleared
                        // in finally even when the save throws.
                        device.IsConnecting = true;
                        DatabaseManager.SaveDeviceComplete(device);
                    }
                    finally
                    {
                        device.IsConnecting = false;
                    }
                });

                // The collection expression copies the list into an array. storeInDb is true, so
                // BuildDevicesInternal calls SaveDeviceComplete again for each valid device.
                await BuildDevicesInternal([.. addedDevices], true).ConfigureAwait(false);
            });
        }
    }

    /// <summary>
    /// Imports devices from the local SmartPSS SQLite database.
    /// </summary>
    /// <returns>Number of devices processed from SmartPSS.</returns>
    [Obsolete]
    public int ImportFromSmartPSS()
    {
        if (host is null)
        {
            BRAVANIALogger.Error("GatewayManager | ImportFromSmartPSS",
                new InvalidOperationException("GatewayManager.Initialize must be called first."));
            return 0;
        }

        ImportDeviceManager cargarDispositivos = new();
        List<DeviceEntity> deviceEntityList = new();
        // Fills the entity list from the host's SmartPSS import path through the ref parameter.
        cargarDispositivos.GetDevicesToImport(host.SmartPssImportPath, ref deviceEntityList);

        SynchronizedObservableCollection<DeviceViewModel> devicesCollection = host.Devices!;

        // The count before the import marks where the newly added devices begin in the collection.
        int totalCount = devicesCollection.Count;
        int duplicatesCount = 0;

        foreach (DeviceEntity device in deviceEntityList)
        {
            // The device name serves as both friendly name and device ID, under a fixed group
            // label, not marked as disconnected, and with ID 0.
            DeviceViewModel newDevice = new(
                device.deviceName,
                device.deviceName,
                device.domain,
                (int)device.port,
                device.username,
                device.password,
                "<SMARTPSS IMPORTED>",
                device.notes,
                (int)device.rtspPort,
                device.secretKey,
                false,
                0);

            // Duplicates are logged, counted for the user message and skipped.
            if (DeviceViewModelValidation.CheckDuplicity(newDevice, devicesCollection))
            {
                BRAVANIALogger.WarningStatus("[import_duplicate]", $"Device '{newDevice.FriendlyName}' (ID: {newDevice.DeviceID}) is already present. Skipping import.");
                duplicatesCount++;
                continue;
            }

            newDevice.BuildDevice(false, true, null, null, null, null, null, null);
            newDevice.IsConnecting = true;
            devicesCollection.Add(newDevice);
            host.Server?.SubscribeToEvents(newDevice);
            if (newDevice.deviceLibService != null)
            {
                host.SetAllCallbacks(newDevice.deviceLibService);
            }
            // Each imported device is saved individually through the host as soon as it is added.
            host.SaveDeviceConfigSingle(newDevice);
            newDevice.IsConnecting = false;
        }

        // Walks the devices appended since totalCount was captured and subscribes each one to
        // server events.
        for (int i = totalCount; i < devicesCollection.Count; i++)
        {
            host.Server?.SubscribeToEvents(devicesCollection[i]);
        }

        host.SyncGlobalDevicesConnected();

        if (duplicatesCount > 0)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                MessageBox.Show($"Se han detectado {duplicatesCount} dispositivos duplicados que no han sido importados.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        }

        // Returns the number of entities read, including skipped duplicates: 10 read with 2
        // duplicates still returns 10.
        return deviceEntityList.Count;
    }

    private async Task LoadDevicesFromDatabaseInternalAsync(string? connectionStringTemp)
    {
        if (host is null)
        {
            BRAVANIALogger.Error("GatewayManager | LoadDevicesFromDatabase",
                new InvalidOperationException("GatewayManager.Initialize must be called first."));
            return;
        }

        // The host collection is assumed to be non-null here, because LoadInitialDevices checks it
        // before starting this load.
        SynchronizedObservableCollection<DeviceViewModel> target = host.Devices!;
        int maxDevices = host.MaxDevices;

        List<Dictionary<string, object>>? data = null;

        // A null or empty string reads the main database, and any other value reads the backup it
        // points to.
        if (string.IsNullOrEmpty(connectionStringTemp))
        {
            data = DatabaseManager.GetAllDevices();
        }
        else
        {
            data = DatabaseManager.GetAllDevices(connectionStringTemp);
        }

        // With no rows, no build runs, so InitTimerChecks is called directly in the else branch to
        // make sure the timers still start.
        if (data != null && data.Count > 0)
        {
            // Devices initialized counter.
            int devicesInitialized = 0;
            int devicesWrongConfiguration = 0;
            int duplicatesCount = 0;

            // Devices accepted for building.
            DeviceViewModel[] importedDevices = new DeviceViewModel[data.Count];

            // Dictionary to map device instances to their original IDs for deferred import logic.
            var devicesOriginalIdMap = new Dictionary<DeviceViewModel, int>();

            // importedDevices was sized to the row count and is filled from index 0 by
            // devicesInitialized. Unused slots stay null and are filtered out before the build.
            foreach (var deviceRow in data)
            {
                try
                {
                    int idFromDatabase = Convert.ToInt32(deviceRow["IDDevice"]);
                    int originalIdBackup = idFromDatabase;
                    // A backup import resets the ID to 0 but keeps the original in
                    // originalIdBackup, so the video matrix can be looked up later.
                    if (!string.IsNullOrEmpty(connectionStringTemp))
                    {
                        idFromDatabase = 0;
                    }

                    // Group falls back to "<Sin grupo>", a missing Notes column gives null, and a
                    // missing IsDisconnected column gives false.
                    DeviceViewModel device = new(
                        $"{deviceRow["FriendlyName"]}",
                        $"{deviceRow["DeviceID"]}",
                        $"{deviceRow["IPAddr"]}",
                        Convert.ToInt32(deviceRow["Port"]),
                        $"{deviceRow["Username"]}",
                        $"{deviceRow["Password"]}",
                        deviceRow["Group"]?.ToString() ?? "<Sin grupo>",
                        deviceRow.ContainsKey("Notes") && deviceRow["Notes"] != null ? deviceRow["Notes"].ToString() : null,
                        Convert.ToInt32(deviceRow["RTSPPort"]),
                        $"{deviceRow["SecretKey"]}",
                        deviceRow.ContainsKey("IsDisconnected") && Convert.ToBoolean(deviceRow["IsDisconnected"]),
                        idFromDatabase);

                    device.Vendor = deviceRow.ContainsKey("Vendor") ? deviceRow["Vendor"]?.ToString() : null;
                    device.SerialNumber = deviceRow.ContainsKey("SerialNumber") ? deviceRow["SerialNumber"]?.ToString() : null;

                    // IsP2P accepts "1" or "0", or boolean text such as "True". A DBNull, a null
                    // or any other text leaves the device's own value.
                    if (deviceRow.ContainsKey("IsP2P") && deviceRow["IsP2P"] != DBNull.Value && deviceRow["IsP2P"] != null)
                    {
                        string p2pVal = deviceRow["IsP2P"].ToString();
                        if (p2pVal == "1" || p2pVal == "0")
                        {
                            device.IsP2P = p2pVal == "1";
                        }
                        else if (bool.TryParse(p2pVal, out bool isP2pVal))
                        {
                            device.IsP2P = isP2pVal;
                        }
                    }

                    // EZVIZ rows skip the limit, duplicate and validity checks. They are neither
                    // added to the collection nor built, but they still reach
                    // SetPrivateSubscriptions below.
                    if (!device.IsEzvizDevice())
                    {
                        // The break ends the whole row loop, with the same limit counting as the
                        // file import.
                        if (maxDevices != 0 && (devicesInitialized + devicesWrongConfiguration) >= maxDevices)
                            break;

                        if (DeviceViewModelValidation.CheckDuplicity(device, target))
                        {
                            // From the main database a duplicate only counts as wrong
                            // configuration. From a backup it is also logged and reported to the
                            // user.
                            if (!string.IsNullOrEmpty(connectionStringTemp))
                            {
                                BRAVANIALogger.WarningStatus("[import_duplicate]", $"Device '{device.FriendlyName}' (ID: {device.DeviceID}) is already present. Skipping import.");
                                duplicatesCount++;
                            }
                            Interlocked.Increment(ref devicesWrongConfiguration);
                            continue;
                        }
                        else if (DeviceViewModelValidation.IsValid(device, true))
                        {
                            // Accepted devices join the shared collection at once, before they are
                            // built.
                            target.Add(device);
                            importedDevices[devicesInitialized] = device;
                            if (!string.IsNullOrEmpty(connectionStringTemp) && originalIdBackup > 0)
                            {
                                // Only backup imports with a positive original ID are mapped for
                                // the video matrix import.
                                devicesOriginalIdMap[device] = originalIdBackup;
                            }
                            Interlocked.Increment(ref devicesInitialized);
                        }
                        else
                        {
                            Interlocked.Increment(ref devicesWrongConfiguration);
                            continue;
                        }
                    }

                    // Each subscription flag is true only when its column exists and its value
                    // reads as "1". A missing column gives false.
                    device.SetPrivateSubscriptions(
                        subscribeToConnectionStatus: deviceRow.ContainsKey("SubscribeToConnectionStatus") && deviceRow["SubscribeToConnectionStatus"]?.ToString() == "1",
                        subscribeToAlarmIn: deviceRow.ContainsKey("SubscribeToAlarmIn") && deviceRow["SubscribeToAlarmIn"]?.ToString() == "1",
                        subscribeToHddEvent: deviceRow.ContainsKey("SubscribeToHDDEvent") && deviceRow["SubscribeToHDDEvent"]?.ToString() == "1",
                        subscribeToVideoLoss: deviceRow.ContainsKey("SubscribeToVideoLoss") && deviceRow["SubscribeToVideoLoss"]?.ToString() == "1",
                        subscribeToVideoMasking: deviceRow.ContainsKey("SubscribeToVideoMasking") && deviceRow["SubscribeToVideoMasking"]?.ToString() == "1",
                        subscribeToMotionDetection: deviceRow.ContainsKey("SubscribeToMotionDetection") && deviceRow["SubscribeToMotionDetection"]?.ToString() == "1",
                        subscribeToLineCrossing: deviceRow.ContainsKey("SubscribeToLineCrossing") && deviceRow["SubscribeToLineCrossing"]?.ToString() == "1",
                        subscribeToEnterRegion: deviceRow.ContainsKey("SubscribeToEnterRegion") && deviceRow["SubscribeToEnterRegion"]?.ToString() == "1",
                        subscribeToExitRegion: deviceRow.ContainsKey("SubscribeToExitRegion") && deviceRow["SubscribeToExitRegion"]?.ToString() == "1",
                        subscribeToIntrusion: deviceRow.ContainsKey("SubscribeToIntrusion") && deviceRow["SubscribeToIntrusion"]?.ToString() == "1");
                }
                catch (Exception ex)
                {
                    // A failing row is logged and the loop moves on to the next row.
                    BRAVANIALogger.Error("GatewayManager | LoadDevicesFromDatabase", ex);
                }
            }

            LogReadDevicesNoOK(devicesWrongConfiguration, "database");
            // Here the disconnected count covers only the devices accepted from this source.
            LogReadDevicesOK(devicesInitialized, importedDevices.Where(x => x != null && x.IsDisconnected).Count(), "database");
            if (duplicatesCount > 0)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show($"Se han detectado {duplicatesCount} dispositivos duplicados que no han sido importados.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                });
            }
            // Drops the null slots that rejected and EZVIZ rows left in the array.
            DeviceViewModel[] filteredDevices = importedDevices.Where(x => x != null).ToArray();
            // storeInDb is true whenever a connection string was passed (the backup path) and
            // false for the main database.
            await BuildDevicesInternal(filteredDevices, connectionStringTemp != null, connectionStringTemp, devicesOriginalIdMap).ConfigureAwait(false);
        }
        else
        {
            InitTimerChecks();
        }
    }

    /// <summary>
    /// Prepares the devices, optionally stores them in the database, then sets up their
    /// self-monitoring and starts the check timers.
    /// </summary>
    /// <param name="devices">Device collection to build.</param>
    /// <param name="storeInDb">Whether the devices should be stored in SQLite.</param>
    /// <param name="connectionStringTemp">Temporary connection string for backups.</param>
    /// <param name="devicesOriginalIdMap">Map of new device instances to original database IDs.</param>
    private async Task BuildDevicesInternal(DeviceViewModel[] devices, bool storeInDb, string? connectionStringTemp = null, Dictionary<DeviceViewModel, int>? devicesOriginalIdMap = null)
    {
        if (host is null)
        {
            BRAVANIALogger.Error("GatewayManager | BuildDevices",
                new InvalidOperationException("GatewayManager.Initialize must be called first."));
            return;
        }

        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // A missing host setting falls back to -1, which means no limit on parallelism.
        ParallelOptions options = host.ParallelOptions ?? new ParallelOptions { MaxDegreeOfParallelism = -1 };
        // A new options object copies the degree and adds the shutdown token, so DisposeTimers can
        // stop a build that is still running.
        ParallelOptions linkedOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = options.MaxDegreeOfParallelism,
            CancellationToken = shutdownCts.Token
        };

        try
        {
            await Parallel.ForEachAsync(devices, linkedOptions, async (device, cancellationToken) =>
            {
                try
                {
                    // Devices reached after cancellation or while closing are skipped without
                    // being counted.
                    if (cancellationToken.IsCancellationRequested || host.IsClosing)
                        return;

                    // Only valid non-EZVIZ devices are configured and counted, and the others are
                    // skipped silently.
                    if (DeviceViewModelValidation.IsValid(device, false) && !device.IsEzvizDevice())
                    {
                        // Every built device is set to subscribe to alarm input and gets an Always
                        // period.
                        device.SubscribeToAlarmIn = true;
                        device.AssignedPeriod = new(0, Model.Periods.PeriodType.Always);

                        if (storeInDb)
                        {
                            try
                            {
                                device.IsConnecting = true;
                                DatabaseManager.SaveDeviceComplete(device);

                                // Import VideoMatrix using original device ID (before insertion created a new ID).
                                if (!string.IsNullOrEmpty(connectionStringTemp)
                                    && devicesOriginalIdMap != null
                                    && devicesOriginalIdMap.TryGetValue(device, out int originalDeviceId))
                                {
                                    // The video matrix is imported only after the save, using the
                                    // device's ID from the backup, and only for backup imports
                                    // that have a mapped ID.
                                    ImportVideoMatrixFromDatabase(device, originalDeviceId, connectionStringTemp);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed save is logged, but the device is still counted as
                                // initialized below.
                                BRAVANIALogger.Error("GatewayManager | BuildDevices", "Error al almacenar el device en la base de datos.", ex);
                            }
                        }

                        device.IsConnecting = false;
                        // Counted once per valid non-EZVIZ device that was not skipped for
                        // cancellation or closing.
                        host.IncrementInitializedDevices();
                    }
                }
                catch (Exception ex)
                {
                    // Makes sure an unexpected error does not leave the device showing as
                    // connecting.
                    device.IsConnecting = false;
                    BRAVANIALogger.Error("GatewayManager | BuildDevices", "Comprobar que no se haya cerrado la aplicación mientras se creaban los dispositivos.", ex);
                }
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the method returns before self-monitoring and InitTimerChecks, so
            // this run starts no timers.
            stopwatch.Stop();

            return;
        }

        stopwatch.Stop();

        LicensingViewModel licenseViewModel = host.LicensingViewModel;
        // The server is read once, and the subscription delegate below uses this captured value
        // for every device.
        ServerViewModel? server = host.Server;

        // Subscribe callbacks and alarms for all devices in one pass.
        foreach (DeviceViewModel device in devices.Where(d => DeviceViewModelValidation.IsValid(d, false) && !d.IsEzvizDevice() && !d.IsDisconnected))
        {
            // Self-monitoring is set up only for valid non-EZVIZ devices not marked as
            // disconnected, and each receives the total number of devices in this batch.
            device.SetSelfMonitoring(licenseViewModel.AppKey!, licenseViewModel.SecretKey!, host.ManageCallbacksForDevice, d => server?.SubscribeToEvents(d), devices.Length);
        }

        // Initial check timers init.
        InitTimerChecks();

        // Fallback: fills the total count if the device imports finished before
        // the server was assigned (host.Server may have been null then).
        host.SyncGlobalDevicesConnected();
    }

    private static void ImportVideoMatrixFromDatabase(DeviceViewModel device, int originalDeviceID, string connectionStringTemp)
    {
        try
        {
            // Reads the alarm-input rows stored in the backup under the device's original ID.
            var videoMatrixData = DatabaseManager.GetAlarmInVideoMatrix(originalDeviceID, connectionStringTemp);

            // With no rows the device's video matrix is left as it was.
            if (videoMatrixData is null || videoMatrixData.Count == 0)
            {
                return;
            }

            // Channel counts come from the first row only. A missing column counts as 0.
            int numAnalogChannels = Convert.ToInt32(videoMatrixData[0].ContainsKey("NumAnalogChannels") ? videoMatrixData[0]["NumAnalogChannels"] : 0);
            int numIPChannels = Convert.ToInt32(videoMatrixData[0].ContainsKey("NumIPChannels") ? videoMatrixData[0]["NumIPChannels"] : 0);

            // One alarm input per row: 4 rows give a matrix with 4 inputs.
            var videoMatrix = new DeviceViewModel.AlarmInVideoMatrix(
                videoMatrixData.Count,
                numAnalogChannels,
                numIPChannels);

            foreach (var alarmData in videoMatrixData)
            {
                int alarmInNumber = Convert.ToInt32(alarmData["AlarmInNumber"]);
                var channelSelections = DatabaseManager.GetChannelSelections(Convert.ToInt32(alarmData["IDAlarmInVideo"]), connectionStringTemp);

                var alarmInVideo = videoMatrix.GetAlarmInVideo(alarmInNumber);
                // Null when the stored alarm input number has no match in the new matrix, and that
                // row is skipped with a warning.
                if (alarmInVideo is null)
                {
                    BRAVANIALogger.Warning(device.LogPrefix, "Can not get the alarmInVideo because the VideoMatrix is not configured during import.");
                    continue;
                }

                foreach (var selection in channelSelections)
                {
                    int channelIndex = Convert.ToInt32(selection["ChannelIndex"]);
                    bool isSelected = Convert.ToBoolean(selection["IsSelected"]);

                    // Indexes beyond the channel list are ignored: with 8 channels, index 8 is
                    // skipped.
                    if (channelIndex < alarmInVideo.ChannelsSelected.Count)
                    {
                        alarmInVideo.ChannelsSelected[channelIndex] = isSelected;
                    }
                }
            }

            // The matrix is assigned and then saved synchronously, so it is stored before the next
            // device is handled on this thread.
            device.VideoMatrix = videoMatrix;
            DevicePersistenceService.SaveDeviceVideoMatrixSync(device);
            BRAVANIALogger.Info(device.LogPrefix, $"VideoMatrix imported from database for device ID {originalDeviceID}.");
        }
        catch (Exception ex)
        {
            // Any error is logged, and the build of the device goes on without the import.
            BRAVANIALogger.Error("GatewayManager | ImportVideoMatrixFromDatabase", $"Error importing VideoMatrix for device {device?.DeviceID}", ex);
        }
    }

    /// <summary>
    /// Filters EZVIZ devices out in place and returns the same collection it was given.
    /// </summary>
    private static SynchronizedObservableCollection<DeviceViewModel> RemoveEzviz(SynchronizedObservableCollection<DeviceViewModel> devicesCollection)
    {
        // Takes a copy first, because Clear empties the collection being filtered.
        List<DeviceViewModel> newList = devicesCollection.ToList();
        devicesCollection.Clear();
        foreach (DeviceViewModel device in newList.Where(device => !device.IsEzvizDevice()))
        {
            devicesCollection.Add(device);
        }

        return devicesCollection;
    }

    /// <summary>
    /// Always logs, even when the total is 0.
    /// </summary>
    private static void LogReadDevicesOK(int total, int disconnected, string source)
    {
        BRAVANIALogger.InfoStatus("[ReadDevices_OK]", $"Total {total} :: Source {source} :: disconnected_by_default {disconnected}");
    }

    private static void LogReadDevicesNoOK(int total, string source)
    {
        // Logs only when at least one device was rejected.
        if (total > 0)
        {
            BRAVANIALogger.InfoStatus("[ReadDevices_NoOK]", $"Total {total} :: Source {source} :: Devices with wrong configuration.");
        }
    }
    #endregion

}
