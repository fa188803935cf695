/*
 * Builds a feedback dialog that shows a text summary of the product, OS, issue count, trigger
 * reason, both log directories and a feedback email. The copy button puts that same text on the
 * clipboard. The pack button zips recent files from the two log directories into a timestamped zip
 * on the desktop, working on a background task. It then selects the zip in Explorer and reports
 * the outcome through the dispatcher. Log directories are re-resolved on every call to the helpers
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using WorkBuddyRepair;
using WorkBuddyRepair.Logger;
using WorkBuddyRepair.Models;
using WorkBuddyRepair.UI;
using WorkBuddyRepair.Config;

namespace WorkBuddyRepair.UI
{
    public partial class FeedbackDialog : Window
    {
        // Email where end users send feedback after a failed repair.
        private const string FeedbackEmail = "feedback@support.example";

        // Files older than this many days are dropped from the diagnostic zip.
        private const int MaxLogAgeDays = 3;

        /// <summary>
        /// Built once in the constructor and used both for display and for copying, so the
        /// clipboard text always matches what the dialog shows.
        /// </summary>
        private readonly string _infoText;

        public FeedbackDialog(string appName, string os, int issueCount, string reason)
        {
            InitializeComponent();
            Title = appName + " 启动修复 — 反馈";
            string appLogsDir = ResolveAppLogsDir();
            string repairLogsDir = ResolveHelperLogsDir();
            _infoText =
                "产品：" + appName + "\r\n" +
                "操作系统：" + os + "\r\n" +
                $"检测到的问题数：{issueCount}\r\n" +
                "触发原因：" + reason + "\r\n" +
                "应用日志目录：" + appLogsDir + "\r\n" +
                "修复日志目录：" + repairLogsDir + "\r\n" +
                "反馈邮箱：" + FeedbackEmail;
            InfoBox.Text = _infoText;
        }

        private void OnCopyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(_infoText);
                // The label changes only when the clipboard write succeeds; on failure the button
                // keeps its text and the error is only logged.
                CopyButton.Content = "✓ 已复制";
                AuditLogger.Info("ui.feedback.copied");
            }
            catch (Exception ex)
            {
                AuditLogger.Warn($"ui.feedback.copy-failed: {ex.Message}");
            }
        }

        private void OnPackLogsClick(object sender, RoutedEventArgs e)
        {
            AuditLogger.Info("ui.feedback.pack-logs.start");
            // Disabled before the task starts so a second click cannot start a parallel pack;
            // every dispatcher branch below turns it back on.
            PackLogsButton.IsEnabled = false;
            PackLogsButton.Content = "打包中...";
            // Packing and starting Explorer run off the UI thread; any control access is deferred
            // to the dispatcher callback below.
            Task.Run(() =>
            {
                string? zipPath = null;
                int entryCount = 0;
                string? failMsg = null;
                try
                {
                    (zipPath, entryCount) = PackLogs();
                }
                catch (Exception ex)
                {
                    failMsg = ex.Message;
                    AuditLogger.Error("ui.feedback.pack-logs.failed", new { error = ex.Message });
                }

                // Explorer is opened only for a zip with at least one entry and no exception; an
                // empty zip is deleted instead.
                if (zipPath != null && entryCount > 0 && failMsg == null)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "explorer.exe",
                            Arguments = "/select,\"" + zipPath + "\"",
                            UseShellExecute = true,
                        });
                    }
                    catch (Exception ex)
                    {
                        AuditLogger.Warn($"ui.feedback.explorer-failed: {ex.Message}");
                    }
                }

                Dispatcher.InvokeAsync(() =>
                {
                    // Skips all UI updates if the window has been closed or the dispatcher is
                    // shutting down, because the controls may no longer be usable.
                    if (Dispatcher.HasShutdownStarted || !IsLoaded) return;
                    if (failMsg != null)
                    {
                        PackLogsButton.Content = "打包日志";
                        WpfMessageBox.Show(
                            "日志打包失败：" + failMsg + "\n\n可手动复制日志目录：\n    " + ResolveAppLogsDir() + "\n    " + ResolveHelperLogsDir(),
                            AppNameResolver.Current() + " 启动修复 — 打包日志",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    else if (entryCount == 0)
                    {
                        // PackLogs creates the zip file before knowing whether any log qualifies,
                        // so an empty archive is left on the desktop unless removed here.
                        try { if (zipPath != null) File.Delete(zipPath); } catch { /* ignore */ }
                        PackLogsButton.Content = "打包日志";
                        AuditLogger.Info("ui.feedback.pack-logs.empty");
                        WpfMessageBox.Show(
                            $"最近 {MaxLogAgeDays} 天内没有可打包的日志文件。\n\n可手动检查日志目录：\n    {ResolveAppLogsDir()}\n    {ResolveHelperLogsDir()}",
                            AppNameResolver.Current() + " 启动修复 — 打包日志",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        PackLogsButton.Content = "✓ 已打包";
                        AuditLogger.Info("ui.feedback.pack-logs.done", new { path = zipPath, entries = entryCount });
                        WpfMessageBox.Show(
                            "日志已打包到：\n\n    " + zipPath + "\n\n请将该 zip 文件作为附件发送到 " + FeedbackEmail + "。",
                            AppNameResolver.Current() + " 启动修复 — 打包日志",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    PackLogsButton.IsEnabled = true;
                });
            });
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private (string zipPath, int entryCount) PackLogs()
        {
            string appLogsDir = ResolveAppLogsDir();
            string repairLogsDir = ResolveHelperLogsDir();

            string brand = AppNameResolver.Current();
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Second resolution; FileMode.Create below replaces any existing zip with the same
            // name.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string zipPath = Path.Combine(desktop, $"{brand}-logs-{stamp}.zip");

            int entries = 0;
            // Local time, compared with local LastWriteTime. For example, packing at 10:00 with
            // MaxLogAgeDays 3 skips files last written before 10:00 three days earlier.
            DateTime cutoff = DateTime.Now.AddDays(-MaxLogAgeDays);

            // The archive is disposed before the stream, which writes the zip's central directory;
            // the file is only a complete zip after this block ends.
            using (var fs = new FileStream(zipPath, FileMode.Create))
            using (var archive = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // The prefixes keep files from the two directories apart inside the archive, even
                // when they share relative names.
                entries += AddDirToArchive(archive, appLogsDir, "app-logs", cutoff);
                entries += AddDirToArchive(archive, repairLogsDir, "repair-logs", cutoff);
            }

            return (zipPath, entries);
        }

        private static int AddDirToArchive(ZipArchive archive, string dir, string entryPrefix, DateTime cutoff)
        {
            if (!Directory.Exists(dir)) return 0;
            int added = 0;
            // A separator is appended after trimming so the prefix test matches whole directory
            // names. For example, dir C:\logs\ gives C:\logs\, and C:\logs\sub\a.log becomes entry
            // app-logs/sub/a.log.
            string trimmedDir = dir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // Errors raised while enumerating are outside the per-file try and propagate to the
            // caller, where they become the failure message.
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                // Per-file handling lets a locked or vanished file be skipped without aborting the
                // rest of the pack.
                try
                {
                    var info = new FileInfo(file);
                    if (info.LastWriteTime < cutoff) continue;
                    // When a path does not start with the directory prefix, only the bare file
                    // name is used as the entry name.
                    string relative = file.StartsWith(trimmedDir, StringComparison.OrdinalIgnoreCase)
                        ? file.Substring(trimmedDir.Length)
                        : Path.GetFileName(file);
                    // Zip entry names use forward slashes, so Windows separators are converted.
                    string entryName = entryPrefix + "/" + relative.Replace('\\', '/');
                    using var src = File.OpenRead(file);
                    var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
                    using var dst = entry.Open();
                    src.CopyTo(dst);
                    added++;
                }
                catch
                {
                    // Skip files that fail to read (locked, race, etc.)
                }
            }
            return added;
        }

        private static string ResolveAppLogsDir()
        {
            // App logs live in a logs folder directly under the shared config directory.
            return Path.Combine(WorkbuddyDataDir.ConfigDir, "logs");
        }

        private static string ResolveHelperLogsDir()
        {
            // Prefers the directory the audit logger reports. Otherwise it uses LOCALAPPDATA, or
            // the local application data folder when that variable is unset.
            string? resolved = AuditLogger.ResolveLogsDir();
            if (resolved != null) return resolved;
            string localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA")
                ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, "workbuddy", "logs");
        }
    }
}
