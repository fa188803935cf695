/*
 * Scans the machine for startup problems, shows them in a single window, runs a batch repair and
 * then relaunches the main executable. The constructor starts a scan on the thread pool, and
 * RescanAndMergeAsync merges the fresh scanner results with the issues passed in the context,
 * keyed by kind and path. On the dispatcher it then either shuts the application down silently or
 * shows the window in Idle. SetPhase is the one place the banner, content and footer are redrawn,
 * and each is rebuilt purely from _phase and _issues. The primary button routes by phase to
 * DoRepair, to the reinstall page or to Close. DoRepair waits for any pending rescan, runs the
 * batch off the UI thread and applies the outcome back on the dispatcher, where a successful run
 * schedules a relaunch that closing the window cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using WorkBuddyRepair.Logger;
using WorkBuddyRepair.Models;
using WorkBuddyRepair.Repair;
using WorkBuddyRepair.Scanners;

namespace WorkBuddyRepair.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the launch-time issues, Reason and RelaunchCount. Its Issues array is the baseline
        /// that every merge starts from and is never reassigned here.
        /// </summary>
        private readonly RepairContext _context;
        /// <summary>
        /// The list the UI renders and the repair acts on. It starts as the context issues and is
        /// replaced with a new array, never mutated in place, after scans and after post-repair
        /// verification.
        /// </summary>
        private RepairIssue[] _issues;
        /// <summary>
        /// Changed only through SetPhase, so the three Update methods and OnPrimaryClick always
        /// agree on the current phase.
        /// </summary>
        private RepairPhase _phase;
        /// <summary>
        /// Cancels the pending automatic relaunch. A new source replaces the old one each time a
        /// relaunch is scheduled, and OnClosed cancels and disposes it.
        /// </summary>
        private CancellationTokenSource _relaunchCts;
        /// <summary>
        /// Set from the ErrorMessage of a failed repair. The exact value "uac-disabled-not-admin"
        /// selects a dedicated banner and explanation, any other text is shown verbatim, and null
        /// falls back to a generic message.
        /// </summary>
        private string _failureMessage;  // 精确保存失败原因
        /// <summary>
        /// Assigned only on the path that shows context issues first, so DoRepair can wait for the
        /// merged list. It stays null when the window waits for the scan before showing.
        /// </summary>
        private Task _rescanTask;
        /// <summary>
        /// True when the last successful batch contained a fatal issue. It decides whether
        /// relaunching first kills running instances of the main executable.
        /// </summary>
        private bool _repairedFatal;
        /// <summary>
        /// When true, context issues do not trigger immediate display, and a clean scan shows the
        /// "all passed" view instead of exiting.
        /// </summary>
        private readonly bool _isManualLaunch;

        /// <summary>
        /// False when every issue is disk space, network or asar-unpacked, which the repair batch
        /// is not offered for, so the UI offers reinstall instead. Example: [Network, DiskSpace]
        /// gives false and the button reads "立即重装"; adding one DirInaccessible gives true. It is
        /// also false for an empty list, but callers check Length first.
        /// </summary>
        private bool HasActionableIssues =>
            _issues.Any(i => i.Kind != IssueKind.DiskSpace
                          && i.Kind != IssueKind.Network
                          && i.Kind != IssueKind.AsarUnpacked);

        public MainWindow(RepairContext context, bool isManualLaunch = false)
        {
            _context = context;
            _isManualLaunch = isManualLaunch;
            _issues = context.Issues;
            // Must run before any code touches the named controls; the scan below reaches them
            // only later, through the dispatcher.
            InitializeComponent();
            Title = AppNameResolver.Current() + " 启动修复";
            // The window is not shown here. The scan decides whether to Show it or shut down, so
            // an automatic run that finds nothing never displays a window.
            Task.Run(() => RunScanAndMaybeShow());
        }

        // ============================================================
        // 检测
        // ============================================================
        private void RunScanAndMaybeShow()
        {
            AuditLogger.Info("model.scan.start");
            // On an automatic launch that already carries issues, those are shown at once while
            // the full scan runs in the background and merges in later.
            if (!_isManualLaunch && _context.Issues.Length != 0)
            {
                // 已有上下文问题：先展示，后台重扫合并
                _rescanTask = Task.Run(() => RescanAndMergeAsync(true));
                // This method runs on the thread pool, so Show and SetPhase must be marshalled to
                // the UI thread.
                Dispatcher.InvokeAsync(() =>
                {
                    _issues = _context.Issues;
                    AuditLogger.Info("model.scan.context-show", new { count = _issues.Length });
                    // Fatal context issues are reported here once. RescanAndMergeAsync is passed
                    // true so it later reports only kind:path pairs not already in the context.
                    foreach (var issue in _issues.Where(i => i.Severity == "fatal"))
                        TelemetryWriter.RecordIssueFound(issue.KindStr);
                    Show();
                    SetPhase(RepairPhase.Idle);
                });
                return;
            }
            // The returned task is discarded. Scanner exceptions are caught inside it, and the
            // window stays hidden until its dispatcher callback runs.
            _ = RescanAndMergeAsync(false);
        }

        /// <summary>
        /// Runs the directory, integrity and system scanners, merges the results with the context
        /// issues, logs every issue and reports newly found fatal ones. It then exits or shows
        /// Idle, unless a repair has already moved the phase on.
        /// </summary>
        private async Task RescanAndMergeAsync(bool contextShown)
        {
            RepairIssue[] merged;
            try
            {
                var scanned = new List<RepairIssue>();
                // Integrity is excluded from the directory scan and checked on its own through
                // AppIntegrityScanner; that issue is added only when the scanner returns one.
                scanned.AddRange(DirectoryScanner.ScanAll(includeIntegrity: false));
                var integrityIssue = AppIntegrityScanner.Scan();
                if (integrityIssue != null) scanned.Add(integrityIssue);
                scanned.AddRange(SystemCheckScanner.ScanAll());
                // Context issues are passed first, so for a duplicate kind:path the context
                // instance is the one kept.
                merged = MergeIssues(_context.Issues, scanned.ToArray());
            }
            catch (Exception ex)
            {
                AuditLogger.Error("model.scan.exception: " + ex.GetType().Name + ": " + ex.Message);
                // If any scanner throws, the window still shows a copy of what the context already
                // knew.
                merged = _context.Issues.ToArray();
            }

            // Awaited so this task completes only after _issues is updated on the UI thread. That
            // is why awaiting _rescanTask in DoRepair yields the merged list.
            await Dispatcher.InvokeAsync(() =>
            {
                _issues = merged;
                AuditLogger.Info("model.scan.done", new
                {
                    total = _issues.Length,
                    fatal = _issues.Count(i => i.Severity == "fatal")
                });
                foreach (var issue in _issues)
                {
                    AuditLogger.Info("model.scan.issue: kind=" + issue.KindStr
                        + " severity=" + issue.Severity
                        + " path=" + issue.Path
                        + " reasons=[" + string.Join("|", issue.Reasons) + "]");
                }

                // If the user has already started a repair or reached a result, only the list is
                // swapped and nothing is redrawn, so a late scan cannot pull the view back to
                // Idle.
                if (_phase != RepairPhase.Scanning && _phase != RepairPhase.Idle)
                {
                    AuditLogger.Info("model.scan.merged-silent: phase advanced, updated _issues without SetPhase",
                        new { phase = _phase.ToString() });
                    return;
                }

                var fatalIssues = _issues.Where(i => i.Severity == "fatal").ToArray();
                if (!contextShown)
                {
                    foreach (var issue in fatalIssues)
                        TelemetryWriter.RecordIssueFound(issue.KindStr);
                }
                else
                {
                    // 上下文中已上报过的问题不再重复上报
                    var reported = new HashSet<string>(
                        _context.Issues.Where(i => i.Severity == "fatal").Select(i => i.KindStr + ":" + i.Path));
                    // The set is seeded with the context's fatal keys. Add returns false for a
                    // pair already seen, so only new fatal pairs reach telemetry.
                    foreach (var issue in fatalIssues)
                    {
                        if (reported.Add(issue.KindStr + ":" + issue.Path))
                            TelemetryWriter.RecordIssueFound(issue.KindStr);
                    }
                }

                // Exit silently only on an automatic launch where neither the context nor the scan
                // found anything. A manual launch always shows the window, possibly with the
                // all-clear view.
                if (!_isManualLaunch && _issues.Length == 0 && _context.Issues.Length == 0)
                {
                    AuditLogger.Info("model.scan.clean: no issues, exiting silently");
                    // The log is shut down before the application shuts down.
                    AuditLogger.Shutdown();
                    Application.Current.Shutdown();
                    return;
                }

                // On the context path the window is already visible, and this redraws Idle with
                // the merged list.
                Show();
                SetPhase(RepairPhase.Idle);
            });
        }

        // ============================================================
        // 阶段切换
        // ============================================================
        private void SetPhase(RepairPhase phase)
        {
            // Must run on the UI thread. Code that changes _issues calls this afterwards, because
            // the views are rebuilt only here.
            _phase = phase;
            UpdateBanner();
            UpdateContent();
            UpdateFooter();
        }

        private void UpdateBanner()
        {
            string appName = AppNameResolver.Current();
            // Each arm yields background colour, dot colour, icon glyph, title and subtitle. Arms
            // are tried in order, so the guarded UAC Failure arm must stay above the general
            // Failure arm.
            var (bg, dot, icon, title, subtitle) = _phase switch
            {
                RepairPhase.Scanning => (
                    "#FFF3E0", "#FF9800",
                    "…",
                    "正在检测启动环境...",
                    "请稍候..."
                ),
                RepairPhase.Idle => _issues.Length == 0 ? (
                    "#E8F5E9", "#4CAF50",
                    "✓",
                    $"{appName} 启动环境正常",
                    "未发现需要修复的问题。"
                ) : (
                    "#FFF3E0", "#FF9800",
                    "!",
                    $"检测到环境异常，{appName} 无法启动",
                    HasActionableIssues
                        ? "共发现 " + _issues.Length + " 项问题。点击「立即修复」将请求管理员权限进行修复。"
                        : $"共发现 {_issues.Length} 项问题。请点击「立即重装」重新安装 {appName}。"
                ),
                RepairPhase.Repairing => (
                    "#E3F2FD", "#2196F3",
                    "⚙",
                    "正在修复...",
                    "请在弹出的 UAC 对话框中点击「是」以授权。"
                ),
                RepairPhase.Success => (
                    "#E8F5E9", "#4CAF50",
                    "✓",
                    "修复完成",
                    $"环境异常已修复，{appName} 即将重新启动。"
                ),
                RepairPhase.Failure when _failureMessage == "uac-disabled-not-admin" => (
                    "#FFEBEE", "#F44336",
                    "✕",
                    "自动修复失败",
                    "当前系统已禁用 UAC，无法自动提权。请将下方命令发送给管理员执行。"
                ),
                RepairPhase.Failure => (
                    "#FFEBEE", "#F44336",
                    "✕",
                    "自动修复失败",
                    "请复制下方命令，在管理员 CMD 中手动执行。"
                ),
                RepairPhase.Cancelled => (
                    "#FFF3E0", "#FF9800",
                    "!",
                    "修复未完成",
                    "您取消了管理员授权。可以点击「重新修复」再次尝试。"
                ),
                _ => (
                    "#FFF3E0", "#FF9800",
                    "!",
                    appName + " 启动修复",
                    ""
                )
            };

            // ColorConverter parses the hex strings, and the result is cast to Color for the
            // brush.
            BannerPanel.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg));
            BannerEllipse.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dot));
            BannerIconText.Text = icon;
            BannerTitle.Text = title;
            BannerSubtitle.Text = subtitle;
        }

        private void UpdateContent()
        {
            string appName = AppNameResolver.Current();
            // All four panels are collapsed first, so each phase makes at most one visible and
            // unhandled phases show none.
            IssueScrollViewer.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Collapsed;
            CenterMessagePanel.Visibility = Visibility.Collapsed;
            ManualFixPanel.Visibility = Visibility.Collapsed;

            switch (_phase)
            {
                case RepairPhase.Scanning:
                    ProgressLabel.Text = "正在检测启动环境...";
                    ProgressPanel.Visibility = Visibility.Visible;
                    break;

                case RepairPhase.Idle:
                    if (_issues.Length == 0)
                    {
                        CenterMessage.Text = "所有检测项均已通过，" + appName + " 可以正常启动。";
                        CenterMessage.Foreground = (Brush)FindResource("SuccessBrush");
                        CenterMessagePanel.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        BuildIssueCards();
                        IssueScrollViewer.Visibility = Visibility.Visible;
                    }
                    break;

                case RepairPhase.Repairing:
                    ProgressLabel.Text = "正在执行修复操作，请勿关闭窗口...";
                    ProgressPanel.Visibility = Visibility.Visible;
                    break;

                case RepairPhase.Success:
                    CenterMessage.Text = "修复已完成。\n\n" + appName + " 正在重新启动...";
                    CenterMessage.Foreground = (Brush)FindResource("SuccessBrush");
                    CenterMessagePanel.Visibility = Visibility.Visible;
                    break;

                case RepairPhase.Failure:
                    // 根据保存的失败消息决定文案
                    ErrorMessageBox.Text = _failureMessage == "uac-disabled-not-admin"
                        ? "系统 UAC（用户账户控制）已被禁用，修复工具无法自动获取管理员权限。请将下方命令复制后发送给管理员，由管理员在 CMD（管理员模式）中执行。"
                        : (_failureMessage ?? "未知错误");
                    // The command is built from the current _issues, the same source OnCopyClick
                    // uses.
                    ManualCommandBox.Text = RepairExecutor.GetManualFixCommand(_issues);
                    ManualFixPanel.Visibility = Visibility.Visible;
                    break;

                case RepairPhase.Cancelled:
                    BuildIssueCards();
                    IssueScrollViewer.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void BuildIssueCards()
        {
            // Cleared because cards are rebuilt on every Idle or Cancelled refresh.
            IssueListPanel.Children.Clear();

            // dir_inaccessible 项单独聚集成一个组卡片
            var dirIssues = _issues.Where(i => i.Kind == IssueKind.DirInaccessible).ToArray();
            var otherIssues = _issues.Where(i => i.Kind != IssueKind.DirInaccessible).ToArray();

            // 先放目录组卡片（如有）
            if (dirIssues.Length > 0)
            {
                // All DirInaccessible issues share one group card placed at the top. Every other
                // issue gets its own card, and each card is followed by a 10-pixel spacer.
                IssueListPanel.Children.Add(new IssueGroupCard("目录异常", dirIssues));
                IssueListPanel.Children.Add(MakeSpacer());
            }

            // 再放其他单项异常卡片
            foreach (var issue in otherIssues)
            {
                // Only asar-unpacked cards receive a reinstall callback. It calls the click
                // handler with null sender and args, which that handler never reads.
                Action onReinstall = issue.Kind == IssueKind.AsarUnpacked
                    ? () => OnReinstallClick(null, null)
                    : null;
                IssueListPanel.Children.Add(new IssueCard(issue, onReinstall));
                IssueListPanel.Children.Add(MakeSpacer());
            }
        }

        private static UIElement MakeSpacer()
        {
            return new System.Windows.Shapes.Rectangle { Height = 10 };
        }

        private void UpdateFooter()
        {
            // Hidden by default. Only Idle with issues and Cancelled show the secondary button,
            // and it always just closes the window.
            SecondaryButton.Visibility = Visibility.Collapsed;

            switch (_phase)
            {
                case RepairPhase.Scanning:
                    PrimaryButton.Content = "检测中...";
                    PrimaryButton.IsEnabled = false;
                    PrimaryButton.Style = (Style)FindResource("NeutralButton");
                    break;

                case RepairPhase.Idle:
                    if (_issues.Length == 0)
                    {
                        PrimaryButton.Content = "完成";
                        PrimaryButton.IsEnabled = true;
                        PrimaryButton.Style = (Style)FindResource("SuccessButton");
                    }
                    else
                    {
                        if (HasActionableIssues)
                        {
                            PrimaryButton.Content = "立即修复";
                            PrimaryButton.IsEnabled = true;
                            PrimaryButton.Style = (Style)FindResource("PrimaryButton");
                        }
                        else
                        {
                            PrimaryButton.Content = "立即重装";
                            PrimaryButton.IsEnabled = true;
                            PrimaryButton.Style = (Style)FindResource("DangerButton");
                        }
                        SecondaryButton.Content = "稍后再说";
                        SecondaryButton.Visibility = Visibility.Visible;
                    }
                    break;

                case RepairPhase.Repairing:
                    PrimaryButton.Content = "修复中...";
                    PrimaryButton.IsEnabled = false;
                    PrimaryButton.Style = (Style)FindResource("NeutralButton");
                    break;

                case RepairPhase.Success:
                    PrimaryButton.Content = "完成";
                    PrimaryButton.IsEnabled = true;
                    PrimaryButton.Style = (Style)FindResource("SuccessButton");
                    break;

                case RepairPhase.Failure:
                    PrimaryButton.Content = "退出";
                    PrimaryButton.IsEnabled = true;
                    PrimaryButton.Style = (Style)FindResource("NeutralButton");
                    break;

                case RepairPhase.Cancelled:
                    PrimaryButton.Content = "重新修复";
                    PrimaryButton.IsEnabled = true;
                    PrimaryButton.Style = (Style)FindResource("PrimaryButton");
                    SecondaryButton.Content = "退出";
                    SecondaryButton.Visibility = Visibility.Visible;
                    break;
            }
        }

        // ============================================================
        // 按钮事件
        // ============================================================
        private void OnPrimaryClick(object sender, RoutedEventArgs e)
        {
            // Scanning and Repairing leave the button disabled, so they have no case here.
            switch (_phase)
            {
                case RepairPhase.Idle:
                    // With no issues, closing ends the application through OnClosed.
                    if (_issues.Length == 0) Close();
                    else if (HasActionableIssues) DoRepair();
                    else OnReinstallClick(sender, e);
                    break;
                case RepairPhase.Cancelled:
                    if (HasActionableIssues) DoRepair();
                    else OnReinstallClick(sender, e);
                    break;
                case RepairPhase.Success:
                    // Clicking before the 2-second timer fires relaunches immediately. Close then
                    // cancels the timer in OnClosed, so the relaunch happens only once.
                    MaybeRelaunchMainApp(_repairedFatal);
                    Close();
                    break;
                case RepairPhase.Failure:
                    Close();
                    break;
            }
        }

        private void OnSecondaryClick(object sender, RoutedEventArgs e) => Close();

        private void OnCopyClick(object sender, RoutedEventArgs e)
        {
            // The command is rebuilt from _issues rather than read from ManualCommandBox.
            string cmd = RepairExecutor.GetManualFixCommand(_issues);
            Clipboard.SetText(cmd);
            AuditLogger.Info("copy.manualfix");
            // The content is saved so it can be restored after 2 seconds. The restore goes through
            // the dispatcher because the continuation runs on the thread pool, and it is skipped
            // once the dispatcher is shutting down.
            var original = CopyButton.Content;
            CopyButton.Content = "✓ 已复制到剪贴板";
            CopyButton.Foreground = (Brush)FindResource("SuccessBrush");
            Task.Delay(2000).ContinueWith(_ =>
            {
                if (!Dispatcher.HasShutdownStarted)
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        CopyButton.Content = original;
                        CopyButton.Foreground = (Brush)FindResource("TextSecondaryBrush");
                    });
                }
            });
        }

        private void OnFeedbackClick(object sender, RoutedEventArgs e)
        {
            AuditLogger.Info("ui.feedback.opened");
            // Shown modally and owned by this window, with the OS version, issue count and launch
            // reason.
            var dlg = new FeedbackDialog(
                appName: AppNameResolver.Current(),
                os: Environment.OSVersion.ToString(),
                issueCount: _issues.Length,
                reason: _context.Reason)
            {
                Owner = this
            };
            dlg.ShowDialog();
        }

        private void OnReinstallClick(object sender, RoutedEventArgs e)
        {
            AuditLogger.Info("ui.reinstall.opened");
            // UseShellExecute lets the OS open the address with its default handler. Failures are
            // only logged, and the phase does not change.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://www.repair-download.example/work/",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AuditLogger.Error("ui.reinstall.failed", new { error = ex.Message });
            }
        }

        // ============================================================
        // 修复执行（串行）
        // ============================================================
        private void DoRepair()
        {
            // The switch to Repairing happens synchronously on the UI thread before the background
            // work starts, which disables the primary button against a second click.
            SetPhase(RepairPhase.Repairing);
            var repairStopwatch = System.Diagnostics.Stopwatch.StartNew();

            // The wait and the batch run off the UI thread so the progress view stays responsive.
            Task.Run(async () =>
            {
                // 等待后台重扫完成，保证修复的是合并后的完整问题列表
                var rescanTask = _rescanTask;
                if (rescanTask != null)
                {
                    try
                    {
                        await rescanTask;
                    }
                    catch (Exception ex)
                    {
                        AuditLogger.Warn("repair.rescan-await-failed: " + ex.Message);
                    }
                }

                // A snapshot copy, so later reassignment of _issues does not alter the batch. It
                // is also used afterwards to know which kinds were repaired and whether any were
                // fatal.
                var repairIssues = _issues.ToArray();
                RepairResult result;
                // An empty list counts as success without calling the executor.
                if (repairIssues.Length > 0)
                    result = RepairExecutor.RunBatch(repairIssues);
                else
                    result = new RepairResult { Success = true, UserCancelled = false };
                // The elapsed time includes waiting for the rescan, not only the batch itself.
                long costMs = repairStopwatch.ElapsedMilliseconds;

                // Results are applied on the UI thread, and the outer task does not wait for that
                // to finish.
                _ = Dispatcher.InvokeAsync(() =>
                {
                    // UserCancelled is checked before Success, so a cancelled result never takes
                    // the success path.
                    if (result.UserCancelled)
                    {
                        foreach (var issue in _issues.Where(i => i.Severity == "fatal"))
                            TelemetryWriter.RecordRepairResult(issue.KindStr, false, costMs, "user-cancelled");
                        SetPhase(RepairPhase.Cancelled);
                    }
                    else if (result.Success)
                    {
                        foreach (var issue in _issues.Where(i => i.Severity == "fatal"))
                            TelemetryWriter.RecordRepairResult(issue.KindStr, true, costMs, null);

                        // 修复成功——二次校验（只重扫目录+注册表，不审计文件完整性）
                        var remaining = new List<RepairIssue>();
                        // Verification reruns the directory and integrity scanners but not
                        // SystemCheckScanner. System-check issues that came only from the earlier
                        // rescan therefore drop out of the list here.
                        remaining.AddRange(DirectoryScanner.ScanAll(includeIntegrity: false));
                        var integrityIssue = AppIntegrityScanner.Scan();
                        if (integrityIssue != null) remaining.Add(integrityIssue);

                        // 移除已修复的问题项
                        var repairedKindStrs = new HashSet<string>(
                            repairIssues.Select(i => i.KindStr));
                        // Context issues are dropped by kind, not by path, when that kind was in
                        // the batch, and the fresh scan then re-adds anything still broken.
                        // Example: if the batch held DirInaccessible for paths A and B and A is
                        // still inaccessible, the context's A entry is dropped and the scan's A
                        // entry takes its place.
                        _issues = MergeIssues(
                            _context.Issues.Where(i => !repairedKindStrs.Contains(i.KindStr)).ToArray(),
                            remaining.ToArray());

                        // 仍有致命问题时回到问题列表，不显示「即将重新启动」
                        bool fatalRemains = _issues.Any(i => i.Severity == "fatal");
                        // Remaining fatal issues send the view back to the list, and the restart
                        // message is shown only when none remain.
                        SetPhase(fatalRemains ? RepairPhase.Idle : RepairPhase.Success);

                        // Set after SetPhase, but before either reader uses it: the timer callback
                        // and the Success button click.
                        _repairedFatal = repairIssues.Any(i => i.Severity == "fatal");

                        // 不再有致命问题——稍后自动重新启动主程序并关闭窗口
                        if (!fatalRemains)
                        {
                            // Any earlier pending relaunch is cancelled, so only the latest
                            // schedule can fire.
                            _relaunchCts?.Cancel();
                            _relaunchCts = new CancellationTokenSource();
                            var token = _relaunchCts.Token;
                            // OnlyOnRanToCompletion skips the continuation if the delay itself is
                            // cancelled. The token check inside covers a cancel that lands after
                            // the delay finishes but before the continuation runs.
                            Task.Delay(2000, token).ContinueWith(_ =>
                            {
                                if (!token.IsCancellationRequested && !Dispatcher.HasShutdownStarted)
                                {
                                    Dispatcher.InvokeAsync(() =>
                                    {
                                        MaybeRelaunchMainApp(_repairedFatal);
                                        Close();
                                    });
                                }
                            }, TaskContinuationOptions.OnlyOnRanToCompletion);
                        }
                    }
                    else
                    {
                        // Stored before SetPhase because both UpdateBanner and UpdateContent read
                        // it to choose their text.
                        _failureMessage = result.ErrorMessage;
                        foreach (var issue in _issues.Where(i => i.Severity == "fatal"))
                            TelemetryWriter.RecordRepairResult(issue.KindStr, false, costMs, result.ErrorMessage);
                        SetPhase(RepairPhase.Failure);
                    }
                });
            });
        }

        /// <summary>
        /// Removes duplicates by KindStr:Path, where the first occurrence wins and order is kept:
        /// context issues first, then scanned. Example: context [A:p1] and scanned [A:p1, B:p2]
        /// give [context A:p1, B:p2]. Duplicates inside a single input collapse too.
        /// </summary>
        private static RepairIssue[] MergeIssues(RepairIssue[] contextIssues, RepairIssue[] scanned)
        {
            var keys = new HashSet<string>();
            var list = new List<RepairIssue>();
            foreach (var i in contextIssues)
            {
                string key = i.KindStr + ":" + i.Path;
                if (keys.Add(key)) list.Add(i);
            }
            foreach (var i in scanned)
            {
                string key = i.KindStr + ":" + i.Path;
                if (keys.Add(key)) list.Add(i);
            }
            return list.ToArray();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancelling here stops a scheduled relaunch when the user closes the window by any
            // route before the timer fires.
            _relaunchCts?.Cancel();
            _relaunchCts?.Dispose();
            _relaunchCts = null;
            base.OnClosed(e);
            // ShutdownMode 为 OnExplicitShutdown：主窗口关闭即结束，让 Program 写出遥测与日志
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Starts the main executable again with an incremented relaunch counter, optionally
        /// killing running instances first. Any failure is logged and reported to telemetry rather
        /// than thrown.
        /// </summary>
        private void MaybeRelaunchMainApp(bool killExisting = false)
        {
            string exePath = AppNameResolver.ResolveMainExePath();
            // When no path resolves, the method only logs a warning and records no relaunch
            // telemetry.
            if (exePath == null)
            {
                AuditLogger.Warn("relaunch.exe-not-found");
                return;
            }
            try
            {
                // A null RelaunchCount counts as 0 and becomes the value after
                // --wb-repair-relaunch. Example: null gives 1, and 2 gives 3.
                int nextCount = (_context.RelaunchCount ?? 0) + 1;
                if (killExisting)
                {
                    // Processes are matched only by file name without extension, so every process
                    // with that name is targeted regardless of its folder.
                    var existing = System.Diagnostics.Process.GetProcessesByName(
                        System.IO.Path.GetFileNameWithoutExtension(exePath));
                    foreach (var proc in existing)
                    {
                        try
                        {
                            // Each process is waited on for up to 3 seconds. Kill or wait errors
                            // are swallowed per process, so one failure does not stop the rest or
                            // the relaunch.
                            proc.Kill();
                            proc.WaitForExit(3000);
                        }
                        catch
                        {
                        }
                        finally
                        {
                            // Disposed in finally, so the handle is released even when Kill
                            // throws.
                            proc.Dispose();
                        }
                    }
                    if (existing.Length > 0)
                        AuditLogger.Info($"relaunch.killed-existing: count={existing.Length}");
                }
                // The working directory is set to the executable's own folder.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true,
                    Arguments = $"--wb-repair-relaunch {nextCount}",
                    WorkingDirectory = System.IO.Path.GetDirectoryName(exePath)
                });
                AuditLogger.Info("relaunch.success", new { exe = exePath, count = nextCount });
                // Success is recorded only when Start returns without throwing.
                TelemetryWriter.RecordRelaunch("workbuddy", true);
            }
            catch (Exception ex)
            {
                AuditLogger.Error("relaunch.failed", new { error = ex.Message });
                TelemetryWriter.RecordRelaunch("workbuddy", false);
            }
        }
    }
}
