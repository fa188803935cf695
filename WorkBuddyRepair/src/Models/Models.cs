/*
 * Defines the JSON shape of a repair context and its issues, and maps issue kind strings to the
 * IssueKind enum and back. Setting RepairIssue.KindStr, including during deserialization, also
 * sets Kind, so the two stay in step.
 */
using System;
using Newtonsoft.Json;

namespace WorkBuddyRepair.Models;

public static class IssueKindExtensions
{
    /// <summary>
    /// Enum values without a listed string fall back to their lowercase name, e.g. a value named
    /// Foo gives foo.
    /// </summary>
    public static string ToKindString(this IssueKind kind) => kind switch
    {
        IssueKind.DirInaccessible   => "dir-inaccessible",
        IssueKind.AsarUnpacked      => "asar-unpacked",
        IssueKind.DiskSpace         => "disk-space",
        IssueKind.Network           => "network",
        _ => kind.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Every directory-related name maps to DirInaccessible, and so does any unknown string, so
    /// parsing never throws. Round-tripping workbuddy-logs gives dir-inaccessible, not the original
    /// string.
    /// </summary>
    public static IssueKind ParseKind(string s) => s switch
    {
        "dir-inaccessible"   => IssueKind.DirInaccessible,
        "workbuddy-app"      => IssueKind.DirInaccessible,
        "workbuddy-root"     => IssueKind.DirInaccessible,
        "workbuddy-logs"     => IssueKind.DirInaccessible,
        "claw-workspace"     => IssueKind.DirInaccessible,
        "workbuddy-db"       => IssueKind.DirInaccessible,
        "workbuddy-skills"   => IssueKind.DirInaccessible,
        "claw-workspace-child" => IssueKind.DirInaccessible,
        "claw-workspace-config-invalid" => IssueKind.DirInaccessible,
        "claw-workspace-system-dir" => IssueKind.DirInaccessible,
        "asar-unpacked"      => IssueKind.AsarUnpacked,
        "disk-space"         => IssueKind.DiskSpace,
        "network"            => IssueKind.Network,
        _                     => IssueKind.DirInaccessible
    };
}

public sealed class RepairContext
{
    [JsonProperty("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;

    [JsonProperty("pid")]
    public int Pid { get; set; } = 0;

    [JsonProperty("reason")]
    public string Reason { get; set; } = "unknown";

    [JsonProperty("triggeredAt")]
    public string TriggeredAt { get; set; } = "";

    [JsonProperty("issues")]
    public RepairIssue[] Issues { get; set; } = [];

    /// <summary>
    /// Nullable, so an explicit JSON null is kept. The default of true applies only when the field
    /// is absent.
    /// </summary>
    [JsonProperty("blocking")]
    public bool? Blocking { get; set; } = true;

    [JsonProperty("relaunchCount")]
    public int? RelaunchCount { get; set; } = 0;
}

public sealed class RepairIssue
{
    [JsonProperty("kind")]
    public string KindStr
    {
        get => _kindStr;
        // A null value becomes the empty string, which parses to DirInaccessible through the
        // default arm.
        set { _kindStr = value ?? ""; Kind = IssueKindExtensions.ParseKind(_kindStr); }
    }

    [JsonIgnore]
    public IssueKind Kind { get; private set; }

    private string _kindStr = "";

    [JsonProperty("path")]
    public string Path { get; set; } = "";

    /// <summary>
    /// Defaults to fatal when the JSON omits severity.
    /// </summary>
    [JsonProperty("severity")]
    public string Severity { get; set; } = "fatal";

    [JsonProperty("reasons")]
    public string[] Reasons { get; set; } = [];
}

public static class FixPolicies
{
    public const string Repair = "repair";
    public const string Reset = "reset";
}
