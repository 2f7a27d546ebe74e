/*
 * Stand-in for the Serilog.Sinks.Datadog.Logs package (not served here): the cloud log intake can't
 * be reached, so the sink that BRAVANIALogger adds in PROD keeps its signature and writes the
 * formatted events to the standard error stream instead of sending them.
 */
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;

namespace Serilog.Sinks.Datadog.Logs
{
    public class DatadogConfiguration
    {
        public string Url { get; set; }
        public int Port { get; set; }
        public bool UseSSL { get; set; }
        public bool UseTCP { get; set; }
        public int MaxRetries { get; set; }
    }

    internal class DatadogStandInSink(ITextFormatter formatter) : ILogEventSink
    {
        public void Emit(LogEvent logEvent) => formatter.Format(logEvent, Console.Error);
    }
}

namespace Serilog
{
    public static class DatadogLogsStandInExtensions
    {
        public static LoggerConfiguration DatadogLogs(this LoggerSinkConfiguration sinkConfiguration, string apiKey, string source, string service,
            string host, string[] tags, Sinks.Datadog.Logs.DatadogConfiguration configuration, object configurationSection,
            LogEventLevel logLevel, LogEventLevel minimumLevel, int? batchSizeLimit, TimeSpan? period, int queueLimit,
            Action<Exception> exceptionHandler, bool detectTCPDisconnection, object client, ITextFormatter formatter, object maxMessageSize)
            => sinkConfiguration.Sink(new Sinks.Datadog.Logs.DatadogStandInSink(formatter), logLevel);
    }
}
