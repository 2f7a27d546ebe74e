/*
 * Computes a linear estimate of how many seconds a device stays offline during a firmware upgrade,
 * plus a symmetric interval around it. Callers build an input, whose constructor clamps the
 * values, and can pass options, for example from LoadOptionsFromGlobal. Predict combines them into
 * a result. The result carries the expected value, the bounds, the input's model version and a
 * fixed formula note.
 */
using System;
using System.Globalization;

namespace BRAVANIA.DeviceLib.Uniview.OfflineTimePrediction;

/// <summary>
/// Invoer voor offline predictie — zelfde grootheden die de Uniview-firmware-upgrade raakt.
/// </summary>
public sealed class UniviewOfflinePredictionInput
{
    /// <summary>
    /// Values are clamped rather than rejected. Timeouts and retries below 1 become 1 and a
    /// negative keep-alive delay becomes 0, so a retry count of -3 is treated as 1.
    /// </summary>
    public UniviewOfflinePredictionInput(
        int sdkConnectionTimeoutSeconds,
        int maxSdkConnectionRetries,
        int revTimeoutSeconds,
        int keepAliveCallbackDelayMs = 0,
        string? modelVersion = null)
    {
        SdkConnectionTimeoutSeconds = Math.Max(1, sdkConnectionTimeoutSeconds);
        MaxSdkConnectionRetries = Math.Max(1, maxSdkConnectionRetries);
        RevTimeoutSeconds = Math.Max(1, revTimeoutSeconds);
        KeepAliveCallbackDelayMs = Math.Max(0, keepAliveCallbackDelayMs);
        // A null or blank version falls back to DefaultModelVersion.
        ModelVersion = string.IsNullOrWhiteSpace(modelVersion) ? UniviewOfflineTimePredictor.DefaultModelVersion : modelVersion;
    }

    public int SdkConnectionTimeoutSeconds { get; }
    public int MaxSdkConnectionRetries { get; }
    public int RevTimeoutSeconds { get; }
    public int KeepAliveCallbackDelayMs { get; }
    public string ModelVersion { get; }
}

/// <summary>
/// Startconfiguratie — uitsluitend offline. Coëfficienten via <see cref="BRAVANIA.Global"/>-keys <c>Offline_Prediction_*</c>.
/// </summary>
public sealed class UniviewOfflinePredictionOptions
{
    /// <summary>
    /// Compiled defaults, kept whenever no configuration key overrides them.
    /// </summary>
    public double BaseOffsetSeconds { get; set; } = 5.1;
    public double CoefRevSeconds { get; set; } = 1.5;
    public double CoefSdkTimeoutSeconds { get; set; } = 1.18;
    public double CoefRetries { get; set; } = 5.5;

    /// <summary>
    /// The half-width grows by a fixed amount per retry, and per second only for the part of the
    /// Rev timeout above the threshold.
    /// </summary>
    public double HalfWidthBaseSeconds { get; set; } = 6.0;
    public double HalfWidthPerRetrySeconds { get; set; } = 1.0;
    public double HalfWidthRevThresholdSeconds { get; set; } = 5.0;
    public double HalfWidthPerRevBeyondThresholdSeconds { get; set; } = 1.5;
}

/// <summary>
/// Uitkomst: E[t], interval, model-id, toelichting.
/// </summary>
public sealed class UniviewOfflinePredictionResult
{
    /// <summary>
    /// Stores the values as given; the bounds are clamped in Predict, not here.
    /// </summary>
    public UniviewOfflinePredictionResult(
        double expectedSeconds,
        double minSeconds,
        double maxSeconds,
        string modelVersion,
        string modelNote)
    {
        ExpectedSeconds = expectedSeconds;
        MinSeconds = minSeconds;
        MaxSeconds = maxSeconds;
        ModelVersion = modelVersion;
        ModelNote = modelNote;
    }

    public double ExpectedSeconds { get; }
    public double MinSeconds { get; }
    public double MaxSeconds { get; }
    public string ModelVersion { get; }
    public string ModelNote { get; }
}

/// <summary>
/// <para>
/// <b>Alleen offline.</b> Lineaire schatting van <c>t_upgrade</c> (reboot + SDK-verbinding + optionele keep-alive),
/// met een interval dat groeit met het aantal Sdk-retries en de Rev-timeout boven een drempel.
/// </para>
/// <para>
/// Alle runtime-coëfficienten: <b>alleen offline</b> via <see cref="BRAVANIA.Global"/> (appsettings), plus optioneel per
/// contructie <see cref="UniviewOfflinePredictionOptions"/>.
/// </para>
/// </summary>
public static class UniviewOfflineTimePredictor
{
    /// <summary>Identificator in telemetrie en run-logs.</summary>
    public const string DefaultModelVersion = "v1-linear";

