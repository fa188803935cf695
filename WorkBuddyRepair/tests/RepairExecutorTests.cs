/*
 * Checks the PowerShell text RepairExecutor builds for a set of issues, plus one real RunBatch
 * run. The script tests assert on exact command fragments: which paths reach icacls, whether /T
 * recursion is used, skip markers for covered or refused paths, and quoting. The last test runs
 * the config rewrite against the shared temp root.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using WorkBuddyRepair.Config;
using WorkBuddyRepair.Models;
using WorkBuddyRepair.Repair;
using Xunit;

namespace WorkBuddyRepair.Tests;

public class RepairExecutorTests
{
    private const string ConfigRoot = @"C:\Users\u\.workbuddy";

    /// <summary>
    /// Severity defaults to fatal and reasons default to empty.
    /// </summary>
    private static RepairIssue Issue(string kind, string path, string severity = "fatal", params string[] reasons) =>
        new RepairIssue { KindStr = kind, Path = path, Severity = severity, Reasons = reasons };

    /// <summary>
    /// A fixed error-file path is passed, and no test here reads it.
    /// </summary>
    private static string Script(params RepairIssue[] issues) =>
        RepairExecutor.BuildPowerShellScript(issues, @"C:\Temp\wb-repair-err.txt");

    [Fact]
    public void DriveRootAndSystemDirAreNeverGivenToIcacls()
    {
        var issues = new[]
        {
            Issue("claw-workspace", @"D:\"),
            Issue("claw-workspace-system-dir", @"C:\Program Files\WorkBuddy", "warning", "system-protected-dir"),
            Issue("claw-workspace-child", @"D:\work", reasons: "write-probe-failed: denied"),
            Issue("claw-workspace-child", @"C:\Program Files\WorkBuddy\ws", reasons: "write-probe-failed: denied"),
        };

        var script = Script(issues);
        var manual = RepairExecutor.GetManualFixCommand(issues);

        Assert.Contains("# skip drive-root", script);
        Assert.Contains("# skip claw-workspace-system-dir", script);
        // The closing quote and trailing space make the fragment match only a command on the root
        // itself, never one on D:\work.
        Assert.DoesNotContain(@"& icacls 'D:\' ", script);
        Assert.DoesNotContain(@"& icacls 'C:\Program Files\WorkBuddy' ", script);
        // The skipped parents repair nothing, so their children are repaired on their own.
        Assert.Contains(@"& icacls 'D:\work' /reset /T", script);
        Assert.Contains(@"& icacls 'C:\Program Files\WorkBuddy\ws' /reset /T", script);
        Assert.Contains("# skip drive-root", manual);
        Assert.DoesNotContain(@"& icacls 'D:\' ", manual);
    }

    [Fact]
    public void ChildOfRecursivelyRepairedParentIsCovered()
    {
        var script = Script(
            Issue("workbuddy-root", ConfigRoot, reasons: "write-probe-failed: denied"),
            Issue("workbuddy-app", ConfigRoot + @"\app", reasons: "write-probe-failed: denied"));

        // A parent whose children have only ordinary issues gets a recursive /T reset, so the app
        // child needs no command of its own.
        Assert.Contains($"& icacls '{ConfigRoot}' /reset /T /C /Q", script);
        Assert.Contains("# skip: covered by a recursive parent /T repair above", script);
        Assert.DoesNotContain($"'{ConfigRoot}\\app'", script);
    }

    [Fact]
    public void ParentWithReparseChildIsRepairedWithoutRecursion()
    {
        var skills = ConfigRoot + @"\skills";
        var script = Script(
            Issue("workbuddy-root", ConfigRoot, reasons: "write-probe-failed: denied"),
            Issue("workbuddy-skills", skills, reasons: "broken-junction"));

        // When a child is a broken link, the parent is reset without /T, and the link is renamed
        // aside rather than reset.
        Assert.Contains($"& icacls '{ConfigRoot}' /reset /C /Q", script);
        Assert.DoesNotContain($"& icacls '{ConfigRoot}' /reset /T", script);
        Assert.Contains($"Rename-Item -LiteralPath '{skills}'", script);
    }

    [Fact]
    public void FallbackHomeIsRepairedFirst()
    {
        var skills = @"Z:\WorkBuddy\.workbuddy\skills";
        var outside = @"C:\Users\u\AppData\Local\WorkBuddy";
        var issues = new[]
        {
            Issue("workbuddy-app", @"Z:\WorkBuddy\.workbuddy\app", reasons: "write-probe-failed: denied"),
            Issue("workbuddy-skills", skills, reasons: "reparse-cyclic"),
            Issue("local-app-data", outside, reasons: "write-probe-failed: denied"),
        };
        // Setting WORKBUDDY_FALLBACK_HOME makes the script start with a repair of that root,
        // placed before the first per-issue section. The repair is non-recursive here because the
        // skills link under it is cyclic.
        var (script, manual) = TestEnvironment.WithEnvironment("WORKBUDDY_FALLBACK_HOME", @"Z:\WorkBuddy",
            () => (Script(issues), RepairExecutor.GetManualFixCommand(issues)));

        var fallback = script.IndexOf("# --- fallback-home: icacls on root (non-recursive: reparse child exists) ---");
        Assert.InRange(fallback, 0, script.IndexOf("# --- workbuddy-app"));
        Assert.Contains(@"& icacls 'Z:\WorkBuddy' /reset /C /Q", script);
        Assert.Contains("# skip: covered by fallback-home root repair above", script);
        Assert.Contains($"Rename-Item -LiteralPath '{skills}'", script);
        // A folder outside the fallback root is not covered by its repair.
        Assert.Contains($"& icacls '{outside}' /remove:d", script);
        Assert.Contains($"& icacls '{outside}' /remove:d", manual);
    }

    [Fact]
    public void QuotesAndDollarsInPathsAreEscaped()
    {
        var script = Script(Issue("claw-workspace", @"C:\Users\o'neil\$work"));

        // Inside single quotes a quote is doubled and $ stays literal, while the message text
        // escapes $ with a backtick, as a PowerShell double-quoted string needs.
        Assert.Contains(@"& icacls 'C:\Users\o''neil\$work' /reset /T /C /Q", script);
        Assert.Contains(@"on C:\Users\o'neil\`$work", script);
    }

    [Fact]
    public void RunBatchRewritesSystemDirWorkspaceWithoutElevation()
    {
        TestEnvironment.Reset();
        TestEnvironment.WriteAppConfig(@"{""defaultWorkspacePath"": ""C:\\Program Files\\WorkBuddy"", ""theme"": ""dark""}");

        // A system-dir workspace issue is fixed by rewriting the config rather than by icacls, so
        // this run succeeds on the test root.
        var result = RepairExecutor.RunBatch(new[]
        {
            Issue("claw-workspace-system-dir", @"C:\Program Files\WorkBuddy", "warning", "system-protected-dir"),
        });

        Assert.True(result.Success);
        var configPath = DirPolicyConfig.GetAppConfigPath();
        var config = JObject.Parse(File.ReadAllText(configPath));
        Assert.Equal(DirPolicyConfig.DefaultUserWorkspaceRoot(), (string?)config["defaultWorkspacePath"]);
        // Other keys survive the rewrite, the new default root is created, and exactly one
        // app-config.json.bak- copy keeps the old Program Files value.
        Assert.Equal("dark", (string?)config["theme"]);
        Assert.True(Directory.Exists(DirPolicyConfig.DefaultUserWorkspaceRoot()));
        var backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(configPath)!, "app-config.json.bak-*"));
        Assert.Contains("Program Files", File.ReadAllText(backup));
    }
}
