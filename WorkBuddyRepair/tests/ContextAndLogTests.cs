/*
 * Covers three pieces outside the scanners: mapping the main app's context JSON, TelemetryWriter's
 * pending file, and AuditLogger holding entries in memory until persistence is turned on.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WorkBuddyRepair.Logger;
using WorkBuddyRepair.Models;
using Xunit;

namespace WorkBuddyRepair.Tests;

public class ContextAndLogTests
{
    [Fact]
    public void ContextFromMainAppMapsKindStrings()
    {
        const string json = @"{""schemaVersion"":1,""pid"":4242,""reason"":""lock-failed"",""blocking"":true,""relaunchCount"":2,
            ""issues"":[
              {""kind"":""workbuddy-app"",""path"":""C:\\Users\\u\\.workbuddy\\app"",""severity"":""fatal"",""reasons"":[""write-probe-failed: denied""]},
              {""kind"":""asar-unpacked"",""path"":""C:\\WorkBuddy"",""reasons"":[""unpacked-dir-missing""]},
              {""kind"":""disk-space"",""severity"":""warning""},
              {""kind"":""network"",""severity"":""warning""},
              {""kind"":""claw-workspace-system-dir"",""severity"":""warning""}]}";

        var context = JsonConvert.DeserializeObject<RepairContext>(json)!;

        Assert.Equal(4242, context.Pid);
        Assert.Equal("lock-failed", context.Reason);
        Assert.Equal(2, context.RelaunchCount);
        // Both workbuddy-app and claw-workspace-system-dir map to DirInaccessible, while KindStr
        // keeps the raw text.
        Assert.Equal(
            new[] { IssueKind.DirInaccessible, IssueKind.AsarUnpacked, IssueKind.DiskSpace, IssueKind.Network, IssueKind.DirInaccessible },
            context.Issues.Select(i => i.Kind));
        Assert.Equal("claw-workspace-system-dir", context.Issues[4].KindStr);
        // The second issue has no severity in the JSON, so fatal is the model's default.
        Assert.Equal("fatal", context.Issues[1].Severity);
        Assert.Equal(new[] { "write-probe-failed: denied" }, context.Issues[0].Reasons);
    }

    [Fact]
    public void TelemetryFlushWritesPendingFile()
    {
        TestEnvironment.Reset();
        TelemetryWriter.Initialize("1.2.3");
        TelemetryWriter.RecordIssueFound("workbuddy-app");
        // A failed repair with a 42 ms cost and an error text must come out as the second event,
        // with status failed, costMs and errorMsg.
        TelemetryWriter.RecordRepairResult("workbuddy-app", false, 42, "user-cancelled");

        TelemetryWriter.Flush();

        // Flush must write exactly one file under pending-telemetry in the config folder, named
        // repair- followed by digits and .json.
        var file = Assert.Single(Directory.GetFiles(Path.Combine(TestEnvironment.ConfigDir, "pending-telemetry")));
        Assert.Matches(@"repair-\d+\.json$", file);
        var payload = JObject.Parse(File.ReadAllText(file));
        Assert.Equal("repair-helper", (string?)payload["source"]);
        Assert.Equal("1.2.3", (string?)payload["appVersion"]);
        var events = (JArray)payload["events"]!;
        Assert.Equal("repair_helper.issue_found", (string?)events[0]["name"]);
        Assert.Equal("workbuddy-app", (string?)events[0]["issueKind"]);
        Assert.Equal("failed", (string?)events[1]["status"]);
        Assert.Equal(42, (long?)events[1]["costMs"]);
        Assert.Equal("user-cancelled", (string?)events[1]["errorMsg"]);
    }

    [Fact]
    public void AuditLogIsWrittenOnlyAfterEnablePersist()
    {
        TestEnvironment.Reset();
        // The log file name includes the process id and sits under LOCALAPPDATA\workbuddy\logs.
        var log = Path.Combine(TestEnvironment.LocalAppData, "workbuddy", "logs", $"repair-helper-{Environment.ProcessId}.log");
        AuditLogger.Initialize();
        AuditLogger.Info("before-persist");
        AuditLogger.Flush();
        // Before EnablePersist, Flush writes nothing, yet the earlier entry is kept and appears in
        // the file once persistence starts.
        Assert.False(File.Exists(log));

        AuditLogger.EnablePersist();
        AuditLogger.Warn("after-persist", new { code = 7 });
        AuditLogger.Shutdown();

        var text = File.ReadAllText(log);
        Assert.Contains("[INFO] before-persist", text);
        // Extra data is appended after the message as compact JSON.
        Assert.Contains(@"[WARN] after-persist {""code"":7}", text);
    }
}
