/*
 * Walks every configured directory and file entry and turns each problem into a RepairIssue with a
 * short reason string. ScanAll checks the configured workspace root first, and that result decides
 * whether Home-based entries are scanned at all. CheckEntry then examines each entry's link
 * target, creates a missing required item and finishes with a write probe. ProbeDirectory is
 * shared with the root check, and MakeIssue is the factory the other scanners call too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using WorkBuddyRepair.Config;
using WorkBuddyRepair.Models;

namespace WorkBuddyRepair.Scanners;

/// <summary>
/// 按 DirPolicyConfig.Entries 逐项检测目录/文件：悬空或循环的 reparse point、
/// 缺失（非 Optional 项按主进程方式创建）、写入探针；另检测工作区根配置。
/// </summary>
public static class DirectoryScanner
{
    /// <summary>
    /// includeIntegrity appends the install check after every entry issue, so the result lists
    /// issues in Entries order with the integrity issue last.
    /// </summary>
    public static List<RepairIssue> ScanAll(bool preflightOnly = false, bool includeIntegrity = false)
    {
        var issues = new List<RepairIssue>();
        // preflightOnly 只查 SingletonLock 相关项，Home 基准项都不在其中
        bool checkHome = !preflightOnly && CheckWorkspaceRoot(issues);
        foreach (var entry in DirPolicyConfig.Entries)
        {
            if (preflightOnly && !entry.AffectsSingletonLock) continue;
            // Home entries are skipped, not reported, whenever checkHome is false: in preflight
            // mode, or when the configured root is a system folder or an unwritable drive root.
            if (entry.Base == PathBase.Home && !checkHome) continue;
            var path = DirPolicyConfig.ResolveTargetPath(entry);
            var reason = CheckEntry(entry, path);
            if (reason != null) issues.Add(MakeIssue(entry.Kind, entry.Severity, path, reason));
        }
        if (includeIntegrity && AppIntegrityScanner.Scan() is { } integrity) issues.Add(integrity);
        return issues;
    }

    /// <summary>
    /// 工作区根：配置非法 → config-invalid 警告，Home 项回落默认根检测；
    /// 指向系统目录或不可写盘符根 → system-dir 警告，Home 项不在该处检测（由 RepairExecutor 重写配置）。
    /// 返回是否继续检测 Home 项。
    /// </summary>
    private static bool CheckWorkspaceRoot(List<RepairIssue> issues)
    {
        var root = DirPolicyConfig.ResolveConfiguredWorkspaceRoot(out var invalidReason);
        if (invalidReason != null)
        {
            issues.Add(MakeIssue("claw-workspace-config-invalid", "warning",
                DirPolicyConfig.GetConfiguredWorkspaceRootRawValue(), invalidReason));
            return true;
        }
        if (root == null) return true;
        // A system-protected path is flagged without touching disk, but a drive root is flagged
        // only when a real write probe fails, so a writable root such as D:\ passes.
        string? reason = DirPolicyConfig.IsSystemProtectedPath(root) ? "system-protected-dir"
            : DirPolicyConfig.IsDriveRoot(root) && ProbeDirectory(root) != null ? "unwritable-drive-root"
            : null;
        if (reason == null) return true;
        issues.Add(MakeIssue("claw-workspace-system-dir", "warning", root, reason));
        return false;
    }

    private static string? CheckEntry(DirPolicyEntry entry, string path)
    {
        FileSystemInfo info = entry.EntryType == DirEntryType.Dir ? new DirectoryInfo(path) : new FileInfo(path);
        // LinkTarget is non-null only for reparse points. A final target that is missing reads as
        // broken, while an IOException during resolution is read as a loop, as with a link that
        // points at itself.
        if (info.LinkTarget != null)
        {
            try
            {
                if (info.ResolveLinkTarget(returnFinalTarget: true)?.Exists != true) return "broken-junction";
            }
            catch (IOException) { return "reparse-cyclic"; }
        }

        if (!info.Exists)
        {
            // Required items that are merely absent get created here, so plain absence never
            // becomes an issue; only a failed create is reported.
            if (entry.Optional) return null;
            try
            {
                if (entry.EntryType == DirEntryType.Dir) Directory.CreateDirectory(path);
                else File.Create(path).Dispose();
            }
            catch (Exception ex) { return "mkdir-failed: " + ex.Message; }
        }

        if (entry.EntryType == DirEntryType.Dir) return ProbeDirectory(path);
        try
        {
            // Opening for ReadWrite with wide sharing tests write access without truncating the
            // file or blocking its other users.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete)) { }
            return null;
        }
        catch (Exception ex) { return "write-probe-failed: " + ex.Message; }
    }

    /// <summary>写入探针：在目录中建一个小文件再删除；失败返回 reason。</summary>
    private static string? ProbeDirectory(string dir)
    {
        try
        {
            // The process id and millisecond timestamp keep concurrent probes from using the same
            // file name.
            var probe = Path.Combine(dir, $".wb-probe-{Process.GetCurrentProcess().Id}-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
            using (File.Create(probe)) { }
            File.Delete(probe);
            return null;
        }
        catch (Exception ex) { return "write-probe-failed: " + ex.Message; }
    }

    internal static RepairIssue MakeIssue(string kind, string severity, string path, params string[] reasons) =>
        new RepairIssue { KindStr = kind, Severity = severity, Path = path, Reasons = reasons };
}
