using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using WorkBuddyRepair.Logger;
using WorkBuddyRepair.Models;
using WorkBuddyRepair.Scanners;
using WorkBuddyRepair.UI;

namespace WorkBuddyRepair
{
    public partial class App : Application
    {
        public RepairContext StartupContext { get; set; }
        public bool IsManualLaunch { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            if (StartupContext == null)
            {
                return;
            }
            var mw = new MainWindow(StartupContext, IsManualLaunch);
            this.MainWindow = mw;
        }
    }

    /// <summary>
    /// Multi-brand aware application display-name resolver.
    ///
    /// Precedence (highest to lowest):
    ///   1. <c>WORKBUDDY_APP_NAME</c> env var — explicit override.
    ///   2. Filename of the sibling main executable that matches <c>*buddy.exe</c>
    ///      (e.g. <c>WorkBuddy.exe</c> → <c>WorkBuddy</c>).
    ///   3. Compile-time fallback <c>"WorkBuddy"</c>.
    /// </summary>
    public static class AppNameResolver
    {
        private const string DefaultAppName = "WorkBuddy";
        private const string BuddyExeSuffix = "buddy.exe";

        /// <summary>
        /// Returns the brand prefix the repair tool should use in every UI title,
        /// error message and diagnostic log line. Resolves on every call (no cache).
        /// </summary>
        public static string Current()
        {
            string envOverride = Environment.GetEnvironmentVariable("WORKBUDDY_APP_NAME");
            if (!string.IsNullOrWhiteSpace(envOverride))
            {
                return envOverride.Trim();
            }

            string? fromMainExe = AppNameFromMainExe();
            if (!string.IsNullOrEmpty(fromMainExe))
            {
                return fromMainExe!;
            }

            return DefaultAppName;
        }

        /// <summary>
        /// Resolves the absolute path of the sibling main executable. Prefers
        /// the <c>WORKBUDDY_MAIN_EXE_PATH</c> env override when it points to an
        /// existing file; falls back to scanning the exe's own directory for any
        /// <c>*buddy.exe</c>. Returns <c>null</c> when no candidate is found.
        /// </summary>
        public static string? ResolveMainExePath()
        {
            string? envPath = Environment.GetEnvironmentVariable("WORKBUDDY_MAIN_EXE_PATH");
            if (!string.IsNullOrWhiteSpace(envPath))
            {
                string trimmed = envPath.Trim();
                if (File.Exists(trimmed))
                {
                    return trimmed;
                }
            }

            string dir = AppContext.BaseDirectory;
            try
            {
                var candidate = Directory.EnumerateFiles(dir, $"*{BuddyExeSuffix}", SearchOption.TopDirectoryOnly)
                    .FirstOrDefault(f =>
                        Path.GetFileName(f).EndsWith(BuddyExeSuffix, StringComparison.OrdinalIgnoreCase));
                if (candidate != null)
                {
                    return candidate;
                }
            }
            catch
            {
                // Directory enumeration can throw IOException / UnauthorizedAccessException;
                // swallow and let the caller fall through to compile-time fallback.
            }

            return null;
        }

        private static string? AppNameFromMainExe()
        {
            string? exe = ResolveMainExePath();
            if (string.IsNullOrEmpty(exe))
            {
                return null;
            }

            string fileName = Path.GetFileName(exe);
            if (!fileName.EndsWith(BuddyExeSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return Path.GetFileNameWithoutExtension(fileName);
        }
    }

    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            AuditLogger.Initialize();

            var appVersion = ResolveAppVersion();
            TelemetryWriter.Initialize(appVersion);

            var configDir = Environment.GetEnvironmentVariable("WORKBUDDY_CONFIG_DIR") ?? "(not set)";
            AuditLogger.Info("helper.start", new { pid = Process.GetCurrentProcess().Id, argc = args.Length, version = appVersion, configDir });

            // "--preflight-only" or at most one argument runs the preflight scan;
            // anything else is a context-carrying launch that goes straight to the UI.
            if (!(args.Contains("--preflight-only") || args.Length <= 1))
            {
                AuditLogger.EnablePersist();

                var contextArg = LoadContext(args);
                bool isManualLaunch = !args.Any(a =>
                    a == "--context-json" || a == "--context-file");
                RunWpfApp(contextArg, isManualLaunch);

                TelemetryWriter.Flush();
                AuditLogger.Info("helper.exit");
                AuditLogger.Shutdown();
            }
            else
            {
                RunPreflightBranch(appVersion);
            }
        }

