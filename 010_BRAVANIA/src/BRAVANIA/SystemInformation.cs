/*
 * Reports the machine id from the registry and logs process health: private memory, connection
 * count, threads, private working set and CPU. DisplayMemoryUsageReturnPorts drives the report. It
 * runs PowerShell netstat through PerformLogPorts, which saves the raw lines to a .ports file when
 * forced or when the count exceeds a threshold derived from Global.DevicesConnected. It then
 * samples two performance counters. One call blocks for the PowerShell runs plus about 400 ms of
 * counter sampling.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using BRAVANIA.Interfaces;

namespace BRAVANIA
{
    public sealed class SystemInformation : ISystemInformation, IDisposable
    {
        /// <summary>
        /// Rough number of connections held per device session, used to scale the threshold.
        /// </summary>
        private const int PORTS_PER_DEVICE_APROX = 8;

        public string GetWindowsDeviceId()
        {
            // The fallback id uses the current millisecond, 0 to 999, as in "Unknown_347".
            string guid = "Unknown_" + DateTime.UtcNow.Millisecond.ToString();
            try
            {
                string soft_reg_key = @"SOFTWARE\Microsoft\SQMClient";
                RegistryKey registry_key = null;
                // 64bit or 32bit
                if (Environment.Is64BitOperatingSystem)
                    registry_key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                else
                    registry_key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

                // A missing key or value keeps the fallback id. Braces are trimmed, so "{ABC-123}"
                // becomes "ABC-123". Both keys are closed when done.
                using (registry_key)
                using (var sub_key = registry_key.OpenSubKey(soft_reg_key))
                {
                    var machine_id_object = sub_key?.GetValue("MachineId");
                    if (machine_id_object != null)
                        guid = machine_id_object.ToString().Trim(new char[] { '{', '}' }); // replace arround "{" and "}" caracters
                }
            }
            catch (Exception ex)
            {
                // Errors are logged at Debug, and the fallback id is returned.
                BRAVANIALogger.Debug("DeviceInformation | GetWindowsDeviceId", "Set device id: " + guid, ex);
            }
            return guid;
        }

        /// <summary>
        /// Muestra la información de memoria y conexiones de puertos usados por el proceso.
        /// </summary>
        /// <param name="sender">Emisor</param>
        /// <param name="forceGC">True para llamdad mediante timer</param>
        /// <returns>Puertos bravania</returns>
        public int DisplayMemoryUsageReturnPorts(string sender, bool forceGC)
        {
            // Returns the BRAVANIA connection count, or 0 when anything in the block throws; the
            // exception is logged at Debug.
            int portsBravania = 0;
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    long memory = process.PrivateMemorySize64;

                    // A full blocking collection runs only with forceGC and private memory above
                    // 600 MB. Collecting again after the finalizer wait also reclaims objects
                    // released by finalizers.
                    if (forceGC && ((memory / 1024 / 1024) > 600)) // Si la memória es superior a > 600 MB se produce el bloqueo de la aplicación. En caso de superior llamada GC
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                    }

                    float MB = 1024.0f * 1024.0f;
                    // El numero máximo de puertos calculado por proceso BRAVANIA. Ideal para Windows Powershell
                    var maxPortsAlowed = (18 + (PORTS_PER_DEVICE_APROX * Global.DevicesConnected)) * 2; // Fuzz at 2 is enough

                    // Ejecutar la query específica para el proceso BRAVANIA
                    string query = $"-Command netstat -ano | Select-String ((Get-Process | Where-Object {{ $_.ProcessName -eq '{process.ProcessName.Replace("'", "''")}' }}).Id | ForEach-Object {{ '\\s' + $_ + '\\s*$' }})";
                    // The threshold doubles a base of 18 plus 8 per connected device: 5 devices
                    // give (18 + 40) × 2 = 116 lines, and none gives 36. The query keeps the
                    // netstat -ano lines whose last column, the owning process id, is the id of a
                    // process with this process's name, so ports or other ids containing those
                    // digits do not count. Single quotes are doubled for PowerShell.
                    portsBravania = PerformLogPorts(Global.LOG_BASEDIR_PORTS, $"{Global.ReleaseLogName}_{Global.LicenseId}", maxPortsAlowed, query, Global.ForcePortsLog);

                    string portsWindows = string.Empty;
                    if (Global.ReportWindowsPorts)
                    {
                        // Ejecutar la query para obtener todos los puertos del sistema
                        string query_windows = $"-Command netstat -ano";
                        // The machine-wide listing uses the same threshold, plus a "_windows" tag
                        // in the file name.
                        var portsWindows_count = PerformLogPorts(Global.LOG_BASEDIR_PORTS, $"{Global.ReleaseLogName}_{Global.LicenseId}", maxPortsAlowed, query_windows, Global.ForcePortsLog, "_windows");
                        portsWindows = $" | PortsBRAVANIA/PortsWindows {portsBravania}/{portsWindows_count}";
                    }

                    // Private memory is printed in MB; the PC and CPU values each take about 200
                    // ms to sample.
                    BRAVANIALogger.InfoStatus(sender, $"Private {(memory / MB):F5} | Ports {portsBravania} | Threads {process.Threads?.Count} | PC {CalculateMemoryForPC(process.ProcessName)} | CPU {CalculateCPUUsageForPC(process.ProcessName)}{portsWindows}");
                }
            }
            catch (Exception exception)
            {
                BRAVANIALogger.Debug("DisplayMemoryUsage", exception);
            }

            return portsBravania;
        }


        private string CalculateCPUUsageForPC(string processName)
        {
            using var cpuUsageCounter = new PerformanceCounter("Process", "% Processor Time", processName);
            // The first NextValue of this rate counter returns 0, so a second sample 200 ms later
            // gives the rate. Dividing by the processor count turns it into a share of the whole
            // machine, so 50 on 4 cores shows "12.50 %".
            cpuUsageCounter.NextValue();
            Thread.Sleep(200);
            float cpuUsage = cpuUsageCounter.NextValue() / Environment.ProcessorCount;
            return cpuUsage.ToString("F2") + " %";
        }

        private string CalculateMemoryForPC(string processName)
        {
            using var ramCounter = new PerformanceCounter("Process", "Working Set - Private", processName);
            ramCounter.NextValue();
            Thread.Sleep(200);
            // Converts bytes to GB, so 536,870,912 bytes shows "0.50 GB".
            float ramUsage = ramCounter.NextValue() / 1024.0f / 1024.0f / 1024.0f; // MB => (1024 * 1024) || GB => (1024 * 1024 * 1024)
            return ramUsage.ToString("F2") + " GB";
        }   

        // Método para ejecutar la query y registrar resultados
        private int PerformLogPorts(string logPath, string logFileName, int maxPortsAlowed, string query, bool forceLog, string logFileNameTag="")
        {
            Process process = new Process()
            {
                StartInfo = new ProcessStartInfo("powershell.exe", query)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };

            process.Start();
            // Reading all output before WaitForExit keeps the child from blocking on a full output
            // pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            process.Dispose();

            // The count is every non-empty output line, so for the unfiltered listing it includes
            // netstat's header lines.
            string[] lines = output.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            Directory.CreateDirectory(logPath);
            if (forceLog || lines.Length > maxPortsAlowed)
            {
                // The file name carries a minute stamp, so a second write in the same minute
                // overwrites the file.
                File.WriteAllLines($"{logPath}\\{logFileName}_{DateTime.Now.ToString("yyyyMMdd_HHmm")}{logFileNameTag}.ports", lines);
            }

            return lines.Length;
        }

        public void Dispose()
        {

        }
    }
}
