/*
 * Appends one JSON line per prediction-comparison event to a log file, but only while a
 * configuration flag allows it. TryAppend reads the flag, resolves the path and serializes the
 * event. Under one static lock it then rotates an oversized file before appending. Failures are
 * logged as warnings, not thrown to the caller.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BRAVANIA.DeviceLib.Uniview.OfflineTimePrediction;

/// <summary>
/// Thread-safe NDJSON-logger voor offline predictie-evaluatie.
/// Schrijft naar <see cref="BRAVANIA.Global.LOG_BASEDIR_ML"/> tenzij <c>Offline_Prediction_Telemetry_File</c> een absoluut pad bevat.
/// Rotatie: bestaande groter dan <c>Offline_Prediction_Telemetry_Max_Bytes</c> (default 10 MiB) wordt hernoemd voor nieuw schrijven.
/// </summary>
public static class OfflinePredictionTelemetryStore
{
    private const long DefaultMaxBytes = 10L * 1024 * 1024;
    private static readonly object s_fileLock = new();
    /// <summary>
    /// Compact output keeps each event on a single line, as the NDJSON format requires.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    public static void TryAppend(UniviewOfflinePredictionComparisonEvent evt)
    {
        try
        {
            if (!IsTelemetryEnabled())
                return;

            var path = ResolvePath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var line = JsonSerializer.Serialize(evt, s_jsonOptions) + Environment.NewLine;
            lock (s_fileLock)
            {
                // If rotation fails it only logs a warning, and the line is still appended to the
                // existing oversized file.
                MaybeRotate(path);
                File.AppendAllText(path, line);
            }
        }
        catch (Exception ex)
        {
            BRAVANIA.BRAVANIALogger.WarningStatus(nameof(OfflinePredictionTelemetryStore), $"Append failed: {ex.Message}");
        }
    }

    private static bool IsTelemetryEnabled()
    {
        try
        {
            var raw = BRAVANIA.Global.GetGlobalConfig("Offline_Prediction_Telemetry_Enabled") ?? "";
            // Only a value that parses as true enables logging, case-insensitively and ignoring
            // surrounding whitespace. A missing, empty or malformed value, or a failing lookup,
            // disables it.
            return bool.TryParse(raw.Trim(), out var v) && v;
        }
        catch
        {
            return false;
        }
    }

    private static string ResolvePath()
    {
        string fileOrPath = BRAVANIA.Global.GetGlobalConfig("Offline_Prediction_Telemetry_File") ?? "";
        if (string.IsNullOrWhiteSpace(fileOrPath))
            fileOrPath = "uniview_offline_prediction_telemetry.ndjson";
        // An absolute path is used as given. A relative one, subfolders included, goes under the
        // ML log directory, or under the application base directory when that is blank.
        if (Path.IsPathRooted(fileOrPath))
            return fileOrPath;

        string baseDir = BRAVANIA.Global.LOG_BASEDIR_ML;
        if (string.IsNullOrWhiteSpace(baseDir))
            baseDir = AppDomain.CurrentDomain.BaseDirectory;

        return Path.Combine(baseDir, fileOrPath);
    }

    private static void MaybeRotate(string path)
    {
        try
        {
            if (!File.Exists(path))
                return;

            var max = ReadMaxBytes();
            var fi = new FileInfo(path);
            // Rotation starts once the size reaches the limit, not only after it exceeds it.
            if (fi.Length < max)
                return;

            // The backup name has one-second resolution, so a same-named backup is deleted first
            // to keep the move from colliding.
            string bak = path + "." + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + ".bak";
            if (File.Exists(bak))
                File.Delete(bak);
            File.Move(path, bak);
        }
        catch (Exception ex)
        {
            BRAVANIA.BRAVANIALogger.WarningStatus(nameof(OfflinePredictionTelemetryStore), $"Rotation skipped: {ex.Message}");
        }
    }

    private static long ReadMaxBytes()
    {
        var raw = BRAVANIA.Global.GetGlobalConfig("Offline_Prediction_Telemetry_Max_Bytes") ?? "";
        // Limits of 4096 bytes or less, and unparsable text, fall back to 10 MiB.
        if (long.TryParse(raw.Trim(), out long v) && v > 4096)
            return v;
        return DefaultMaxBytes;
    }
}
