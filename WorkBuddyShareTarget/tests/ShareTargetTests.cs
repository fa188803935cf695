/*
 * Runs the built share-target helper as a separate dotnet process and checks what it leaves
 * behind: exit code, stdout, the "share: " lines it writes to stderr, copied files under the
 * temporary home, and its log. The constructor lays out a fresh home and app folder for each test,
 * since xUnit builds a new instance per test, and Dispose deletes it. Every test goes through Run,
 * which points HOME at that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace WorkBuddyShareTarget.Tests;

/// <summary>
/// Runs the built helper as the share sheet would start it: from share-target/ beside the
/// WorkBuddy.exe stand-in, with HOME pointed at a temporary folder.
/// </summary>
public sealed class ShareTargetTests : IDisposable
{
    /// <summary>
    /// Every path the tests use sits under this root, so deleting it in Dispose removes all copies
    /// and logs.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("wb-share-").FullName;

    public ShareTargetTests()
    {
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        var helperDir = Directory.CreateDirectory(Path.Combine(AppDir, "share-target")).FullName;
        // The test assembly shares the helper's name prefix, so its files are filtered out and
        // only the helper's own build outputs are copied.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "WorkBuddyShareTarget.*")
                     .Where(f => !Path.GetFileName(f).StartsWith("WorkBuddyShareTarget.Tests")))
        {
            File.Copy(file, Path.Combine(helperDir, Path.GetFileName(file)));
        }
        // WorkBuddy.exe sits one level above share-target; MissingAppReportsLaunchFailure deletes
        // it to force the launch error.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "WorkBuddy.exe"), Path.Combine(AppDir, "WorkBuddy.exe"));
    }

    private string Home => Path.Combine(_root, "home");
    private string AppDir => Path.Combine(_root, "app");
    private string CopiesDir => Path.Combine(Home, ".local", "share", "WorkBuddy", "share-target");
    private string Log => File.ReadAllText(Path.Combine(Home, ".workbuddy", "logs", "share", "share-target.log"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Makes a shared item; a name ending in '/' is a folder.</summary>
    private string Shared(string name)
    {
        // A trailing slash is trimmed so "folder.zip/" becomes a directory named folder.zip, which
        // lets a test share a folder with a .zip name.
        var path = Path.Combine(_root, "shared", name.TrimEnd('/'));
        if (name.EndsWith('/'))
        {
            Directory.CreateDirectory(path);
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "content of " + name);
        }
        return path;
    }

    private (int ExitCode, string Output, string[] Reports) Run(params string[] args)
    {
        // When DOTNET_HOST_PATH is unset, "dotnet" is resolved from PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(Path.Combine(AppDir, "share-target", "WorkBuddyShareTarget.dll"));
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        start.Environment["HOME"] = Home;
        // With XDG_DATA_HOME removed, the copies are expected under HOME/.local/share, which is
        // where CopiesDir points.
        start.Environment.Remove("XDG_DATA_HOME");

        using var process = Process.Start(start)!;
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // up and stall the child.
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Only "share: " lines are kept, in order; any other stderr text is ignored.
        var reports = errors.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(line => line.StartsWith("share: "))
            .ToArray();
        return (process.ExitCode, output, reports);
    }

    [Fact]
    public void ShareCopiesFirstZipAndStartsApp()
    {
        var (exitCode, output, reports) = Run("--share", Shared("a.txt"), Shared("B.ZIP"), Shared("c.zip"));

        Assert.Equal(0, exitCode);
        Assert.Equal(new[] { "share: ReportStarted", "share: ReportDataRetrieved", "share: ReportCompleted" }, reports);
        // Of a.txt, B.ZIP and c.zip, only B.ZIP is copied: the match ignores case and takes the
        // first zip in argument order.
        var copy = Assert.Single(Directory.GetFiles(CopiesDir, "*", SearchOption.AllDirectories));
        Assert.Equal("B.ZIP", Path.GetFileName(copy));
        Assert.Equal("content of B.ZIP", File.ReadAllText(copy));
        Assert.Contains("args: --wb-share-target=" + copy, output);
        Assert.Contains("archive exists", output);
        var log = Log;
        foreach (var step in new[] { "ShareOperation started", "ShareOperation data retrieved", "zip copied to local temp",
                     "launching WorkBuddy", "WorkBuddy launch requested", "ShareOperation completed", "launcher exited exitCode=\"0\"" })
        {
            Assert.Contains(step, log);
        }
    }

    [Theory]
    [InlineData("No .zip storage file found", "a.txt", "folder.zip/")]
    [InlineData("Share data does not contain StorageItems")]
    public void ShareWithoutZipReportsError(string error, params string[] names)
    {
        // When no names are given, only "--share" is passed, which yields the missing StorageItems
        // error.
        var (exitCode, output, reports) = Run(new[] { "--share" }.Concat(names.Select(Shared)).ToArray());

        Assert.Equal(0, exitCode);
        // Last is used because started or retrieved reports may come before the error.
        Assert.Equal("share: ReportError " + error, reports.Last());
        Assert.DoesNotContain("share: ReportCompleted", reports);
        Assert.Empty(output);
        Assert.False(Directory.Exists(CopiesDir));
    }

    [Fact]
    public void PlainLaunchExitsQuietly()
    {
        var (exitCode, output, reports) = Run();

        Assert.Equal(0, exitCode);
        Assert.Empty(reports);
        Assert.Empty(output);
        Assert.Contains("not a ShareTarget activation; exiting", Log);
    }

    [Fact]
    public void MissingAppReportsLaunchFailure()
    {
        File.Delete(Path.Combine(AppDir, "WorkBuddy.exe"));

        var (_, _, reports) = Run("--share", Shared("chat.zip"));

        Assert.Equal("share: ReportError Failed to launch WorkBuddy.exe", reports.Last());
        Assert.Contains("exeExists=\"False\"", Log);
    }

    [Fact]
    public void TwoSharesOfOneNameLandInTwoFolders()
    {
        var zip = Shared("chat.zip");

        Run("--share", zip);
        Run("--share", zip);

        var copies = Directory.GetFiles(CopiesDir, "chat.zip", SearchOption.AllDirectories);
        Assert.Equal(2, copies.Length);
        // Sharing the same name twice must give two subfolders, so the second copy never
        // overwrites the first.
        Assert.NotEqual(Path.GetDirectoryName(copies[0]), Path.GetDirectoryName(copies[1]));
    }
}
