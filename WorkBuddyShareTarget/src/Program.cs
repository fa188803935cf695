/*
 * Receives a share-sheet activation, copies the first shared .zip file into a fresh local folder
 * and starts the main app executable from the parent of this helper's folder, passing it the
 * copied archive's path as one flag argument. Main checks that the activation really is a share,
 * then HandleShareAsync drives the ShareOperation through started, data retrieved and then
 * completed or error. Along the way it calls CopyZipToLocalTempAsync, LaunchWorkBuddy and
 * LogEarlyLauncherExit in that order. Every step and failure is written through ShareTargetLogger.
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

namespace WorkBuddyShareTarget
{
    internal static class Program
    {
        /// <summary>
        /// Looked up in the resolved install root, the parent of this helper's own folder.
        /// </summary>
        private const string WorkBuddyExeName = "WorkBuddy.exe";
        /// <summary>
        /// The copied archive's full path is appended straight after the '=' to form one argument.
        /// </summary>
        private const string ShareTargetFlagPrefix = "--wb-share-target=";
        /// <summary>
        /// How long, in milliseconds, LogEarlyLauncherExit waits for the started process to exit.
        /// </summary>
        private const int LauncherEarlyExitWatchMs = 3000;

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
                IActivatedEventArgs activationArgs = AppInstance.GetActivatedEventArgs();
                if (activationArgs == null)
                {
                    ShareTargetLogger.Info("no activation args; exiting");
                    return 0;
                }

                ShareTargetLogger.Info("activation received", new Dictionary<string, string>
                {
                    ["kind"] = activationArgs.Kind.ToString(),
                    ["argsType"] = activationArgs.GetType().FullName ?? "<null>"
                });

                // Any other activation kind (for example a plain launch) exits quietly with 0.
                if (activationArgs.Kind != ActivationKind.ShareTarget)
                {
                    ShareTargetLogger.Info("not a ShareTarget activation; exiting");
                    return 0;
                }

                var shareArgs = activationArgs as ShareTargetActivatedEventArgs;
                if (shareArgs == null)
                {
                    ShareTargetLogger.Error("ShareTarget activation args has unexpected type", null);
                    return 2;
                }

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
            // ReportStarted comes first; failures after this point are reported back through
            // ReportError.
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

                // ReportDataRetrieved is signalled only after the storage items have been fetched,
                // so the shared data is no longer needed after this.
                IReadOnlyList<IStorageItem> items = await operation.Data.GetStorageItemsAsync();
                operation.ReportDataRetrieved();
                ShareTargetLogger.Info("ShareOperation data retrieved", new Dictionary<string, string>
                {
                    ["itemCount"] = items.Count.ToString(),
                    ["items"] = string.Join(";", items.Select(DescribeStorageItem))
                });

                // Folders and non-file items are skipped, and the extension check ignores case;
                // only the first .zip found is used when several are shared.
                IStorageFile zipFile = items.OfType<IStorageFile>().FirstOrDefault(file =>
                    string.Equals(Path.GetExtension(file.Name), ".zip", StringComparison.OrdinalIgnoreCase));
                if (zipFile == null)
                {
                    ShareTargetLogger.Warn("No .zip storage file found");
                    operation.ReportError("No .zip storage file found");
                    return;
                }

                // The copy is fully written and closed before it returns, so the size logged next
                // and the archive the launched app reads are complete.
                string localZipPath = await CopyZipToLocalTempAsync(zipFile);
                ShareTargetLogger.Info("zip copied to local temp", new Dictionary<string, string>
                {
                    ["sourceName"] = zipFile.Name,
                    ["target"] = localZipPath,
                    ["size"] = new FileInfo(localZipPath).Length.ToString()
                });

                Process launcher = LaunchWorkBuddy(localZipPath);
                if (launcher == null)
                {
                    ShareTargetLogger.Error("Failed to launch WorkBuddy.exe", null);
                    operation.ReportError("Failed to launch WorkBuddy.exe");
                    return;
                }

                // Completion is reported once the process has been started, before its early exit
                // is watched, so the share sheet is not held for the wait.
                operation.ReportCompleted();
                ShareTargetLogger.Info("ShareOperation completed");
                LogEarlyLauncherExit(launcher);
            }
            catch (Exception ex)
            {
                ShareTargetLogger.Error("ShareOperation failed", ex);
                // Any failure in the steps above ends as ReportError carrying the exception
                // message.
                operation.ReportError(ex.Message);
            }
        }

        private static async Task<string> CopyZipToLocalTempAsync(IStorageFile file)
        {
            // Each share gets its own folder named from the UTC time in yyyyMMdd-HHmmss-fff form,
            // a dash and the first 8 hex digits of a new GUID, so two shares of the same file name
            // never overwrite each other.
            string targetDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WorkBuddy",
                "share-target",
                DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(targetDirectory);

            // The shared file's name is reduced to a bare, valid .zip name; the fallback covers a
            // blank name.
            string targetPath = Path.Combine(targetDirectory, SanitizeFileName(file.Name, "wechat-chat-history.zip"));

            await using Stream source = await file.OpenStreamForReadAsync();
            await using FileStream target = File.Create(targetPath);
            await source.CopyToAsync(target);
            return targetPath;
        }

        private static Process LaunchWorkBuddy(string zipPath)
        {
            // The install root is the folder above this helper's base directory.
            string installRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            string resolvedRoot = MappedDrivePathResolver.ToDrivePath(installRoot);
            // A changed path means a UNC install root was rewritten to a mapped drive letter; an
            // unchanged UNC path means no mapped drive covers it.
            if (!string.Equals(resolvedRoot, installRoot, StringComparison.OrdinalIgnoreCase))
            {
                ShareTargetLogger.Info("install root mapped to drive letter", new Dictionary<string, string>
                {
                    ["from"] = installRoot,
                    ["to"] = resolvedRoot
                });
            }
            else if (resolvedRoot.StartsWith("\\\\", StringComparison.Ordinal))
            {
                ShareTargetLogger.Warn("install root is UNC and no mapped drive matches; launcher will likely reject it");
            }

            string exePath = Path.Combine(resolvedRoot, WorkBuddyExeName);
            string argument = ShareTargetFlagPrefix + zipPath;
            ShareTargetLogger.Info("launching WorkBuddy", new Dictionary<string, string>
            {
                ["exe"] = exePath,
                ["zip"] = zipPath,
                ["arg"] = argument,
                ["exeExists"] = File.Exists(exePath).ToString(),
                ["zipExists"] = File.Exists(zipPath).ToString()
            });

            if (!File.Exists(exePath))
            {
                // Null tells HandleShareAsync to report the launch as failed.
                return null;
            }

            Process process = Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory,
                UseShellExecute = false,
                ArgumentList = { argument }
            });

            ShareTargetLogger.Info("WorkBuddy launch requested", new Dictionary<string, string>
            {
                ["pid"] = process?.Id.ToString() ?? "<null>"
            });
            return process;
        }

        private static void LogEarlyLauncherExit(Process launcher)
        {
            try
            {
                // If the process is still running after the wait, nothing is logged; only an exit
                // within that window is recorded, as info for code 0 and as a warning otherwise.
                if (!launcher.WaitForExit(LauncherEarlyExitWatchMs))
                {
                    return;
                }

                int exitCode = launcher.ExitCode;
                var fields = new Dictionary<string, string>
                {
                    ["exitCode"] = exitCode.ToString()
                };
                if (exitCode == 0)
                {
                    ShareTargetLogger.Info("launcher exited", fields);
                }
                else
                {
                    ShareTargetLogger.Warn("launcher exited early with failure", fields);
                }
            }
            catch (Exception ex)
            {
                // Errors from waiting or reading the exit code are only logged, so the share
                // already reported complete is not affected.
                ShareTargetLogger.Error("launcher exit watch failed", ex);
            }
        }

        private static string DescribeStorageItem(IStorageItem item)
        {
            // Produces entries such as "file:name:path" for the log.
            string kind = item is IStorageFile ? "file" : item is IStorageFolder ? "folder" : item.GetType().Name;
            return $"{kind}:{item.Name}:{item.Path}";
        }

        private static string SanitizeFileName(string value, string fallback)
        {
            // GetFileName drops any directory part, so the copy always lands inside the target
            // folder.
            string fileName = Path.GetFileName(string.IsNullOrWhiteSpace(value) ? fallback : value.Trim());
            char[] invalid = Path.GetInvalidFileNameChars();
            // Invalid file-name characters and control characters become '_', then spaces at the
            // ends are trimmed; for example "my|chat" becomes "my_chat".
            string sanitized = new string(fileName
                .Select(ch => invalid.Contains(ch) || char.IsControl(ch) ? '_' : ch)
                .ToArray()).Trim();

            // A name that is empty after cleaning falls back to the given default.
            if (string.IsNullOrWhiteSpace(sanitized))
            {
                sanitized = fallback;
            }

            // Ensures the .zip extension regardless of case, so "my_chat" becomes "my_chat.zip"
            // while "Chat.ZIP" is kept as is.
            if (!sanitized.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                return sanitized + ".zip";
            }

            return sanitized;
        }
    }
}
