/*
 * Defines the record written to the telemetry log for each prediction: the input settings, the
 * expected value and interval, and an optional observed offline time with its source. Its two
 * computed properties have getters only, so System.Text.Json writes them alongside the stored
 * values.
 */
using System;

namespace BRAVANIA.DeviceLib.Uniview.OfflineTimePrediction;

public sealed class UniviewOfflinePredictionComparisonEvent
{
    /// <summary>Fixed value for filtering and versioning.</summary>
    public string EventType { get; set; } = "uniview_offline_prediction_compare";
    public DateTime UtcTimestamp { get; set; }
    public string DeviceId { get; set; }
    public string LogPrefix { get; set; }
    public int SdkConnectionTimeoutSeconds { get; set; }
    public int MaxSdkConnectionRetries { get; set; }
    public int RevTimeoutSeconds { get; set; }
    public int KeepAliveCallbackDelayMs { get; set; }
    public double PredictedExpectedSeconds { get; set; }
    public double PredictedMinSeconds { get; set; }
    public double PredictedMaxSeconds { get; set; }
    public string ModelVersion { get; set; } = "";
    /// <summary>
    /// Null means no observation yet, which makes both computed properties null as well.
    /// </summary>
    public double? ObservedSeconds { get; set; }
    public string ObservedSource { get; set; } = "unknown";

    /// <summary>Observed minus predicted expected (seconds), when observed is set.</summary>
    public double? AbsoluteErrorSeconds =>
        ObservedSeconds.HasValue ? ObservedSeconds.Value - PredictedExpectedSeconds : null;

    /// <summary>
    /// Both bounds are inclusive: with min 33.9 and max 66.9, an observation of exactly 66.9 counts
    /// as inside.
    /// </summary>
    public bool? InsidePredictedInterval =>
        ObservedSeconds.HasValue
            ? ObservedSeconds.Value >= PredictedMinSeconds && ObservedSeconds.Value <= PredictedMaxSeconds
            : null;
}
