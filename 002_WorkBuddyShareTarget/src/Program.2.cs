/*
 * Handles a Windows share-target activation and passes a shared zip archive on to the desktop app.
 * Main reads the activation arguments and exits early unless they are a ShareTarget activation.
 * HandleShareAsync then drives the ShareOperation through its started, data-retrieved and
 * completed-or-error reports. The first storage file with a .zip extension is copied into a fresh
 * per-run folder under local application data. The executable one directory above this program's
 * base directory is then started with the copy's path after a flag prefix, and every step and
 * failure is written through ShareTargetLogger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.ShareTarget;
using Windows.Storage;

namespace WorkBuddyShareTarget;

internal static class Program
{
    private const string WorkBuddyExeName = "WorkBuddy.exe";
    private const string ShareTargetFlagPrefix = "--wb-share-target=";

    /// <summary>
    /// Exit codes are 0 for a handled share or for any activation that is not a share, 2 when
    /// ShareTarget arguments have an unexpected type, and 1 when an exception escapes.
    /// </summary>
    [STAThread]
    private static async Task<int> Main(string[] args)
    {
        ShareTargetLogger.Info("process started", new Dictionary<string, string>
        {
            ["pid"] = Environment.ProcessId.ToString(),
            ["cwd"] = Environment.CurrentDirectory,
            ["argv"] = string.Join(" ", args)
        });

        try
        {
            var activated = AppInstance.GetActivatedEventArgs();
            if (activated is null)
            {
                ShareTargetLogger.Info("no activation args; exiting");
                return 0;
            }

            ShareTargetLogger.Info("activation received", new Dictionary<string, string>
            {
                ["kind"] = activated.Kind.ToString(),
                ["argsType"] = activated.GetType().FullName ?? "<null>"
            });

            if (activated.Kind != ActivationKind.ShareTarget)
            {
                ShareTargetLogger.Info("not a ShareTarget activation; exiting");
                return 0;
            }

            if (activated is not ShareTargetActivatedEventArgs shareArgs)
            {
                ShareTargetLogger.Error("ShareTarget activation args has unexpected type", null);
                return 2;
            }

            // Failures inside the share are reported to the operation and caught there, so this
            // path returns 0 even when the handoff fails.
            await HandleShareAsync(shareArgs.ShareOperation);

            return 0;
        }
        catch (Exception ex)
        {
            ShareTargetLogger.Error("unhandled share target failure", ex);
            return 1;
        }
    }

    private static async Task HandleShareAsync(ShareOperation operation)
    {
        // Reports follow the order started, data retrieved, then either completed or error.
        operation.ReportStarted();
        ShareTargetLogger.Info("ShareOperation started", new Dictionary<string, string>
        {
            ["quickLinkId"] = operation.QuickLinkId ?? "<null>",
            ["availableFormats"] = string.Join(",", operation.Data.AvailableFormats)
        });

        try
        {
            if (!operation.Data.Contains(StandardDataFormats.StorageItems))
            {
                ShareTargetLogger.Warn("Share data does not contain StorageItems");
                operation.ReportError("Share data does not contain StorageItems");
                return;
            }

            var items = await operation.Data.GetStorageItemsAsync();
            // Data retrieved is reported as soon as the items are in hand, before the slower copy
            // and launch.
            operation.ReportDataRetrieved();
            ShareTargetLogger.Info("ShareOperation data retrieved", new Dictionary<string, string>
            {
                ["itemCount"] = items.Count.ToString(),
                ["items"] = string.Join(";", items.Select(DescribeStorageItem))
            });

            // Only the first file with a .zip extension, compared case-insensitively, is used, and
            // folders and any later zips are ignored; for items a.txt, B.ZIP and c.zip this picks
            // B.ZIP.
            var file = items
                .OfType<IStorageFile>()
                .FirstOrDefault(file => string.Equals(Path.GetExtension(file.Name), ".zip", StringComparison.OrdinalIgnoreCase));
            if (file is null)
            {
                ShareTargetLogger.Warn("No .zip storage file found");
                operation.ReportError("No .zip storage file found");
                return;
            }

            // The launched app receives the path of this local copy, not of the shared item.
            var localZipPath = await CopyZipToLocalTempAsync(file);
            ShareTargetLogger.Info("zip copied to local temp", new Dictionary<string, string>
            {
                ["sourceName"] = file.Name,
                ["target"] = localZipPath,
                ["size"] = new FileInfo(localZipPath).Length.ToString()
            });

            if (!LaunchWorkBuddy(localZipPath))
            {
                ShareTargetLogger.Error("Failed to launch WorkBuddy.exe", null);
                operation.ReportError("Failed to launch WorkBuddy.exe");
                return;
            }

            operation.ReportCompleted();
            ShareTargetLogger.Info("ShareOperation completed");
        }
        catch (Exception ex)
        {
            // Any exception is both logged and passed back to the sharing source as the error
            // text.
            ShareTargetLogger.Error("ShareOperation failed", ex);
            operation.ReportError(ex.Message);
        }
    }

    /// <summary>
    /// Each call creates a new folder named from the UTC time to milliseconds, a dash and the first
    /// eight hex digits of a new GUID, so repeated shares land in separate folders.
    /// </summary>
    private static async Task<string> CopyZipToLocalTempAsync(IStorageFile file)
    {
        var rootDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WorkBuddy",
            "share-target",
            DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(rootDir);

        var targetPath = Path.Combine(
            rootDir,
            SanitizeFileName(file.Name, "wechat-chat-history.zip"));

        // File.Create would overwrite an existing file, but the folder was just created for this
        // call.
        await using var source = await file.OpenStreamForReadAsync();
        await using var target = File.Create(targetPath);
        await source.CopyToAsync(target);
        return targetPath;
    }

    /// <summary>
    /// Returns false only when the executable is missing or Process.Start gives null; it does not
    /// wait for the started process.
    /// </summary>
    private static bool LaunchWorkBuddy(string zipPath)
    {
        var currentDir = AppContext.BaseDirectory;
        // The executable is expected in the parent of this program's base directory.
        var distRoot = Path.GetFullPath(Path.Combine(currentDir, ".."));
        var launcherPath = Path.Combine(distRoot, WorkBuddyExeName);
        // Flag and path form one entry in ArgumentList, so spaces in the path need no manual
        // quoting.
        var launchArg = ShareTargetFlagPrefix + zipPath;
        ShareTargetLogger.Info("launching WorkBuddy", new Dictionary<string, string>
        {
            ["exe"] = launcherPath,
            ["zip"] = zipPath,
            ["arg"] = launchArg,
            ["exeExists"] = File.Exists(launcherPath).ToString(),
            ["zipExists"] = File.Exists(zipPath).ToString()
        });

        if (!File.Exists(launcherPath))
        {
            return false;
        }

        var process = Process.Start(new ProcessStartInfo
        {
            FileName = launcherPath,
            WorkingDirectory = Path.GetDirectoryName(launcherPath) ?? AppContext.BaseDirectory,
            UseShellExecute = false,
            ArgumentList = { launchArg }
        });
        ShareTargetLogger.Info("WorkBuddy launch requested", new Dictionary<string, string>
        {
            ["pid"] = process?.Id.ToString() ?? "<null>"
        });
        return process is not null;
    }

    /// <summary>
    /// Formats an item for the log as type:name:path, and types other than file or folder show
    /// their runtime class name.
    /// </summary>
    private static string DescribeStorageItem(IStorageItem item)
    {
        var type = item switch
        {
            IStorageFile => "file",
            IStorageFolder => "folder",
            _ => item.GetType().Name
        };
        return $"{type}:{item.Name}:{item.Path}";
    }

    /// <summary>
    /// Keeps only the last path segment, so "..\x.zip" yields "x.zip", and replaces invalid
    /// file-name and control characters with underscores. It falls back when nothing remains and
    /// appends ".zip" when missing, so "report" becomes "report.zip".
    /// </summary>
    private static string SanitizeFileName(string value, string fallback)
    {
        var raw = Path.GetFileName(string.IsNullOrWhiteSpace(value) ? fallback : value.Trim());
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(raw
            .Select(ch => invalid.Contains(ch) || char.IsControl(ch) ? '_' : ch)
            .ToArray())
            .Trim();
        // Reached when the last segment is empty, as with a value ending in a path separator.
        if (string.IsNullOrWhiteSpace(sanitized))
        {
            sanitized = fallback;
        }

        if (!sanitized.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            sanitized += ".zip";
        }

        return sanitized;
    }
}
