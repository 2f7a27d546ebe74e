/*
 * Sends unhandled exceptions from the app domain, the WPF dispatcher and unobserved tasks to the
 * error log, and restarts the process when the runtime is about to terminate.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace BRAVANIA.Common.Utils;

public class UnhandledExceptionHandler
{
    /// <summary>
    /// Runs once, on first use of the class; the dispatcher handler is attached only if a WPF
    /// application exists at that moment.
    /// </summary>
    static UnhandledExceptionHandler()
    {
        AppDomain.CurrentDomain.UnhandledException += AppDomainHandler;
        if (System.Windows.Application.Current != null)
        {
            System.Windows.Application.Current.DispatcherUnhandledException += ApplicationHandler;
        }
        TaskScheduler.UnobservedTaskException += UnobservedTaskExceptionHandler;
    }

    /// <summary>
    /// Calling it forces the static constructor, and with it all handler registration, to run.
    /// </summary>
    public static void Init()
    {
    }

    private static void AppDomainHandler(object sender, UnhandledExceptionEventArgs? e)
    {
        if (e != null && e.IsTerminating)
        {
            BRAVANIALogger.Error($"{Global.LOG_GENERIC_SENDER} | {Global.LOG_UNHANDLED_EXCEPTION}", $"AppDomainHandler: Cerrando aplicación...", e.ExceptionObject as Exception);

            BRAVANIALogger.Dispose();

            // A new copy of the same executable starts before the current process kills itself.
            Process.Start(Environment.ProcessPath);
            var pid = Environment.ProcessId;
            if (pid == 0) return;
            Process.GetProcessById(pid)?.Kill();
        }
        else
        {
            BRAVANIALogger.Error($"{Global.LOG_GENERIC_SENDER} | {Global.LOG_UNHANDLED_EXCEPTION}", $"AppDomainHandler", e?.ExceptionObject as Exception);
        }
    }

    private static void ApplicationHandler(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs? e)
    {
        if (e != null)
        {
            // Marking it handled keeps the WPF application running after the error is logged.
            e.Handled = true;
        }

        BRAVANIALogger.Error($"{Global.LOG_GENERIC_SENDER} | {Global.LOG_UNHANDLED_EXCEPTION}", $"ApplicationHandler", e?.Exception);
    }

    private static void UnobservedTaskExceptionHandler(object? sender, UnobservedTaskExceptionEventArgs? e)
    {
        e?.SetObserved();
        BRAVANIALogger.Error($"{Global.LOG_GENERIC_SENDER} | {Global.LOG_UNHANDLED_EXCEPTION}", $"Task: UnobservedTaskExceptionHandler", e?.Exception);
    }
}