        private static void RunPreflightBranch(string appVersion)
        {
            AuditLogger.Info("preflight.start");

            var allIssues = new List<RepairIssue>();
            allIssues.AddRange(DirectoryScanner.ScanAll(preflightOnly: false)); // scan completely
            var integrityIssue = AppIntegrityScanner.Scan();
            if (integrityIssue != null) allIssues.Add(integrityIssue);          // 安装文件损坏检测
            allIssues.AddRange(SystemCheckScanner.ScanAll());

            bool hasFatal = allIssues.Any(i => i.Severity == "fatal" && i.Kind != IssueKind.DiskSpace && i.Kind != IssueKind.Network);
            bool hasReinstall = allIssues.Any(i => i.Kind == IssueKind.AsarUnpacked); // asar 解包 → 需重装
            string kindsDump = string.Join(",", allIssues.Select(i => i.Kind));
            string issuesDump = string.Join(", ", allIssues.Select(i => i.KindStr + "@" + i.Path + "{" + string.Join(";", i.Reasons) + "}"));
            AuditLogger.Info($"preflight.done: issueCount={allIssues.Count} hasFatal={hasFatal} hasReinstall={hasReinstall} kinds=[{kindsDump}] issues=[{issuesDump}]");

            if (!hasFatal)
            {
                AuditLogger.Shutdown();
                Environment.Exit(0);
                return;
            }

            AuditLogger.EnablePersist(); // fatal detected: ensure log file

            // 安装文件损坏/缺失 → 无法自动修复，弹窗引导重装并跳转下载页。
            if (hasReinstall)
            {
                foreach (var i in allIssues.Where(i => i.Severity == "fatal"))
                    TelemetryWriter.RecordIssueFound(i.KindStr);
                TelemetryWriter.Flush();
                AuditLogger.Info("preflight: reinstall needed, showing dialog");
                AuditLogger.Shutdown();
                ShowInstallCorruptedAndOpenDownload();
                Environment.Exit(1); // skip WPF cleanup
                return;
            }

            AuditLogger.Info("preflight: fatal issue(s) detected, routing to WPF UI");
            // Synthesize a RepairContext from the preflight issues so the
            // MainWindow can render them.
            var ctx = new RepairContext
            {
                SchemaVersion = 1,
                Reason = "time-a-pre-lock",
                TriggeredAt = DateTime.UtcNow.ToString("O"),
                Pid = 0,
                Issues = allIssues.ToArray(),
                Blocking = false,
                RelaunchCount = 0
            };
            RunWpfApp(ctx, isManualLaunch: false);

            TelemetryWriter.Flush();
            AuditLogger.Info("helper.exit");
            AuditLogger.Shutdown();
        }

        private static void RunWpfApp(RepairContext context, bool isManualLaunch)
        {
            AuditLogger.Info("helper.context.loaded", new
            {
                issues = context.Issues.Length,
                reason = context.Reason,
                blocking = context.Blocking,
                relaunchCount = context.RelaunchCount
            });

            var app = new App();
            app.InitializeComponent();
            app.StartupContext = context;
            app.IsManualLaunch = isManualLaunch;

            // App.OnStartup creates the MainWindow and stores it on
            // app.MainWindow. app.Run() blocks the STA thread until the
            // application shuts down.
            app.Run();
        }

        private static RepairContext LoadContext(string[] args)
        {
            var json = ExtractContextJson(args);
            if (json == null)
            {
                AuditLogger.Warn("context.parse", new { error = "no-context-arg" });
                return MakeFallback("no-context-arg");
            }

            try
            {
                AuditLogger.Info($"context.json.raw: length={json.Length} first100={json.Substring(0, Math.Min(100, json.Length))}");
                var ctx = JsonConvert.DeserializeObject<RepairContext>(json);
                if (ctx != null)
                {
                    AuditLogger.Info($"context.parsed: issues={ctx.Issues.Length} reason={ctx.Reason}");
                    return ctx;
                }
            }
            catch (Exception e)
            {
                AuditLogger.Warn($"context.parse.failed: {e.GetType().Name}: {e.Message}");
            }

            return MakeFallback("context-decode-failed");
        }

        /// <summary>
        /// Returns the --context-json or --context-file payload.
        /// File-based handoff avoids command-line quoting issues.
        /// </summary>
        private static string? ExtractContextJson(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--context-json" && i + 1 < args.Length)
                {
                    return args[i + 1];
                }
                if (args[i] == "--context-file" && i + 1 < args.Length)
                {
                    try
                    {
                        return File.ReadAllText(args[i + 1]).Trim();
                    }
                    catch (Exception e)
                    {
                        AuditLogger.Warn($"context.file.read.failed: {e.Message}");
                    }
                }
            }
            return null;
        }

        private static RepairContext MakeFallback(string reason) => new RepairContext
        {
            SchemaVersion = 1,
            Reason = reason,
            TriggeredAt = DateTime.UtcNow.ToString("O"),
            Pid = 0,
            Issues = new RepairIssue[0],
            Blocking = false,
            RelaunchCount = 0
        };

        private static void ShowInstallCorruptedAndOpenDownload()
        {
            string name = AppNameResolver.Current();
            WpfMessageBox.Show(
                $"{name} 安装文件损坏或缺失，无法自动修复，请重新安装{name}。",
                $"{name} 启动修复",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://downloads.example/",
                    UseShellExecute = true,
                });
            }
            catch (Exception e)
            {
                AuditLogger.Error("download.open.failed", new { error = e.Message });
            }
        }

        /// <summary>
        /// Resolve the main executable's product version. Falls back to
        /// the repair-tool's own assembly version when the main exe
        /// can't be located.
        /// </summary>
        private static string ResolveAppVersion()
        {
            try
            {
                string? exe = AppNameResolver.ResolveMainExePath();
                if (exe != null && File.Exists(exe))
                {
                    var fvi = FileVersionInfo.GetVersionInfo(exe);
                    if (!string.IsNullOrEmpty(fvi.ProductVersion))
                    {
                        return fvi.ProductVersion;
                    }
                }
            }
            catch
            {
                // ignore; fall through to assembly version
            }
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
        }
    }

    /// <summary>
    /// Handles WPF lifecycle for script-launched helpers. Ensures Application.Current is initialized
    /// before MessageBox.Show is called.
    /// </summary>
    internal static class WpfMessageBox
    {
        public static MessageBoxResult Show(
            string message,
            string title,
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage image = MessageBoxImage.None)
        {
            EnsureApp();
            return MessageBox.Show(message, title, buttons, image);
        }

        private static void EnsureApp()
        {
            if (Application.Current != null) return;
            try
            {
                var app = new App();
                app.InitializeComponent();
            }
            catch
            {
                // For script-launched helpers where WPF cannot start (e.g. no display),
                // MessageBox.Show will throw its own InvalidOperationException.
            }
        }
    }
}
