/*
 * Turns RepairIssue records into Chinese display text, colours and WPF rows for a repair-results
 * view. IssueGroupCard gets a title and an issue array and sets IssueGroupCardViewModel as its
 * DataContext to show the header summary. It adds one IssueRowItem per issue to a panel that opens
 * and closes with a MaxHeight animation when the header is clicked. Each row builds its own grid
 * in code and takes its text and accent colour from an IssueCardViewModel. That view model picks
 * labels from Kind, KindStr and the Reasons strings. Severity "fatal" means red and any other
 * value means orange.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using WorkBuddyRepair.Config;
using WorkBuddyRepair.Models;

namespace WorkBuddyRepair.UI
{
    /// <summary>
    /// 单个问题的展示数据
    /// </summary>
    internal class IssueCardViewModel
    {
        private readonly RepairIssue _issue;

        /// <summary>
        /// hasBadgeAction only affects the cursor shown over the badge. IssueRowItem passes false,
        /// so rows show the plain arrow.
        /// </summary>
        public IssueCardViewModel(RepairIssue issue, bool hasBadgeAction)
        {
            _issue = issue;

            // The exact string "fatal" gives red (#F44336). Any other severity, including null,
            // gives orange (#FF9800).
            var accentColor = (Color)ColorConverter.ConvertFromString(issue.Severity == "fatal" ? "#F44336" : "#FF9800");
            AccentBrush = new SolidColorBrush(accentColor);
            // Same hue at alpha 30 of 255, a faint tint behind the badge text.
            BadgeBgBrush = new SolidColorBrush(Color.FromArgb(30, accentColor.R, accentColor.G, accentColor.B));
            BadgeCursor = hasBadgeAction ? Cursors.Hand : Cursors.Arrow;
        }

        public SolidColorBrush AccentBrush { get; }
        public SolidColorBrush BadgeBgBrush { get; }
        public Cursor BadgeCursor { get; }

        /// <summary>
        /// Only DirInaccessible issues look further than Kind. Those with a reason starting
        /// "unwritable-drive-root" get the drive label, and the rest are mapped from KindStr.
        /// </summary>
        public string TypeLabel
        {
            get
            {
                switch (_issue.Kind)
                {
                    case IssueKind.DirInaccessible:
                        return HasReasonPrefix(_issue, "unwritable-drive-root")
                            ? "工作区磁盘不可用"
                            : DirectoryLabel(_issue.KindStr);
                    case IssueKind.DiskSpace:
                        return "磁盘空间";
                    case IssueKind.Network:
                        return "网络连接";
                    case IssueKind.AsarUnpacked:
                        return "安装文件损坏";
                    default:
                        return "其他";
                }
            }
        }

        public string Description => HumanizeReason(_issue);

        public string IssuePath => _issue.Path;

        /// <summary>
        /// A null, empty or whitespace-only path collapses the path line instead of showing a blank
        /// one.
        /// </summary>
        public Visibility PathVisibility =>
            string.IsNullOrWhiteSpace(_issue.Path) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// AsarUnpacked issues always offer a reinstall, whatever their severity. Other issues get
        /// "需要修复" when fatal and "建议修复" otherwise.
        /// </summary>
        public string BadgeText
        {
            get
            {
                if (_issue.Kind == IssueKind.AsarUnpacked)
                    return "立即重装";
                return _issue.Severity == "fatal" ? "需要修复" : "建议修复";
            }
        }

        /// <summary>
        /// Unknown or null kind strings fall through to the generic "目录异常".
        /// </summary>
        private static string DirectoryLabel(string kind)
        {
            switch (kind)
            {
                case "workbuddy-app": return "应用数据目录";
                case "workbuddy-root": return "配置目录";
                case "workbuddy-logs": return "日志目录";
                case "workbuddy-skills": return "技能目录";
                case "claw-workspace": return "工作区目录";
                case "claw-workspace-child": return "工作区子目录";
                case "claw-workspace-config-invalid": return "工作区路径配置异常";
                case "claw-workspace-system-dir": return "工作区指向系统目录";
                case "workbuddy-db": return "数据库文件";
                default: return "目录异常";
            }
        }

        private static bool HasReasonPrefix(RepairIssue issue, string prefix)
        {
            return issue.Reasons.Any(reason => reason.StartsWith(prefix));
        }

        /// <summary>
        /// Reasons are scanned in order, and the first reason that matches any test decides the
        /// text. Reasons that match nothing are skipped, and an empty list gives "需要修复". Inside one
        /// reason the tests run top to bottom, so a reason containing both "disk-space-critical"
        /// and "network-" is reported as a disk problem.
        /// </summary>
        private static string HumanizeReason(RepairIssue issue)
        {
            foreach (var reason in issue.Reasons)
            {
                if (reason == "unpacked-dir-missing")
                    return "安装包解压目录缺失，请重新安装 WorkBuddy";
                if (reason.StartsWith("missing-binary:"))
                    return "关键组件文件缺失，请重新安装 WorkBuddy";
                if (reason.StartsWith("missing-config:"))
                    return "关键配置文件缺失，请重新安装 WorkBuddy";
                // Contains rather than StartsWith, so the marker may sit anywhere in the reason.
                // The critical test comes first so that it wins when both markers appear.
                if (reason.Contains("disk-space-critical"))
                    return ParseDiskMsg(reason, critical: true);
                if (reason.Contains("disk-space-low"))
                    return ParseDiskMsg(reason, critical: false);
                if (reason.StartsWith("network-"))
                    return ParseNetworkMsg(reason);
                if (reason.StartsWith("reparse-cyclic"))
                    return "工作区目录存在循环符号链接，需要重命名备份后重建";
                if (reason.StartsWith("broken-junction"))
                    return "工作区目录指向了不可达的路径（目录链接损坏），需要重命名备份后重建";
                // Both this message and the drive-root one below embed the fallback folder from
                // DirPolicyConfig, so the user sees where the workspace will point.
                if (reason.StartsWith("system-protected-dir"))
                    return $"工作区指向了系统保护目录（Program Files / Windows），将自动改指向用户可写目录（{DirPolicyConfig.DefaultUserWorkspaceRoot()}），原配置已备份";
                if (reason.StartsWith("unwritable-drive-root"))
                    return $"工作区所在的磁盘根目录当前无法写入（磁盘只读或未就绪），将自动改指向用户可写目录（{DirPolicyConfig.DefaultUserWorkspaceRoot()}），原配置已备份";
                // Covers reasons about the defaultWorkspacePath setting and about reading
                // app-config.json, including ones written in Chinese.
                if (reason.StartsWith("defaultWorkspacePath")
                    || reason.StartsWith("读取 app-config.json")
                    || reason.StartsWith("app-config.json"))
                    return "默认工作区存储路径配置异常，请在设置中重新选择一个可写目录";
                // The three permission tests are substring checks, so they also catch these
                // markers inside longer reasons.
                if (reason.Contains("missing-and-uncreatable") || reason.Contains("mkdir-failed"))
                    return "目录不存在且无法创建";
                if (reason.Contains("write-probe-failed") || reason.Contains("EACCES"))
                    return "当前用户无写入权限";
                if (reason.Contains("owner-missing-rw"))
                    return "缺少读写权限";
            }
            return "需要修复";
        }

        /// <summary>
        /// Pulls the free megabytes out of the reason. For "disk-space-low free=320MB", start is
        /// the index of "free=", the text between start+5 and "MB" is "320", and the message says
        /// 320 MB.
        /// </summary>
        private static string ParseDiskMsg(string reason, bool critical)
        {
            var start = reason.IndexOf("free=", StringComparison.Ordinal);
            // The first "MB" in the whole string is used. If it comes before "free=", end is not
            // greater than start and the generic message is used.
            var end = reason.IndexOf("MB", StringComparison.Ordinal);

            // A non-integer between the markers, such as "free=12.5MB", fails TryParse and also
            // falls back.
            if (start >= 0 && end > start
                && int.TryParse(reason.Substring(start + 5, end - start - 5), out var freeMb))
            {
                return critical
                    ? $"可用空间仅 {freeMb} MB，WorkBuddy 无法正常启动，请清理磁盘后重试"
                    : $"可用空间 {freeMb} MB（建议 ≥ 500 MB），清理后可获得更稳定的体验";
            }

            return critical
                ? "磁盘可用空间严重不足，WorkBuddy 无法正常启动"
                : "磁盘可用空间偏低，建议清理后再使用";
        }

        /// <summary>
        /// Called only for reasons starting "network-". Suffixes other than timeout, offline, dns
        /// and captive get a generic network message.
        /// </summary>
        private static string ParseNetworkMsg(string reason)
        {
            if (reason.StartsWith("network-timeout"))
                return "网络连接超时，请检查网络后重试";
            if (reason.StartsWith("network-offline"))
                return "当前未连接到互联网";
            if (reason.StartsWith("network-dns"))
                return "网络 DNS 解析失败，请检查网络设置";
            if (reason.StartsWith("network-captive"))
                return "网络被登录页拦截（如酒店/机场 Wi-Fi），请先完成认证";
            return "网络连接异常，请检查网络后重试";
        }
    }

    /// <summary>
    /// 渐进披露问题组卡片 - 带折叠/展开动画
    /// </summary>
    public partial class IssueGroupCard : UserControl
    {
        /// <summary>
        /// Starts false, so the first header click expands the card.
        /// </summary>
        private bool _expanded;

        public IssueGroupCard(string title, RepairIssue[] issues)
        {
            // The view model is assigned before InitializeComponent so that XAML bindings resolve
            // against it while the tree is built.
            DataContext = new IssueGroupCardViewModel(title, issues);
            InitializeComponent();
            // Must run after InitializeComponent, because IssueRowsPanel exists only once the XAML
            // is loaded.
            BuildRows(issues);
        }

        private void BuildRows(RepairIssue[] issues)
        {
            foreach (var issue in issues)
            {
                var row = new IssueRowItem(issue);
                IssueRowsPanel.Children.Add(row);
            }
        }

        /// <summary>
        /// Each click flips _expanded and updates the chevron and divider before animating the
        /// panel.
        /// </summary>
        private void OnHeaderClick(object sender, MouseButtonEventArgs e)
        {
            _expanded = !_expanded;
            ChevronText.Text = _expanded ? "▼" : "▶";
            ExpandDivider.Visibility = _expanded ? Visibility.Visible : Visibility.Collapsed;

            if (_expanded)
            {
                // When ActualHeight is 0 (for example, not yet laid out at a visible size), the
                // target passed is NaN. AnimateHeight then just removes any MaxHeight animation
                // and shows the panel at its natural height.
                IssueRowsPanel.Visibility = Visibility.Visible;
                // Animate height open
                AnimateHeight(IssueRowsPanel, 0, double.IsNaN(IssueRowsPanel.ActualHeight) || IssueRowsPanel.ActualHeight == 0 ? double.NaN : IssueRowsPanel.ActualHeight);
            }
            else
            {
                // Animate height closed
                AnimateCollapse(IssueRowsPanel);
            }
        }

        /// <summary>
        /// A NaN target removes the running MaxHeight animation, which also releases the 0 held
        /// from an earlier collapse, so the panel can size freely. Otherwise it animates MaxHeight
        /// from "from" to "to" over 180 ms.
        /// </summary>
        private static void AnimateHeight(FrameworkElement element, double from, double to)
        {
            if (double.IsNaN(to))
            {
                element.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                element.Visibility = Visibility.Visible;
                return;
            }

            // Sets the base MaxHeight to the start value so the panel starts clipped at that
            // height.
            element.MaxHeight = from;
            var animation = new DoubleAnimation(from, to, new Duration(TimeSpan.FromMilliseconds(180)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            element.BeginAnimation(FrameworkElement.MaxHeightProperty, animation);
        }

        /// <summary>
        /// Shrinks MaxHeight from the current rendered height to 0 over 150 ms. The animation holds
        /// 0 after it ends.
        /// </summary>
        private static void AnimateCollapse(FrameworkElement element)
        {
            var animation = new DoubleAnimation(element.ActualHeight, 0, new Duration(TimeSpan.FromMilliseconds(150)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            // Hides the panel only once the shrink finishes, so the contents stay visible while
            // they slide shut.
            animation.Completed += (_, _) => element.Visibility = Visibility.Collapsed;
            element.BeginAnimation(FrameworkElement.MaxHeightProperty, animation);
        }
    }

    internal class IssueGroupCardViewModel
    {
        private readonly RepairIssue[] _issues;

        public IssueGroupCardViewModel(string title, RepairIssue[] issues)
        {
            _issues = issues;
            Title = title;

            // One fatal issue is enough to turn the whole group red.
            var severityColor = issues.Any(i => i.Severity == "fatal") ? "#F44336" : "#FF9800";
            var accentColor = (Color)ColorConverter.ConvertFromString(severityColor);
            AccentBrush = new SolidColorBrush(accentColor);
            AccentBgBrush = new SolidColorBrush(Color.FromArgb(30, accentColor.R, accentColor.G, accentColor.B));

            // Every non-fatal severity counts as a warning. For 2 fatal and 1 other issue the
            // summary is "2 项严重问题，1 项警告". With no fatal issues it shows only the warning count,
            // such as "3 项警告".
            var fatalCount = issues.Count(i => i.Severity == "fatal");
            var warnCount = issues.Count(i => i.Severity != "fatal");
            Summary = fatalCount > 0
                ? $"{fatalCount} 项严重问题，{warnCount} 项警告"
                : $"{warnCount} 项警告";
        }

        public string Title { get; }
        public string Summary { get; }
        /// <summary>
        /// Counts all issues in the group, fatal and warning alike.
        /// </summary>
        public string CountText => $"{_issues.Length} 项";
        public SolidColorBrush AccentBrush { get; }
        public SolidColorBrush AccentBgBrush { get; }
    }

    /// <summary>
    /// 问题详情行
    /// </summary>
    internal class IssueRowItem : UserControl
    {
        /// <summary>
        /// Builds the row fully in code, with no XAML: accent dot, type label and description in a
        /// 36-pixel-high grid.
        /// </summary>
        public IssueRowItem(RepairIssue issue)
        {
            var vm = new IssueCardViewModel(issue, hasBadgeAction: false);

            var dot = new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = vm.AccentBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20, 0, 10, 0)
            };

            var typeText = new TextBlock
            {
                Text = vm.TypeLabel,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)Application.Current.FindResource("TextPrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 100
            };

            var descText = new TextBlock
            {
                Text = vm.Description,
                FontSize = 12,
                Foreground = (Brush)Application.Current.FindResource("TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(8, 0, 16, 0)
            };

            var grid = new Grid { Height = 36 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The star-sized third column takes the remaining width, so long descriptions are cut
            // with an ellipsis instead of widening the row.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Grid.SetColumn(dot, 0);
            Grid.SetColumn(typeText, 1);
            Grid.SetColumn(descText, 2);

            grid.Children.Add(dot);
            grid.Children.Add(typeText);
            grid.Children.Add(descText);

            Content = grid;
        }
    }
}
