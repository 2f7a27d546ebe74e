/*
 * Development-only outage test that switches a smart plug off and on through HTTP JSON-RPC calls
 * for a set number of cycles. Before each power cut it marks on the device the start of an offline
 * scenario. RunAsync checks its guards in order (DEV environment, enabled flag, device, host),
 * reads timing settings with fallbacks, and runs the loop. Once the loop has begun, it always ends
 * by sending a final switch-on. PostSwitchSetAsync sends each request, and s_rpcId is a counter
 * shared by all runs in the process.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DeviceLib.Uniview;
using BRAVANIA;

namespace TorraTra.DevTools;

/// <summary>
/// Ensayo opcional: apaga/enciende enchufe Shelly (<c>Switch.Set</c>) varias veces y marca inicio de escenario offline en Uniview.
/// Solo en entorno DEV y si <c>Shelly_Dev_Test_Enabled</c> = true.
/// </summary>
public static class ShellyDisconnectScenarioRunner
{
    /// <summary>
    /// Incremented with Interlocked so that concurrent runs get distinct request ids.
    /// </summary>
    private static int s_rpcId;

    public static async Task RunAsync(UniviewDevice device, string logPrefix, CancellationToken cancellationToken = default)
    {
        // Computed before the guards only so the log messages can report whether the testing
        // values file exists.
        var gvt = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "GlobalValuesTesting.json");
        var gvtPresent = File.Exists(gvt);

        if (Global.AppEnvironment != AppEnvironment.DEV)
        {
            BRAVANIALogger.WarningStatus("ShellyDevTest", "Shelly dev test blocked: application environment is not DEV.");
            return;
        }

        var enabled = Global.GetGlobalConfig("Shelly_Dev_Test_Enabled");
        // bool.TryParse ignores case, so True or TRUE enable the test; a missing, unparsable or
        // false value stops it.
        if (!bool.TryParse(enabled, out var on) || !on)
        {
            BRAVANIALogger.WarningStatus(logPrefix ?? "ShellyDevTest", $"Shelly dev test disabled or missing key. Shelly_Dev_Test_Enabled='{enabled ?? "(null)"}'. " +
                $"GlobalValuesTesting.json exists={gvtPresent} path={gvt}");
            return;
        }

        if (device == null)
        {
            BRAVANIALogger.WarningStatus("ShellyDevTest", "Shelly dev test: no Uniview device.");
            return;
        }

        var host = NormalizeBaseUrl(Global.GetGlobalConfig("Shelly_Dev_Test_Host")?.Trim() ?? "");
        if (string.IsNullOrEmpty(host))
        {
            BRAVANIALogger.WarningStatus(logPrefix ?? "ShellyDevTest",
                $"Shelly dev test: Shelly_Dev_Test_Host is empty after reload. GlobalValuesTesting exists={gvtPresent} path={gvt}");
            return;
        }

        var switchId = ReadNonNegativeInt(Global.GetGlobalConfig("Shelly_Dev_Test_Switch_Id"), 0);
        // Invalid values fall back to defaults: an off time of 0 or abc becomes 60 s, and a switch
        // id of -1 becomes 0. Cycles are then capped at 10000.
        var offSeconds = ReadPositiveInt(Global.GetGlobalConfig("Shelly_Dev_Test_Off_Seconds"), 60);
        var onSeconds = ReadPositiveInt(Global.GetGlobalConfig("Shelly_Dev_Test_On_Seconds"), 60);
        var cycles = ReadPositiveInt(Global.GetGlobalConfig("Shelly_Dev_Test_Cycles"), 5);
        var startDelay = ReadNonNegativeInt(Global.GetGlobalConfig("Shelly_Dev_Test_Start_Delay_Seconds"), 0);
        cycles = Math.Min(cycles, 10000);

        // Each request times out after 20 seconds. The client lives until the cleanup in finally
        // has run.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        var rpcUrl = host.TrimEnd('/') + "/rpc";
        var logTag = logPrefix ?? "ShellyDevTest";
        BRAVANIALogger.InfoStatus(logTag,
            $"Shelly dev test starting | host={host} | cycles={cycles} | off={offSeconds}s | on={onSeconds}s | switchId={switchId}");

        if (startDelay > 0)
        {
            // This wait is outside the try, so cancelling here passes OperationCanceledException
            // to the caller before any switch request is sent.
            await Task.Delay(TimeSpan.FromSeconds(startDelay), cancellationToken).ConfigureAwait(false);
        }

        try
        {
            for (var i = 0; i < cycles; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A wrapper is created and disposed in each cycle just to record the
                // offline-scenario start before the power is cut.
                using (var w = new SDKWrapperUniview(device))
                {
                    w.MarkOfflineScenarioStartUtc();
                }

                BRAVANIALogger.InfoStatus(logTag, $"Shelly dev test cycle {i + 1}/{cycles}: Switch.Set OFF");
                // A failed request throws, which skips the remaining cycles; the general catch
                // logs it.
                await PostSwitchSetAsync(http, rpcUrl, switchId, false, cancellationToken).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(offSeconds), cancellationToken).ConfigureAwait(false);

                BRAVANIALogger.InfoStatus(logTag, $"Shelly dev test cycle {i + 1}/{cycles}: Switch.Set ON");
                await PostSwitchSetAsync(http, rpcUrl, switchId, true, cancellationToken).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(onSeconds), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation inside the loop is logged, not rethrown, so RunAsync completes
            // normally.
            BRAVANIALogger.WarningStatus(logPrefix ?? "ShellyDevTest", "Shelly dev test cancelled.");
        }
        catch (Exception ex)
        {
            BRAVANIALogger.Error(logPrefix ?? "ShellyDevTest", "Shelly dev test failed", ex);
        }
        finally
        {
            try
            {
                // Uses CancellationToken.None so the plug is switched back on even after
                // cancellation; a failure here is only logged.
                await PostSwitchSetAsync(http, rpcUrl, switchId, true, CancellationToken.None).ConfigureAwait(false);
                BRAVANIALogger.InfoStatus(logPrefix ?? "ShellyDevTest", "Shelly dev test: ensure Switch.Set ON (cleanup).");
            }
            catch (Exception ex)
            {
                BRAVANIALogger.WarningStatus(logPrefix ?? "ShellyDevTest", "Shelly cleanup ON failed: " + ex.Message);
            }
        }
    }

    private static async Task PostSwitchSetAsync(HttpClient http, string rpcUrl, int switchId, bool on, CancellationToken ct)
    {
        // Serialized through the JsonPropertyName attributes below as
        // {"id":n,"method":"Switch.Set","params":{"id":switchId,"on":true|false}}.
        var env = new ShellyRpcEnvelope
        {
            Id = Interlocked.Increment(ref s_rpcId),
            Method = "Switch.Set",
            Params = new ShellySwitchSetParams { Id = switchId, On = on }
        };
        var json = JsonSerializer.Serialize(env);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(rpcUrl, content, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // A non-success status throws with the status code and response body; a successful body is
        // not parsed further.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Shelly RPC HTTP {(int)response.StatusCode}: {body}");
        }

        if (string.IsNullOrWhiteSpace(body))
        {
            BRAVANIALogger.Debug("ShellyDevTest", "Shelly RPC empty response body");
        }
    }

    private static string NormalizeBaseUrl(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return "";
        }

        host = host.Trim().TrimEnd('/');
        if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return host;
        }

        return "http://" + host;
    }

    private static int ReadPositiveInt(string? raw, int fallback)
    {
        if (int.TryParse(raw, out var v) && v > 0)
        {
            return v;
        }

        // A fallback of zero or less is raised to 1, so the result is always positive. For
        // example, raw 0 with fallback 60 gives 60.
        return fallback <= 0 ? 1 : fallback;
    }

    private static int ReadNonNegativeInt(string? raw, int fallback)
    {
        if (int.TryParse(raw, out var v) && v >= 0)
        {
            return v;
        }

        // Same pattern, but zero is kept and a negative fallback becomes 0.
        return fallback < 0 ? 0 : fallback;
    }

    private sealed class ShellyRpcEnvelope
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }
        [JsonPropertyName("method")]
        public string Method { get; set; } = "";
        [JsonPropertyName("params")]
        public ShellySwitchSetParams Params { get; set; } = new();
    }

    private sealed class ShellySwitchSetParams
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }
        [JsonPropertyName("on")]
        public bool On { get; set; }
    }
}
