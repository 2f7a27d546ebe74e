using System.IO;
using Microsoft.Win32.TaskScheduler;
using System.Diagnostics;
using System.Windows;

namespace BRAVANIA.Services.Application;
public class ApplicationService : Interfaces.IApplicationService
{
    public void ForceFinishAnyBRAVANIA(string sender)
    {
        string exeName = Global.TorraTraExeName;

        try
        {
            ProcessStartInfo psi = new ProcessStartInfo("taskkill", $"/F /T /IM \"{exeName}\"")
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            BRAVANIALogger.InfoStatus("[STOP_BRAVANIA]", $"La aplicación se ha cerrado (Cerrando todas las instancias) :: Solicitado por: {sender}");
            BRAVANIALogger.Dispose();
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            BRAVANIALogger.Error($"{sender} | Error cerrando aplicación {exeName}.", ex);

            MessageBox.Show(
                $"No se pudo cerrar {exeName}. Ciérralo manualmente desde Task Manager.",
                $"Cerrando {exeName}",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    public void ForceFinishCurrentBRAVANIA(string sender)
    {
        try
        {
            int? currentPid = Environment.ProcessId;

            if (currentPid == 0)
            {
                return;
            }
            else
            {
                BRAVANIALogger.InfoStatus("[STOP_BRAVANIA]", $"La aplicación se ha cerrado :: Solicitado por: {sender} :: PID: {currentPid}");
                BRAVANIALogger.Dispose();
                Process.GetProcessById((int)currentPid)?.Kill();
            }
        }
        catch (Exception ex)
        {
            string? exeName = "BRAVANIA";
            BRAVANIALogger.Error($"{sender} | Error cerrando aplicación {exeName}.", ex);

            MessageBox.Show(
                $"No se pudo cerrar {exeName}. Ciérralo manualmente desde Task Manager.",
                $"Cerrando {exeName}",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    public void RestartBRAVANIA(string sender)
    {
        Process.Start(Environment.ProcessPath);
        ForceFinishCurrentBRAVANIA(sender);
    }

    public void RegisterTaskService(string taskName)
    {
        try
        {
            using var ts = new TaskService();
            if (ts.FindTask(taskName, true) != null) return; // ya existe

            string exePath = Environment.ProcessPath;
            string exeName = Path.GetFileNameWithoutExtension(exePath);

            // Usa wscript oculto con tu .vbs supervisor (evita ventanas)
            string vbsScriptFile = $"\"{Path.Combine(Path.GetDirectoryName(exePath), "Scripts", "BRAVANIASupervisor.vbs")}\"";

            using TaskDefinition taskDefinition = ts.NewTask();
            taskDefinition.RegistrationInfo.Description = "Supervisa y reinicia BRAVANIA si se cierra";

            // Lanza cada 1 minuto indefinidamente, aunque ya exista una instancia
            taskDefinition.Triggers.Add(new TimeTrigger
            {
                StartBoundary = DateTime.Now.AddMinutes(1),
                Repetition = new RepetitionPattern(TimeSpan.FromMinutes(1), TimeSpan.Zero)
            });

            // Acción
            taskDefinition.Actions.Add(new ExecAction("wscript.exe", vbsScriptFile, null));

            taskDefinition.Principal.RunLevel = TaskRunLevel.Highest;

            // Settings que no rompen al evento
            taskDefinition.Settings.DisallowStartIfOnBatteries = false;
            taskDefinition.Settings.StopIfGoingOnBatteries = false;
            taskDefinition.Settings.ExecutionTimeLimit = TimeSpan.Zero;
            taskDefinition.Settings.Priority = ProcessPriorityClass.High;

            ts.RootFolder.RegisterTaskDefinition(taskName, taskDefinition);
        }
        catch
        {
        }
    }
    public void DeleteTaskService(string taskName)
    {
        try
        {
            using (TaskService? ts = new TaskService())
            {
                if (ts.FindTask(taskName, true) != null)
                {
                    ts.RootFolder.DeleteTask(taskName, true);
                }
            }
        }
        catch
        {
        }
    }
}
