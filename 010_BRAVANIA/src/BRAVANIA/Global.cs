/*
 * BRAVANIALogger configures Serilog once and wraps its static log methods, so every message reads
 * "[Connected: n] Message: sender -> text", where n is Global.DevicesConnected. Global holds fixed
 * names, data and log folders under the common application data folder, shared counters and
 * settings. On first use of GetGlobalConfig, settings load from two JSON files into
 * configDictionary, and then the SDK timeouts and the queue flag are derived. Some secret keys
 * fall back to user secrets and environment variables. Init reads Datadog_Logs and Datadog_Api_Key
 * through GetGlobalConfig, so config loading runs before the new logger is set.
 */
using Microsoft.Extensions.Configuration;
using BRAVANIA.Interfaces;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BRAVANIA
{
    public class BRAVANIALogger
    {
        /// <summary>
        /// Environment, AppName, Version, License, ProcessName and ProcessId are filled by the
        /// enrichers in Init; "[Memory usage: 0]" is fixed text.
        /// </summary>
        private const string DefaultOutputTemplateGood = "[{Timestamp:u}][{Environment}][{Level:u5}][{AppName}][v{Version}][{License}][Process: {ProcessName} {ProcessId}][Memory usage: 0]{Message:lj}{NewLine}";
        /// <summary>
        /// Replaces Serilog.Log.Logger, so anything logged before this call goes to whatever logger
        /// was set then. A blank license, storage path or log name throws ArgumentNullException,
        /// and the storage folder is created when missing.
        /// </summary>
        public static void Init(
            string license,
            string storagePath,
            string releaseLogName,
            AppEnvironment appEnvironment,
            string appName,
            string version
            )
        {


            if (string.IsNullOrWhiteSpace(license))
            {
                throw new ArgumentNullException(nameof(license));
            }
            if (string.IsNullOrWhiteSpace(storagePath))
            {
                throw new ArgumentNullException(nameof(storagePath));
            }
            if (string.IsNullOrWhiteSpace(releaseLogName))
            {
                throw new ArgumentNullException(nameof(releaseLogName));
            }

            if (!Directory.Exists(storagePath))
            {
                Directory.CreateDirectory(storagePath);
            }

            // Sends to the Datadog intake over HTTPS on port 443 rather than TCP, retrying up to
            // 10 times.
            Serilog.Sinks.Datadog.Logs.DatadogConfiguration datadogConfig = new Serilog.Sinks.Datadog.Logs.DatadogConfiguration()
            {
                Url = "https://http-intake.logs.datadoghq.eu",
                Port = 443,
                UseSSL = true,
                UseTCP = false,
                MaxRetries = 10,
            };

            // The minimum level is Debug for the whole pipeline, so Verbose events reach no sink.
            var loggerConfiguration = new Serilog.LoggerConfiguration()
                .Enrich.WithProperty("AppName", appName)
                .Enrich.WithProperty("Version", version)
                .Enrich.WithProperty("Environment", appEnvironment)
                .Enrich.WithProperty("License", license)
                .Enrich.WithProcessId()
                .Enrich.WithProperty("ProcessName", Process.GetCurrentProcess().ProcessName)
                .Enrich.FromLogContext()
                .MinimumLevel.Debug()
                .WriteTo.Console(
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Debug,
                    outputTemplate: DefaultOutputTemplateGood
                )
                ;

            // Rolls files daily. Serilog inserts the period into the name before the extension,
            // starts a numbered file once one passes 5,000,000 bytes and keeps at most 100 files.
            // shared lets several processes write the same file.
            var fileLoggerConfiguration = loggerConfiguration
               .WriteTo.File(Path.Combine(storagePath, $"{releaseLogName}_{license}_.log"),
                 outputTemplate: DefaultOutputTemplateGood,
                 fileSizeLimitBytes: 5000000,
                 shared: true,
                 rollingInterval: Serilog.RollingInterval.Day,
                 rollOnFileSizeLimit: true,
                 retainedFileCountLimit: 100)
            ;

            var log_to_datadog = Global.GetGlobalConfig("Datadog_Logs");

            // The cloud sink is added in PROD, or in any environment when Datadog_Logs is exactly
            // "1". Its tags carry environment, version and license, the host is the machine name,
            // and events use the same text template as the console and file sinks.
            if (appEnvironment == AppEnvironment.PROD || log_to_datadog == "1")
            {
                fileLoggerConfiguration = fileLoggerConfiguration
                .WriteTo.DatadogLogs(
                    Global.GetGlobalConfig("Datadog_Api_Key"),
                    appName,
                    appName,
                    Environment.MachineName,
                    new[] { $"env:{appEnvironment}", $"version:{version}", $"license:{license}" },
                    datadogConfig,
                    null,
                    Serilog.Events.LogEventLevel.Information,
                    Serilog.Events.LogEventLevel.Verbose,
                    null,
                    null,
                    -1,
                    null,
                    false,
                    null,
                    new Serilog.Formatting.Display.MessageTemplateTextFormatter(DefaultOutputTemplateGood, CultureInfo.InvariantCulture)
                    , null
                    );
            }

            Serilog.Log.Logger = fileLoggerConfiguration.CreateLogger();
        }

        public static void Fatal(string sender, string message)
        {
            Serilog.Log.Fatal(GetFullMessage(sender, message));
        }

        public static void Error(string sender, string message)
        {
            Serilog.Log.Error(GetFullMessage(sender, message));
        }

        /// <summary>
        /// Logs exactly like Error; the Status variants differ from the plain ones only by name.
        /// </summary>
        public static void ErrorStatus(string sender, string message)
        {
            Serilog.Log.Error(GetFullMessage(sender, message));
        }

        public static void Error(string sender, string message, Exception exception)
        {
            Serilog.Log.Error(GetFullMessage(sender, message, exception));
        }

        /// <summary>
        /// Passes no message, so the text reads "code_exception :: : " followed by the exception
        /// details.
        /// </summary>
        public static void Error(string sender, Exception exception)
        {
            Serilog.Log.Error(GetFullMessage(sender, null, exception));
        }

        public static void Warning(string sender, string message)
        {
            Serilog.Log.Warning(GetFullMessage(sender, message));
        }

        public static void Info(string sender, string message)
        {
            Serilog.Log.Information(GetFullMessage(sender, message));
        }

        public static void Debug(string sender, string message, Exception exception = null)
        {
            Serilog.Log.Debug(GetFullMessage(sender, message, exception) ?? "");
        }

        public static void Debug(string sender, Exception exception)
        {
            Serilog.Log.Debug(GetFullMessage(sender, string.Empty, exception) ?? "");
        }

        public static void Verbose(string sender, string message)
        {
            // Because Init sets the minimum level to Debug, these events are always dropped.
            Serilog.Log.Verbose(GetFullMessage(sender, message) ?? "");
        }

        public static void InfoStatus(string sender, string message)
        {
            Serilog.Log.Information(GetFullMessage(sender, message));
        }

        public static void WarningStatus(string sender, string message)
        {
            Serilog.Log.Warning(GetFullMessage(sender, message));
        }

        public static void Dispose()
        {
            // Flushes buffered events, including any batch still waiting for the cloud sink, so it
            // belongs at shutdown.
            Serilog.Log.CloseAndFlush();
        }

        private static string GetFullMessage(string sender, string message, Exception? exception = null)
        {
            // Exception details are added only when the exception has a non-blank message. With
            // sender "Svc", message "Boom", 3 connected devices and an exception, the result is
            // "[Connected: 3] Message: Svc -> code_exception :: Boom: " plus the GetInnerException
            // text. Without an exception it is "[Connected: 3] Message: Svc -> Boom".
            var exception_str =
               !string.IsNullOrWhiteSpace(exception?.Message) ?
               "code_exception :: " + message + ": " + exception?.GetInnerException()
               : message;


            var connectedToLog = $"[Connected: {Global.DevicesConnected}]";

            return $"{connectedToLog} Message: {sender} -> {exception_str}";
        }
    }

    public static class Global
    {
        public static readonly string SHARED_KEY = "SHARED_KEY_16_CH";
        public static readonly string MANUFACTURER = "Fendator Labs";
        public static readonly string PRODUCT_NAME = "Fendator Device Monitor";
        /// <summary>
        /// Every base folder sits under the common application data folder, then MANUFACTURER and
        /// PRODUCT_NAME. The LOG_BASEDIR_* folders are siblings of the log folder with a suffix,
        /// such as log_sdk.
        /// </summary>
        public static readonly string VIDEO_TEMP_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + MANUFACTURER + "\\" + PRODUCT_NAME + "\\video";
        public static readonly string APP_BASEDIR = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + MANUFACTURER + "\\" + PRODUCT_NAME;
        public static readonly string DATABASE_BASEDIR = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + MANUFACTURER + "\\" + PRODUCT_NAME + "\\bravania_database";
        public static readonly string LOG_BASEDIR = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + MANUFACTURER + "\\" + PRODUCT_NAME + "\\log";
        public static readonly string LOG_BASEDIR_SDK = LOG_BASEDIR + "_sdk";
        public static readonly string LOG_BASEDIR_ML = LOG_BASEDIR + "_ml";
        public static readonly string LOG_BASEDIR_PORTS = LOG_BASEDIR + "_ports";
        public static readonly string LOG_BASEDIR_THREADS = LOG_BASEDIR + "_threads";
        public static int LOG_OPENED_THREADS = 0;
        public static ConcurrentDictionary<string, int> DeviceReconnectAttempts = new ConcurrentDictionary<string, int>();
        public static readonly string LOG_EXTENSION = "log";
        public static readonly string _ENC_APP_SETTINGS_FILE = "enc_appsettings.json";
        public static readonly string _APP_SETTINGS_FILE = "appsettings.json";
        public static readonly string ReleaseLogName = "BRAVANIA_Log";
        public static readonly string AppName = "BRAVANIA";
        public static readonly string LOG_UNHANDLED_EXCEPTION = "Unhandled Exception";
        public static string LOG_GENERIC_SENDER = "BRAVANIA";
        public static string LOG_SENDER_MEMORY_PERFORMANCE = "Memory performance";
        /// <summary>
        /// Set by the static initializer, in declaration order; null when the process has no entry
        /// assembly.
        /// </summary>
        public static string AppVersion = ReadAppVersion();

        private static string? ReadAppVersion()
        {
            var asm = Assembly.GetEntryAssembly();
            if (asm == null)
                return null;

            // Version semántico (no depende del InformationalVersion de ensamblados referenciados)
            var infoVersion = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrEmpty(infoVersion))
            {
                var plus = infoVersion.IndexOf('+');
                // Drops build metadata after '+', so "1.4.2+abc123" becomes "1.4.2".
                return plus < 0 ? infoVersion : infoVersion.Substring(0, plus);
            }

            // Falls back to the four-part assembly version when no informational version is set.
            return asm.GetName().Version?.ToString();
        }
        /// <summary>
        /// Written by ConnectedDevicesRegistry and read in every log line and in the port threshold
        /// of SystemInformation.
        /// </summary>
        public static int DevicesConnected { get; set; }
        public static int AlarmsCallbackRegistered { get; set; }
        public static int ExceptionsCallbackRegistered { get; set; }

        /// <summary>
        /// Set only in InitializeRuntimeGlobalsFromConfigDictionary.
        /// </summary>
        public static bool IsSqsEnabled { get; private set; }

        public static string LicenseId { get; set; }

        /// <summary>
        /// Cleared and refilled on each load, and a later file overwrites an earlier file's value
        /// for the same key.
        /// </summary>
        public static Dictionary<string, string> configDictionary = new Dictionary<string, string>();

        public static AppEnvironment AppEnvironment { get; set; }

        public static string GetGlobalConfig(string key)
        {
            if (key == "Database_Access")
            {
                // Checks the dictionary without triggering a load, then this assembly's user
                // secrets, then the BRAVANIA_DATABASE_ACCESS environment variable. When all are blank
                // it throws, which stops start-up.
                if (configDictionary.TryGetValue(key, out var storedCfg) && !string.IsNullOrWhiteSpace(storedCfg))
                    return storedCfg;
                var cfgSecret = new ConfigurationBuilder()
                    .AddUserSecrets(Assembly.GetExecutingAssembly())
                    .Build();
                var sqlcipherKey = cfgSecret["BRAVANIA_DATABASE_ACCESS"] ?? Environment.GetEnvironmentVariable("BRAVANIA_DATABASE_ACCESS");
                if (string.IsNullOrWhiteSpace(sqlcipherKey))
                    throw new InvalidOperationException("Falta el secreto BRAVANIA_DATABASE_ACCESS. La aplicación no puede arrancar sin la clave de cifrado de la base de datos.");
                return sqlcipherKey;
            }

            try
            {
                // Loads the JSON files when the dictionary is empty.
                if (configDictionary.Count == 0)
                    LoadGlobalConfigToDictionary();

                // A key that is present but blank falls through to the fallbacks below.
                if (configDictionary.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                    return value;

                // These two keys fall back to user secrets and then environment variables when the
                // files leave them blank.
                if (key == "Datadog_Api_Key")
                {
                    return new ConfigurationBuilder()
                        .AddUserSecrets(Assembly.GetExecutingAssembly())
                        .Build()["DATADOG_API_KEY"] ?? Environment.GetEnvironmentVariable("DATADOG_API_KEY");
                }
                if (key == "License_Validation_Url")
                {
                    return new ConfigurationBuilder()
                        .AddUserSecrets(Assembly.GetExecutingAssembly())
                        .Build()["LICENSE_VALIDATION_URL"] ?? Environment.GetEnvironmentVariable("LICENSE_VALIDATION_URL");
                }
                // Returns null when the key is absent, or the stored blank text when it is present
                // but blank.
                return value;
            }
            catch (InvalidOperationException)
            {
                // InvalidOperationException, which AddUserSecrets raises when the assembly has no
                // user secrets id, propagates unlogged; other failures are logged and return null.
                throw;
            }
            catch (Exception exc)
            {
                // This calls the Error(sender, exception) overload, so the text is logged as the
                // sender.
                BRAVANIALogger.Error($"Error al recoger la variable {key} del diccionario de configuración", exc);
                return null;
            }
        }

        public static void LoadGlobalConfigToDictionary()
        {
            try
            {
                // Clearing first keeps keys removed from the files from surviving a reload.
                configDictionary.Clear();

                var consideredPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "GlobalValuesUser.json"));
                if (File.Exists(consideredPath))
                    MergeJsonFileIntoDictionary(consideredPath, configDictionary);

                // The Dev file is merged after the User file, so its values win for keys present
                // in both.
                var consideredDevPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "GlobalValuesDev.json"));
                if (File.Exists(consideredDevPath))
                    MergeJsonFileIntoDictionary(consideredDevPath, configDictionary);

                // Derived values are refreshed after each merge; a read or parse failure skips
                // this step and is logged.
                InitializeRuntimeGlobalsFromConfigDictionary();
            }
            catch (Exception exc)
            {
                BRAVANIALogger.Error("Error al cargar el diccionario de configuración", exc);
            }
        }

        private static void MergeJsonFileIntoDictionary(string path, Dictionary<string, string> target)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return;

            var text = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(text);
            // The root must be a JSON object, otherwise enumeration throws and the load is logged
            // as an error. String values are stored without quotes and numbers as written, so
            // "Sqs_Queue": 1 and "Sqs_Queue": "1" both store "1".
            foreach (var prop in doc.RootElement.EnumerateObject())
                target[prop.Name] = prop.Value.ToString();
        }

        /// <summary>
        /// Parsea campos del diccionario a tipos usados en runtime (SDK, Sqs_Queue).
        /// Llamar al cargar <c>configDictionary</c> o tras cambiar claves relevantes.
        /// </summary>
        public static void InitializeRuntimeGlobalsFromConfigDictionary()
        {
            // These properties stay 0 until this runs. With the defaults, 10 s × 2 retries + 2
            // gives 22 s; with 5 and 3 configured it gives 17 s.
            SDKTimeoutSeconds = GetPositiveIntConfigOrDefault("Sdk_Connection_Timeout_Seconds", DEFAULT_SDK_TIMEOUT_SECONDS);
            SDKConnectionRetries = GetPositiveIntConfigOrDefault("Max_Sdk_Connection_Retries", DEFAULT_SDK_CONNECTION_RETRIES);
            SDKTimeoutSecondsByRetries = Math.Max(
                SDKTimeoutSeconds * SDKConnectionRetries + EXTRA_SDK_TIMEOUT_SECONDS,
                MIN_SDK_TIMEOUT_SECONDS_BY_RETRIES);

            // Only the exact text "1" enables the queue; "true" does not. The dictionary is read
            // directly, as GetGlobalConfig would reload an empty one and land here again.
            IsSqsEnabled = configDictionary.TryGetValue("Sqs_Queue", out var sqsQueue) && sqsQueue == "1";
        }

        private static int GetPositiveIntConfigOrDefault(string key, int defaultValue)
        {
            // A missing, non-numeric, zero or negative value gives the default, so "0" for the
            // timeout yields 10.
            if (!configDictionary.TryGetValue(key, out var raw))
                return defaultValue;
            if (!int.TryParse(raw, out var parsed))
                return defaultValue;
            return parsed <= 0 ? defaultValue : parsed;
        }

        #region global configuratuion_parameters

        /// <summary>
        /// ForcePortsLog makes every port report write its file, and ReportWindowsPorts adds a
        /// machine-wide count; SystemInformation reads both.
        /// </summary>
        public static bool ForcePortsLog { get; set; }
        public static bool ReportWindowsPorts { get; set; }

        public static readonly string UNKNOWN_STRING = "-";
        public static readonly string UNIVIEW_STRING = "Uniview";
        public static readonly string SAFIRESMART_STRING = "FendatorSmart";
        public static readonly string EZVIZ_STRING = "Ezviz";
        public static readonly string HIKVISION_STRING = "Hikvision";
        public static readonly string DAHUA_STRING = "Dahua";

        // SDK (global para todos los dispositivos). Sobreescritos por Sdk_Connection_Timeout_Seconds y Max_Sdk_Connection_Retries en el diccionario.
        private const int DEFAULT_SDK_TIMEOUT_SECONDS = 10;
        private const int DEFAULT_SDK_CONNECTION_RETRIES = 2;
        private const int EXTRA_SDK_TIMEOUT_SECONDS = 2;
        private const int MIN_SDK_TIMEOUT_SECONDS_BY_RETRIES = 1;
        public static int SDKTimeoutSeconds { get; set; }
        public static int SDKConnectionRetries { get; set; }
        public static int SDKTimeoutSecondsByRetries {  get; set; }

        #endregion

        public static string UUID_STRING = "UUID";

        public static string TorraTraExeName = $"BRAVANIA.TorraTra.exe";
        public static string BRAVANIASupervisor = $"BRAVANIA.Supervisor";
        public static string BRAVANIASupervisor_Logon = $"BRAVANIA.Supervisor_Logon";

    }
}
