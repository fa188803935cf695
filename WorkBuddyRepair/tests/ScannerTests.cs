/*
 * Runs the scanners against real filesystem state under the shared temp root. Cases cover missing
 * folders, a folder blocked by a file, dangling and self-pointing symbolic links, an invalid
 * workspace config, preflight scope, install integrity, and the network probe answered by a
 * one-shot local TCP listener.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using WorkBuddyRepair.Config;
using WorkBuddyRepair.Models;
using WorkBuddyRepair.Scanners;
using Xunit;

namespace WorkBuddyRepair.Tests;

public class ScannerTests
{
    private static string EntryPath(string kind) =>
        DirPolicyConfig.ResolveTargetPath(DirPolicyConfig.Entries.First(e => e.Kind == kind));

    [Fact]
    public void MissingRequiredFoldersAreCreatedAndGiveNoIssue()
    {
        TestEnvironment.Reset();

        // A fresh root gives no issues because required entries are created during the scan, while
        // the optional skills folder stays absent.
        Assert.Empty(DirectoryScanner.ScanAll());

        Assert.True(Directory.Exists(TestEnvironment.ConfigDir));
        Assert.True(Directory.Exists(EntryPath("workbuddy-app")));
        Assert.True(Directory.Exists(Path.Combine(TestEnvironment.Home, "WorkBuddy")));
        Assert.False(Directory.Exists(EntryPath("workbuddy-skills")));
    }

    [Fact]
    public void RequiredFolderUnderAFileGivesMkdirFailed()
    {
        TestEnvironment.Reset();
        var blocker = Path.Combine(TestEnvironment.Root, "blocker");
        File.WriteAllText(blocker, "");
        // A workspace placed under a plain file makes directory creation fail, so the only issue
        // is claw-workspace with a mkdir-failed reason.
        TestEnvironment.WriteAppConfig(JsonConvert.SerializeObject(new { defaultWorkspacePath = Path.Combine(blocker, "ws") }));

        var issue = Assert.Single(DirectoryScanner.ScanAll());

        Assert.Equal("claw-workspace", issue.KindStr);
        Assert.Equal("fatal", issue.Severity);
        Assert.Equal(Path.Combine(blocker, "ws"), issue.Path);
        Assert.StartsWith("mkdir-failed: ", Assert.Single(issue.Reasons));
    }

    [Fact]
    public void DanglingAndLoopingLinksAreReported()
    {
        TestEnvironment.Reset();
        var skills = EntryPath("workbuddy-skills");
        // This link targets a folder that is never made, which gives broken-junction.
        Directory.CreateSymbolicLink(skills, Path.Combine(TestEnvironment.Root, "gone"));
        var claw = Path.Combine(Directory.CreateDirectory(Path.Combine(TestEnvironment.Home, "WorkBuddy")).FullName, "Claw");
        // A link to itself cannot resolve, which the scanner reports as reparse-cyclic.
        Directory.CreateSymbolicLink(claw, claw);

        var issues = DirectoryScanner.ScanAll();

        Assert.Equal(2, issues.Count);
        var broken = issues.Single(i => i.KindStr == "workbuddy-skills");
        Assert.Equal(skills, broken.Path);
        Assert.Equal(new[] { "broken-junction" }, broken.Reasons);
        var cyclic = issues.Single(i => i.KindStr == "claw-workspace-child");
        Assert.Equal(claw, cyclic.Path);
        Assert.Equal(new[] { "reparse-cyclic" }, cyclic.Reasons);
    }

    [Fact]
    public void RelativeWorkspaceConfigGivesWarningAndDefaultRootIsChecked()
    {
        TestEnvironment.Reset();
        TestEnvironment.WriteAppConfig(@"{""defaultWorkspacePath"": ""relative\\ws""}");

        // The relative path gives a warning whose Path holds the raw config text. The Home entries
        // are then checked and created under the default WorkBuddy folder.
        var issue = Assert.Single(DirectoryScanner.ScanAll());

        Assert.Equal("claw-workspace-config-invalid", issue.KindStr);
        Assert.Equal("warning", issue.Severity);
        Assert.Equal(@"relative\ws", issue.Path);
        Assert.Equal(new[] { @"defaultWorkspacePath 非绝对路径或含 ..：relative\ws" }, issue.Reasons);
        Assert.True(Directory.Exists(Path.Combine(TestEnvironment.Home, "WorkBuddy")));
    }

    [Fact]
    public void PreflightOnlyKeepsToSingletonLockEntries()
    {
        TestEnvironment.Reset();
        Directory.CreateSymbolicLink(EntryPath("workbuddy-logs"), Path.Combine(TestEnvironment.Root, "gone"));

        // Preflight ignores the broken logs link and all Home entries, yet still creates the app
        // folder; the full scan then reports the logs link.
        Assert.Empty(DirectoryScanner.ScanAll(preflightOnly: true));
        Assert.True(Directory.Exists(EntryPath("workbuddy-app")));
        Assert.False(Directory.Exists(Path.Combine(TestEnvironment.Home, "WorkBuddy")));

        Assert.Equal("workbuddy-logs", Assert.Single(DirectoryScanner.ScanAll()).KindStr);
    }

    [Fact]
    public void IncompleteInstallGivesIntegrityReasons()
    {
        TestEnvironment.Reset();
        var install = Directory.CreateDirectory(TestEnvironment.InstallDir).FullName;
        var productJson = Path.Combine("app.asar.unpacked", "cli", "product.json");

        // With an empty install folder all three reasons appear, in the order the scanner checks
        // them.
        var issue = AppIntegrityScanner.Scan()!;

        Assert.Equal("asar-unpacked", issue.KindStr);
        Assert.Equal("fatal", issue.Severity);
        Assert.Equal(install, issue.Path);
        Assert.Equal(new[] { "unpacked-dir-missing", "missing-config:" + productJson, "missing-binary:WorkBuddy.exe" }, issue.Reasons);

        Directory.CreateDirectory(Path.Combine(install, "app.asar.unpacked", "cli"));
        File.WriteAllText(Path.Combine(install, productJson), "{}");
        // Once the unpacked folder and product.json exist only the exe is missing, and ScanAll
        // passes that issue through when includeIntegrity is set.
        Assert.Equal(new[] { "missing-binary:WorkBuddy.exe" },
            DirectoryScanner.ScanAll(includeIntegrity: true).Single(i => i.Kind == IssueKind.AsarUnpacked).Reasons);

        File.WriteAllText(Path.Combine(install, "WorkBuddy.exe"), "");
        // An empty exe file is enough, because only existence is checked.
        Assert.Null(AppIntegrityScanner.Scan());
    }

    [Theory]
    [InlineData("302 Found", "network-captive")]
    [InlineData("200 OK", null)]
    [InlineData(null, "network-offline")]
    public void NetworkProbeAnswerGivesReason(string? status, string? expectedReason)
    {
        // Port 0 lets the OS choose a free port. In the null case the listener stops at once, so
        // the connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        if (status == null) listener.Stop();
        else _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // Only the request line is read before answering. The Location header matters only for
            // the 302 case, and the probe never follows it.
            await new StreamReader(stream).ReadLineAsync();
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status}\r\nLocation: http://127.0.0.1:{port}/login\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
        });

        try
        {
            var issues = TestEnvironment.WithEnvironment("WORKBUDDY_NETWORK_PROBE_URL", $"http://127.0.0.1:{port}/probe",
                SystemCheckScanner.ScanAll);

            var network = issues.SingleOrDefault(i => i.Kind == IssueKind.Network);
            Assert.Equal(expectedReason, network?.Reasons.Single());
            // A disk-space issue may also appear, which is why the network issue is picked out by
            // Kind.
            Assert.True(network == null || network.Severity == "warning");
        }
        finally
        {
            listener.Stop();
        }
    }
}