    /// <summary>
    /// Worked example with default options: Sdk 10, Retries 3, Rev 10 and a 2000 ms keep-alive give
    /// expected 5.1 + 15 + 11.8 + 16.5 + 2 = 50.4. Rev exceeds the threshold by 5, so halfWidth is
    /// 6 + 3 + 7.5 = 16.5, and the interval runs from 33.9 to 66.9.
    /// </summary>
    public static UniviewOfflinePredictionResult Predict(
        UniviewOfflinePredictionInput input,
        UniviewOfflinePredictionOptions? options = null)
    {
        // A null argument uses the compiled defaults, not configuration. Callers who want the
        // configured coefficients must pass the result of LoadOptionsFromGlobal.
        options ??= new UniviewOfflinePredictionOptions();

        // Converts milliseconds to seconds, so 2500 ms adds 2.5 to the expected value.
        double keepAliveDelaySeconds = input.KeepAliveCallbackDelayMs / 1000.0;

        double expected =
            options.BaseOffsetSeconds
            + options.CoefRevSeconds * input.RevTimeoutSeconds
            + options.CoefSdkTimeoutSeconds * input.SdkConnectionTimeoutSeconds
            + options.CoefRetries * input.MaxSdkConnectionRetries
            + keepAliveDelaySeconds;

        double revExcess = Math.Max(0.0, input.RevTimeoutSeconds - options.HalfWidthRevThresholdSeconds);
        double halfWidth =
            options.HalfWidthBaseSeconds
            + options.HalfWidthPerRetrySeconds * input.MaxSdkConnectionRetries
            + options.HalfWidthPerRevBeyondThresholdSeconds * revExcess;

        // The lower bound is floored at zero, so the interval never starts below zero.
        double min = Math.Max(0.0, expected - halfWidth);
        // Keeps the upper bound at least equal to the lower one. A negative configured half-width
        // then collapses the interval to the lower bound instead of inverting it.
        double max = Math.Max(min, expected + halfWidth);

        // The note describes the formula only and records none of the coefficient values used.
        string note =
            "linear(base+coefRev*Rev+coefSdk*Sdk+coefRetries*Retries+keepAliveDelay); " +
            "halfWidth=base+perRetry*Retries+perRevBeyondThreshold*max(0,Rev-threshold)";

        return new UniviewOfflinePredictionResult(
            expected, min, max, input.ModelVersion, note);
    }

    /// <summary>Laadt optionele overrides uit <see cref="BRAVANIA.Global"/>.</summary>
    public static UniviewOfflinePredictionOptions LoadOptionsFromGlobal()
    {
        // Each key overrides its own coefficient independently. A missing, blank or unparsable
        // value leaves that coefficient at its compiled default.
        var o = new UniviewOfflinePredictionOptions();
        if (TryParseDouble(BRAVANIA.Global.GetGlobalConfig("Offline_Prediction_Base_Offset_Seconds"), out var v))
            o.BaseOffsetSeconds = v;
        if (TryParseDouble(BRAVANIA.Global.GetGlobalConfig("Offline_Prediction_Coef_Rev"), out v))
            o.CoefRevSeconds = v;
        if (TryParseDouble(BRAVANIA.Global.GetGlobalConfig("Offline_Prediction_Coef_Sdk_Timeout"), out v))
            o.CoefSdkTimeoutSeconds = v;
        if (TryParseDouble(BRAVANIA.Global.GetGlobalConfig("Offline_Prediction_Coef_Retries"), out v))
            o.CoefRetries = v;
        if (TryParseDouble(BRAVANIA.Global.GetGlobalConfig("Offline_Prediction_HalfWidth_Base_Seconds"), out v))
            o.HalfWidthBaseSeconds = v;
        if (TryParseDouble(BRAVANIA.Global.GetGlobalConfig("Offline_Prediction_HalfWidth_Per_Retry_Seconds"), out v))
            o.HalfWidthPerRetrySeconds = v;
        if (TryParseDouble(BRAVANIA.Global.GetGlobalConfig("Offline_Prediction_HalfWidth_Rev_Threshold_Seconds"), out v))
            o.HalfWidthRevThresholdSeconds = v;
        if (TryParseDouble(BRAVANIA.Global.GetGlobalConfig("Offline_Prediction_HalfWidth_Per_Rev_Beyond_Threshold_Seconds"), out v))
            o.HalfWidthPerRevBeyondThresholdSeconds = v;
        return o;
    }

    /// <summary>
    /// Default <c>v1-linear</c>; anders de getrimde waarde van <c>Offline_Prediction_Model_Version</c>.
    /// </summary>
    public static string GetModelVersionFromGlobal()
    {
        var m = BRAVANIA.Global.GetGlobalConfig("Offline_Prediction_Model_Version");
        return string.IsNullOrWhiteSpace(m)
            ? DefaultModelVersion
            : m.Trim();
    }

    /// <summary>
    /// Tries the invariant culture first, so "1.5" always reads with a dot as the decimal point. It
    /// then tries the current culture, so under a comma-decimal culture "1,5" also reads as 1.5.
    /// NumberStyles.Float allows no thousands separators, and on failure value is left at 0.
    /// </summary>
    private static bool TryParseDouble(string? raw, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

}
