/*
 * Records repair-helper telemetry events in a static in-memory list and, on Flush, writes them all
 * as one JSON payload file in a pending-telemetry folder under the configured data directory.
 * Initialize must run before Flush. It sets the app version and the pending folder, and without it
 * Flush writes nothing. Each payload from this process carries the same random session id, created
 * once when the class is first used. Writing is best-effort: a failure is logged through
 * AuditLogger and never reaches the caller.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using WorkBuddyRepair.Config;

namespace WorkBuddyRepair.Logger;

public sealed class TelemetryEvent
{
    [JsonProperty("name")]       public string Name { get; set; } = "";
    [JsonProperty("timestamp")]  public string Timestamp { get; set; } = "";
    [JsonProperty("issueKind")]  public string? IssueKind { get; set; }
    [JsonProperty("status")]     public string? Status { get; set; }
    /// <summary>
    /// The property-level Include overrides the serializer-wide Ignore, so costMs is written even
    /// when it is 0.
    /// </summary>
    [JsonProperty("costMs", DefaultValueHandling = DefaultValueHandling.Include)] public long CostMs { get; set; }
    [JsonProperty("errorMsg")]   public string? ErrorMsg { get; set; }
    [JsonProperty("via")]        public string? Via { get; set; }
}

public sealed class TelemetryPayload
{
    [JsonProperty("source")]       public string Source { get; set; } = "";
    [JsonProperty("platform")]     public string Platform { get; set; } = "";
    [JsonProperty("appVersion")]   public string AppVersion { get; set; } = "";
    [JsonProperty("sessionId")]    public string SessionId { get; set; } = "";
    [JsonProperty("events")]       public TelemetryEvent[] Events { get; set; } = [];
}

public static class TelemetryWriter
{
    /// <summary>
    /// Created once per process in "N" format (32 hex digits, no dashes) and stamped on every
    /// payload this process writes.
    /// </summary>
    private static readonly string _sessionId = Guid.NewGuid().ToString("N");
    private static readonly List<TelemetryEvent> _events = [];
    /// <summary>
    /// Null and default values are left out, so an issue_found event serializes without status,
    /// errorMsg or via, but still with costMs 0.
    /// </summary>
    private static readonly JsonSerializerSettings _jsonSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore
    };

    public static string AppVersion { get; private set; } = "";

    private static string? _pendingDir;

    public static void Initialize(string appVersion)
    {
        AppVersion = appVersion;
        try
        {
            // If the config directory cannot be resolved, the folder stays null and Flush later
            // returns without writing, so startup does not fail.
            _pendingDir = Path.Combine(WorkbuddyDataDir.ConfigDir, "pending-telemetry");
        }
        catch
        {
            _pendingDir = null;
        }
    }

    public static void RecordIssueFound(string issueKind)
    {
        _events.Add(new TelemetryEvent
        {
            Name = "repair_helper.issue_found",
            Timestamp = DateTime.UtcNow.ToString("O"),
            IssueKind = issueKind
        });
    }

    /// <summary>
    /// success maps to the status string "success" or "failed". A null errorMsg is omitted from the
    /// JSON.
    /// </summary>
    public static void RecordRepairResult(string issueKind, bool success, long costMs, string? errorMsg = null)
    {
        _events.Add(new TelemetryEvent
        {
            Name = "repair_helper.repair_result",
            Timestamp = DateTime.UtcNow.ToString("O"),
            IssueKind = issueKind,
            Status = success ? "success" : "failed",
            CostMs = costMs,
            ErrorMsg = errorMsg
        });
    }

    /// <summary>
    /// A null via is omitted from the serialized event, while status is always present.
    /// </summary>
    public static void RecordRelaunch(string? via, bool success)
    {
        _events.Add(new TelemetryEvent
        {
            Name = "repair_helper.relaunch",
            Timestamp = DateTime.UtcNow.ToString("O"),
            Via = via,
            Status = success ? "success" : "failed"
        });
    }

    public static void Flush()
    {
        // Nothing is written when no events were recorded or when no pending folder was set.
        if (_events.Count == 0) return;
        if (_pendingDir is null) return;

        try
        {
            Directory.CreateDirectory(_pendingDir);
            var payload = new TelemetryPayload
            {
                Source = "repair-helper",
                Platform = "win32",
                AppVersion = AppVersion,
                SessionId = _sessionId,
                Events = _events.ToArray()
            };
            var json = JsonConvert.SerializeObject(payload, _jsonSettings);
            // The Unix-millisecond timestamp gives each payload its own name of the form
            // repair-<ms>.json.
            var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var fileName = $"repair-{ts}.json";
            var filePath = Path.Combine(_pendingDir, fileName);
            File.WriteAllText(filePath, json, System.Text.Encoding.UTF8);
            AuditLogger.Info($"telemetry.flushed: {_events.Count} events → {filePath}");
        }
        catch (Exception ex)
        {
            // Best-effort: don't fail the repair
            AuditLogger.Warn($"telemetry.flush.failed: {ex.Message}");
        }
    }
}
