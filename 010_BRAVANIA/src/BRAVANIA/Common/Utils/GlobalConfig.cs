/*
 * Holds the string names under which shared settings are stored, so code that reads a setting uses
 * one constant instead of repeating a literal key. The class has only compile-time constants and
 * no behaviour, and each value is a lookup key rather than the setting itself. A suffix such as
 * Seconds, Minutes or Days in a key records the unit its value is read in, and the Bool prefix
 * marks flags.
 */
using System;

namespace BRAVANIA.Common.Utils
{
    public class GlobalConfig
    {
        /// <summary>
        /// C# const values are copied into every assembly that uses them when it compiles, so a
        /// changed key string needs those assemblies rebuilt. The text must also still match the
        /// name already stored in configuration, or the lookup will stop finding it.
        /// </summary>
        public const string GLOBAL_SETTING_MAX_THREADS = "Max_Threads";
        public const string GLOBAL_SETTING_VIDEO_DOWNLOAD_QUEUE = "Max_VideoQueueDownload";
        public const string GLOBAL_TIMER_HEALTH_MINUTES = "Timer_Health_Minutes";
        public const string GLOBAL_SETTING_TIMER_CONNECTIVITY_SECONDS = "Timer_CheckConnectivity_Seconds";
        public const string GLOBAL_SETTING_MAX_CONCURRENT_CONNECTIVITY_OPS = "Max_Concurrent_Connectivity_Ops";
        public const string GLOBAL_SETTING_DATABASE_ACCESS = "Database_Access";
        public const string GLOBAL_SETTING_DATADOG_APIKEY = "Datadog_Api_Key";
        /// <summary>
        /// Marked obsolete, so any use compiles with a warning, but the key string is still defined
        /// for code that reads it.
        /// </summary>
        [Obsolete]
        public const string GLOBAL_SETTING_PROCESSOR_PARALLEL = "Processor_Parallel";
        [Obsolete]
        public const string GLOBAL_SETTING_MAXDEGREE_PARALLEL = "MaxDegree_Parallel";

        public const string GLOBAL_SETTING_OFFLINE_TIME_TO_NOTIFY = "Offline_Time_To_Notify_Seconds";
        public const string GLOBAL_SETTING_MAX_RECONNECT = "Max_Reconnect";
        public const string GLOBAL_SETTING_BACKUP_RETENTION = "Backup_Retention_Days";
        public const string GLOBAL_SETTING_ENVIROMENT = "Enviroment";

        public const string GLOBAL_PRE_ALARM_SECONDS = "Pre_Alarm_Seconds";
        public const string GLOBAL_POST_ALARM_SECONDS = "Post_Alarm_Seconds";

        public const string GLOBAL_TIMER_SERVER_STATUS_MINUTES = "Timer_Server_Status_Minutes";
        public const string GLOBAL_LOG_NOT_CONTEMPLATED = "Bool_Log_Not_Contemplated";

        public const string GLOBAL_SETTING_MAX_DEVICES = "Max_Devices";

        public const string GLOBAL_SETTING_TIMER_CRASH_LOGGER = "Timer_Crash_Logger_Minutes";

        public const string GLOBAL_SETTING_TIMER_OFFLINE_CONNECTIVITY_TIMER = "Timer_Offline_CheckConnectivity_Minutes";

        public const string GLOBAL_SETTING_FORCE_PORTS_LOG = "Bool_Force_Ports_Log";

        public const string GLOBAL_SETTING_REPORT_WINDOWS_PORTS = "Bool_Report_Windows_Ports";
        public const string GLOBAL_SETTING_CALLBACK_SILENCE_REFRESH_MINUTES = "Callback_Silence_Refresh_Minutes";

        public const string GLOBAL_SETTING_SDK_CONNECTION_TIMEOUT_SECONDS = "Sdk_Connection_Timeout_Seconds";
        public const string GLOBAL_SETTING_RECEIVE_TIMEOUT_SECONDS = "Rev_Timeout_Seconds";
        public const string GLOBAL_SETTING_FILE_REPORT_TIMEOUT_SECONDS = "FileReport_Timeout_Seconds";
        public const string GLOBAL_SETTING_CLOUD_CHECKCONNECTIVITY_INTERVAL_SECONDS = "Cloud_CheckConnectivity_Interval_Seconds";
        public const string GLOBAL_SETTING_SDK_CONNECTION_RETRIES = "Max_Sdk_Connection_Retries";
        public const string GLOBAL_SETTING_TIMER_DISK_STATUS_MINUTES = "Timer_Check_Disk_Status_Minutes";
        public const string GLOBAL_SETTING_MIN_DEVICES_FOR_OFFLINE_RESET = "Min_Devices_For_Offline_Reset";

        // License Constants
        public const string GLOBAL_LICENSE_VALIDATION_URL = "License_Validation_Url";
        public const string GLOBAL_SETTING_LOG_THREADS = "Bool_Log_Threads";

        // SQS Constants
        public const string GLOBAL_SETTING_SQS_QUEUE_URL = "SQS_QUEUE_URL";
        public const string GLOBAL_SETTING_SQS_MAX_RETRIES = "SQS_MAX_RETRIES";
        public const string GLOBAL_SETTING_AWS_ACCESS_KEY = "AWS_ACCESS_KEY_ID";
        public const string GLOBAL_SETTING_AWS_SECRET_KEY = "AWS_SECRET_ACCESS_KEY";
        public const string GLOBAL_SETTING_SQS_POLL_WORKERS = "SQS_POLL_WORKERS";
    }
}
