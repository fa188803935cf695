/*
 * Repairs directory-access problems by turning them into a PowerShell script that runs with
 * administrator rights, or into command text the user runs by hand. RunBatch drops kinds a script
 * cannot fix and rewrites the app's JSON config for system-directory workspace issues. It then
 * builds the script with BuildPowerShellScript, saves a copy for diagnosis, and runs it directly
 * or elevated. The script and the C# side share two temp files named by process id: the script's
 * trap appends errors to one, and backup renames are logged to the other. RunBatch reads and
 * deletes both after the run. Path helpers decide which directories a recursive parent repair
 * already covers, and which must avoid /T because a reparse point lies beneath them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using WorkBuddyRepair.Config;
using WorkBuddyRepair.Logger;
using WorkBuddyRepair.Models;

namespace WorkBuddyRepair.Repair
{
    /// <summary>
    /// Stateless entry points; the only state shared across calls is the temp files and the
    /// diagnostic script copy on disk.
    /// </summary>
    public static class RepairExecutor
    {
        /// <summary>
        /// 对致命/警告问题批量修复。
        /// 构造 PowerShell 脚本 → 经 UAC 以管理员执行 → 失败返回错误字符串。
        /// 调用方会捕获 OperationCanceledException（用户拒绝 UAC）。
        /// </summary>
        public static RepairResult RunBatch(RepairIssue[] issues)
        {
            // 过滤非修复类（磁盘空间、网络、asar）
            var actionable = issues
                .Where(i => i.Kind != IssueKind.DiskSpace
                         && i.Kind != IssueKind.Network
                         && i.Kind != IssueKind.AsarUnpacked)
                .ToArray();

            // Nothing left after filtering counts as success, so no script is built and no audit
            // "start" entry is written.
            if (actionable.Length == 0)
                return new RepairResult { Success = true };

            // Counts only the actionable issues, so the logged count can be smaller than the input
            // length.
            AuditLogger.Info("repair.start", new { count = actionable.Length });

            // ★ claw-workspace-system-dir 不走 icacls，改为重写 config。
            if (actionable.Any(i => i.KindStr == "claw-workspace-system-dir"))
            {
                // Runs before the script is built, so issues claimed by a successful config
                // rewrite never reach BuildPowerShellScript.
                var rewritten = RewriteWorkspaceConfig(actionable);
                // An empty list means the rewrite failed or was skipped; the system-dir issues
                // then stay and only get a skip comment in the script.
                if (rewritten.Count > 0)
                {
                    // Removes the system-dir issues and any workspace-child issues under the old
                    // root that the rewrite returned.
                    actionable = actionable.Where(i => !rewritten.Contains(i)).ToArray();
                    AuditLogger.Info("repair.config.rewritten", new { count = rewritten.Count });
                }
            }

            // When the config rewrite took every remaining issue, the run ends here as a success
            // without starting PowerShell.
            if (actionable.Length == 0)
            {
                AuditLogger.Info("repair.success", null);
                return new RepairResult { Success = true };
            }

            // 创建 error file（供脚本通过 trap 写入）
            var errorFile = Path.Combine(Path.GetTempPath(),
                $"wb-repair-err-{Process.GetCurrentProcess().Id}.txt");
            // ★ PS 日志文件 — 脚本执行的命令输出（backup 等信息）
            var psLogFile = Path.Combine(Path.GetTempPath(),
                $"wb-repair-log-{Process.GetCurrentProcess().Id}.txt");

            // Both temp paths are passed in so the generated trap and backup-logging lines write
            // to the files this method reads back afterwards.
            var psScript = BuildPowerShellScript(actionable, errorFile, psLogFile);
            // The script is joined with "\n", so splitting on '\n' gives its exact line count.
            AuditLogger.Info("repair.script.built", new { lines = psScript.Split('\n').Length });

            // ★ 保存 script 到 file 便于诊断
            DumpScriptForDiagnostics(psScript);

            try
            {
                // An already elevated process runs PowerShell itself with the same 180000 ms (3
                // minute) limit that is passed to the elevated helper.
                int exitCode = UacHelper.IsRunningAsAdmin()
                    ? RunPowerShellDirectly(psScript)
                    : UacHelper.RunElevatedPowerShell(psScript, 180000);

                // ★ 总是读取和删除 error file（防止泄漏和残留状态）
                var errorContent = ReadAndDeleteErrorFile(errorFile);

                // ★ 读取脚本执行日志（backup 创建信息）并解析
                var psLogContent = ReadAndDeleteTempFile(psLogFile);
                // Only lines the script tagged WB-REPAIR-BACKUP (the rename of a reparse point)
                // are copied into the audit log; other output is dropped.
                if (!string.IsNullOrWhiteSpace(psLogContent))
                {
                    // 解析 WB-REPAIR-BACKUP 行写入 audit log
                    foreach (var line in psLogContent.Split('\n').Where(l => !string.IsNullOrEmpty(l)))
                    {
                        var trimmedLine = line.Trim();
                        // Trim also removes a trailing '\r' that Out-File line endings leave after
                        // splitting on '\n'.
                        if (trimmedLine.StartsWith("WB-REPAIR-BACKUP"))
                            AuditLogger.Info($"repair.backup.created: {trimmedLine}", null);
                    }
                }

                // The script ends with an explicit "exit 0", and every failure path in it exits 1,
                // so zero means the whole script ran.
                if (exitCode == 0)
                {
                    AuditLogger.Info("repair.success", null);
                    return new RepairResult { Success = true };
                }
                // The trap's text is preferred; for example, exit code 1 with an empty or missing
                // error file gives "exit code 1".
                var errorMessage = string.IsNullOrWhiteSpace(errorContent) ? $"exit code {exitCode}" : errorContent.Trim();
                AuditLogger.Error("repair.failed", new { exitCode, error = errorMessage });
                return new RepairResult { Success = false, ErrorMessage = errorMessage };
            }
            catch (OperationCanceledException)
            {
                // A cancelled launch is reported through UserCancelled with no error message, so
                // callers can tell it apart from a failed repair.
                AuditLogger.Warn("repair.cancelled", null);
                return new RepairResult { Success = false, UserCancelled = true };
            }
            catch (InvalidOperationException ex) when (ex.Message == "uac-disabled-not-admin")
            {
                // Matched on the exact message text; any other InvalidOperationException falls
                // through to the generic handler below.
                AuditLogger.Error("repair.uac-disabled", null);
                return new RepairResult { Success = false, ErrorMessage = "uac-disabled-not-admin" };
            }
            catch (TimeoutException tex)
            {
                // The raw timeout text goes only to the audit log; the caller gets a fixed
                // user-facing message.
                AuditLogger.Error("repair.timeout", new { tex.Message });
                return new RepairResult { Success = false, ErrorMessage = "修复操作超时，请重试。" };
            }
            catch (Exception ex)
            {
                AuditLogger.Error("repair.exception", new { ex.Message });
                return new RepairResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// ★ 重写 WorkBuddy 用户个性化配置中的 defaultWorkspacePath。
        /// 流程：
        ///   1. 备份 config 到 .bak-{ts}
        ///   2. 验证目标目录可写（CreateDirectory + 探针文件 + 删除）
        ///   3. 把 config 里 defaultWorkspacePath 改成推荐值
        /// 返回成功重写的 issue 列表（failed 或 skipped 的不返回，让 caller retain issue）。
        /// </summary>
        private static List<RepairIssue> RewriteWorkspaceConfig(RepairIssue[] issues)
        {
            // Collects the issues this rewrite has handled; every early return hands back whatever
            // is in it, which is empty before the write succeeds.
            var done = new List<RepairIssue>();

            string configPath;
            // A failure to locate the config leaves the config untouched and returns an empty
            // list.
            try { configPath = DirPolicyConfig.GetAppConfigPath(); }
            catch (Exception ex)
            {
                AuditLogger.Error("repair.config.rewrite.path-failed", new { error = ex.Message });
                return done;
            }

            // A missing config file is not created here; the issues stay for the script, which
            // only skips them.
            if (!File.Exists(configPath))
            {
                AuditLogger.Warn("repair.config.rewrite.no-config", null);
                return done;
            }

            // 读取旧 config 值（用于日志和子项匹配）
            string? oldRawValue = null;
            // The old value is optional; if reading it throws, the log shows "(unknown)" and no
            // child issues are claimed.
            try { oldRawValue = DirPolicyConfig.GetConfiguredWorkspaceRootRawValue(); }
            catch { /* ignore */ }

            // 备份
            string? backupPath = null;
            try
            {
                // The timestamp has one-second resolution, and overwrite is true, so two rewrites
                // in the same second keep only the later backup.
                backupPath = configPath + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                File.Copy(configPath, backupPath, overwrite: true);
            }
            catch (Exception bex)
            {
                AuditLogger.Error("repair.config.rewrite.backup-failed", new { error = bex.Message });
                return done;
            }

            try
            {
                // 读取并解析 config
                var json = File.ReadAllText(configPath);
                // Deserializing into a dictionary keeps every other top-level key; a literal JSON
                // null becomes an empty dictionary, so only defaultWorkspacePath would be written
                // back.
                var root = JsonConvert.DeserializeObject<Dictionary<string, object?>>(json)
                           ?? new Dictionary<string, object?>();

                // 验证目标可写
                var target = DirPolicyConfig.DefaultUserWorkspaceRoot();
                try
                {
                    // Creating the directory and a probe file proves the new root is usable before
                    // the config is changed to point at it.
                    Directory.CreateDirectory(target);
                    // Process id plus a millisecond timestamp keeps the probe name from colliding
                    // with an existing file or with another running instance.
                    var probe = Path.Combine(target, $".wb-rewrite-probe-{Process.GetCurrentProcess().Id}-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
                    using (File.Create(probe)) { }
                    try { File.Delete(probe); } catch { /* ignore */ }
                }
                catch (Exception tex)
                {
                    AuditLogger.Error("repair.config.rewrite.target-unwritable",
                        new { target, error = tex.Message });
                    return done;
                }

                // 修改值
                root["defaultWorkspacePath"] = target;

                // 原子替换：写临时文件 → Flush(true) 强制落盘 → 单次 File.Replace 原子交换。
                // 写失败/进程中断时，旧的 configPath 文件不会损坏。
                var settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented
                };
                // Indented formatting means the rewritten file may differ in layout from the
                // original even where values are unchanged.
                var newJson = JsonConvert.SerializeObject(root, settings);
                // The temp file sits beside the config, on the same volume, which File.Replace
                // requires.
                var tmp = configPath + ".tmp";
                // FileMode.Create truncates any .tmp file left by an earlier interrupted run.
                using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var utf8NoBom = new UTF8Encoding(false);
                    var bytes = utf8NoBom.GetBytes(newJson);
                    f.Write(bytes, 0, bytes.Length);
                    f.Flush(true); // 强制刷盘，防止断电后临时文件内容丢失
                }
                // ★ 原子替换 configPath 为新 tmp。
                // 失败时旧 configPath 文件保持原样。
                File.Replace(tmp, configPath, destinationBackupFileName: null);
                // 清理 tmp 残留（File.Replace 会把 tmp 重命名为 configPath，safe 清理 tmp）
                try { File.Delete(tmp); } catch { /* tmp 已被 Replace 重命名走 */ }

                AuditLogger.Info("repair.config.rewritten.ok",
                    new { from = oldRawValue ?? "(unknown)", to = target, backup = backupPath });

                // ★ 从 issue 列表中移除已成功重写的 claw-workspace-system-dir；
                // ★ 同时移除同一旧根目录下的 claw-workspace-child。
                foreach (var issue in issues.Where(i => i.KindStr == "claw-workspace-system-dir"))
                    done.Add(issue);

                // Trailing separators are trimmed so the prefix test below adds exactly one
                // backslash; when the old value is unknown, this holds no root.
                var oldRoot = DirPolicyConfig.ExpandPath(oldRawValue ?? "").TrimEnd('\\', '/');
                // Child issues are claimed only when an old root is known, since they are matched
                // by prefix against it.
                if (!string.IsNullOrEmpty(oldRoot))
                {
                    // The prefix includes a backslash, so with old root D:\Claw the issue
                    // D:\Claw\ws1 is claimed but D:\Claw2 is not.
                    foreach (var issue in issues.Where(i =>
                        i.KindStr == "claw-workspace-child" &&
                        !done.Contains(i) &&
                        !string.IsNullOrEmpty(i.Path) &&
                        i.Path.StartsWith(oldRoot + "\\", StringComparison.OrdinalIgnoreCase)))
                    {
                        done.Add(issue);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached by any failure after the backup exists, including a parse or probe-side
                // error before anything was written.
                AuditLogger.Error("repair.config.rewrite.failed", new { error = ex.Message });
                // 如果 config 已被改坏，尝试用备份恢复（原子替换）
                if (backupPath != null && File.Exists(backupPath))
                {
                    try
                    {
                        // File.Replace moves the backup over the config, so after a successful
                        // restore the .bak file no longer exists under its own name.
                        File.Replace(backupPath, configPath, destinationBackupFileName: null);
                        AuditLogger.Info("repair.config.rewrite.restored",
                            new { from = backupPath });
                    }
                    catch (Exception rex)
                    {
                        AuditLogger.Error("repair.config.rewrite.restore-failed",
                            new { from = backupPath, error = rex.Message });
                    }
                }
            }
            // Issues not in this list stay in the caller's actionable set and go on to the script.
            return done;
        }

        /// <summary>
        /// 构建 PowerShell 修复脚本。
        /// 对 DirInaccessible 类 issue 生成 icacls 修复语句；
        /// 卷根、系统目录、配置警告以及已被父目录递归修复覆盖的项跳过。
        /// </summary>
        public static string BuildPowerShellScript(RepairIssue[] issues, string errorFile, string? psLogFile = null)
        {
            // Single-quoted PowerShell literals only need quotes doubled; for example O'Neil
            // becomes 'O''Neil', and $ or backticks are not expanded.
            var escapedErrorFile = $"'{errorFile.Replace("'", "''")}'";
            var escapedPsLog = psLogFile != null ? $"'{psLogFile.Replace("'", "''")}'" : null;
            var scriptLines = new List<string>();
            // Makes cmdlet errors terminating so the trap below fires; native icacls failures do
            // not trigger it, which is why grant exit codes are checked separately.
            scriptLines.Add("$ErrorActionPreference = 'Stop'");
            // Any terminating error appends its message to the shared error file and exits 1,
            // which RunBatch then reads as the failure text.
            scriptLines.Add(@"trap { $_.Exception.Message | Out-File -FilePath " + escapedErrorFile + " -Encoding utf8 -Append; exit 1 }");
            scriptLines.Add("");

            // ★ 顶层 fallback-home 兜底：设置了 WORKBUDDY_FALLBACK_HOME 且存在 fatal DirInaccessible 时，
            //   先修复 fallback 根目录；含 reparse 子项时不递归。
            var fallbackHome = Environment.GetEnvironmentVariable("WORKBUDDY_FALLBACK_HOME");
            // The fallback root is repaired whenever the variable is set and any fatal
            // DirInaccessible issue exists, whether or not that issue lies under the fallback
            // home.
            bool repairFallbackRoot = !string.IsNullOrEmpty(fallbackHome)
                && issues.Any(i =>
                    i.Severity == "fatal"
                    && i.Kind == IssueKind.DirInaccessible);
            if (repairFallbackRoot)
            {
                var fallbackIssues = issues.Where(i => i.Kind == IssueKind.DirInaccessible).ToArray();
                // Any DirInaccessible reparse issue strictly below the fallback home turns off /T
                // on the root, so icacls does not walk through that junction.
                bool hasReparseChild = HasReparseChildDescendant(fallbackIssues, fallbackHome!);
                bool useRecursive = !hasReparseChild;
                scriptLines.Add("# --- fallback-home: icacls on root" + (useRecursive ? " (recursive)" : " (non-recursive: reparse child exists)") + " ---");
                // The root gets no policy and no junction handling, so the default mask, mkdir and
                // grant steps apply to it.
                scriptLines.AddRange(BuildDirectoryRepairStatements(fallbackHome!, null, false, escapedErrorFile, escapedPsLog, recursive: useRecursive));
                scriptLines.Add("");
            }

            // ★ 去重：在 repair 层按路径去重，防止 icacls /T 对已修复父目录重复穿透。
            // （例如已修复 Z:\WorkBuddy 后，Z:\WorkBuddy\.claude 单独穿透是多余的）
            var dirIssues = issues.Where(i => i.Kind == IssueKind.DirInaccessible).ToArray();
            // Issues under a recursive parent are dropped; a set makes the per-issue lookup in the
            // loop cheap.
            var uncoveredIssues = new HashSet<RepairIssue>(FilterCoveredDirs(dirIssues));

            // Every issue gets a header comment, including skipped ones, so the saved script shows
            // what was decided for each.
            foreach (var issue in issues)
            {
                scriptLines.Add($"# --- {issue.KindStr} @ {issue.Path} ({issue.Severity}) ---");

                switch (issue.Kind)
                {
                    case IssueKind.DirInaccessible:
                        // ★ claw-workspace-config-invalid 是配置值无法识别为真实路径的警告，没有 ACL 可修
                        if (issue.KindStr == "claw-workspace-config-invalid")
                        {
                            scriptLines.Add("# skip claw-workspace-config-invalid: warning-only, no ACL repair (config value not a real path to fix)");
                            break;
                        }

                        // claw-workspace-system-dir 是系统目录警告（config 指向 C:\Windows 等）
                        // 走 config 重写路径（RewriteWorkspaceConfig）而非 icacls，避免误伤系统目录 ACL
                        if (issue.KindStr == "claw-workspace-system-dir")
                        {
                            scriptLines.Add("# skip claw-workspace-system-dir: already handled by config rewrite in C# (no ACL repair on system dir)");
                            break;
                        }

                        // ★ 硬护栏：永远不对盘卷根 (X:\) 跑 icacls，
                        // 确保 /T 不会落到 drive root 上触发全盘扫描。
                        if (DirPolicyConfig.IsDriveRoot(issue.Path))
                        {
                            scriptLines.Add("# skip drive-root: never run icacls on a drive root (/reset /T would recurse the whole volume)");
                            break;
                        }

                        // ★ fallback-home 根已在上方修复时，其下只有 reparse 类 issue 仍单独处理
                        bool fallbackOverrides = repairFallbackRoot && !IsReparseIssue(issue) && IsSameOrParentDir(fallbackHome!, issue.Path);
                        // When the fallback root was repaired, the covered-by-parent filter is
                        // bypassed entirely; issues outside the fallback home and reparse issues
                        // inside it are repaired one by one.
                        if (fallbackOverrides)
                        {
                            scriptLines.Add("# skip: covered by fallback-home root repair above");
                        }
                        else if (!repairFallbackRoot && !uncoveredIssues.Contains(issue))
                        {
                            // 该 issue 已被某个会递归修复的父目录覆盖
                            scriptLines.Add("# skip: covered by a recursive parent /T repair above");
                        }
                        else
                        {
                            // 查找修复策略
                            var policy = FindRepairPolicy(issue.KindStr, issue.Path);
                            // 需要 rename 备份的条件：reason 中包含 broken-junction 或 reparse-cyclic
                            bool isBrokenJunction = issue.Reasons.Any(r => r.StartsWith("broken-junction") || r.StartsWith("reparse-cyclic"));

                            // ★ 当子项中有 reparse point 时，非递归修父目录
                            bool recursive = ShouldRecurse(issue, dirIssues);

                            // Reparse issues are never filtered as covered, so a junction under a
                            // repaired parent still gets its own rename and grant statements.
                            scriptLines.AddRange(BuildDirectoryRepairStatements(issue.Path, policy, isBrokenJunction, escapedErrorFile, escapedPsLog, recursive));
                        }
                        break;

                    case IssueKind.AsarUnpacked:
                        // 这类不在脚本里修，单独提示
                        scriptLines.Add("# skip asar-unpacked: reinstall required");
                        break;

                    default:
                        scriptLines.Add($"# skip unknown kind: {issue.KindStr}");
                        break;
                }
                scriptLines.Add("");
            }
            // An explicit success code lets RunBatch treat any other exit code as failure.
            scriptLines.Add("exit 0");
            return string.Join("\n", scriptLines);
        }

        /// <summary>
        /// 生成手动执行命令。
        /// 与脚本逻辑一致：先处理 fallback-home 根，再处理 fatal DirInaccessible issue。
        /// </summary>
        public static string GetManualFixCommand(RepairIssue[] issues)
        {
            // No error file or log file is passed below, so failures just exit 1 and backup
            // messages print to the console.
            var lines = new List<string>
            {
                "# WorkBuddy 手动修复命令 (请以管理员身份在 PowerShell 中执行)",
                "$ErrorActionPreference = 'Stop'",
                ""
            };

            // ★ 顶层 fallback-home 兜底（与 BuildPowerShellScript 自动修复路径一致）
            var fallbackHome = Environment.GetEnvironmentVariable("WORKBUDDY_FALLBACK_HOME");
            // Same trigger as in BuildPowerShellScript, so both outputs repair the fallback root
            // under identical conditions.
            bool repairFallbackRoot = !string.IsNullOrEmpty(fallbackHome)
                && issues.Any(i =>
                    i.Severity == "fatal"
                    && i.Kind == IssueKind.DirInaccessible);
            if (repairFallbackRoot)
            {
                var fallbackIssues = issues.Where(i => i.Kind == IssueKind.DirInaccessible).ToArray();
                bool hasReparseChild = HasReparseChildDescendant(fallbackIssues, fallbackHome!);
                bool useRecursive = !hasReparseChild;
                lines.Add("# --- fallback-home: icacls on root" + (useRecursive ? " (recursive)" : " (non-recursive: reparse child exists)") + " ---");
                lines.AddRange(BuildDirectoryRepairStatements(fallbackHome!, null, false, null, null, recursive: useRecursive));
                lines.Add("");
            }

            // Only fatal issues are listed, and covered children are not filtered out, so a child
            // under a recursive parent still gets its own statements.
            foreach (var issue in issues.Where(i => i.Severity == "fatal"))
            {
                // DirInaccessible 区分修复粒度
                if (issue.Kind == IssueKind.DirInaccessible)
                {
                    // ★ 永远不动卷根（IsDriveRoot 护栏，防止 /T 全盘递归）
                    if (DirPolicyConfig.IsDriveRoot(issue.Path))
                    {
                        lines.Add("# skip drive-root: never run icacls on a drive root (/reset /T would recurse the whole volume)");
                        continue;
                    }
                    // ★ fallback-home 根已在上方修复时，其下只有 reparse 类 issue 仍单独处理
                    bool fallbackOverrides = repairFallbackRoot && !IsReparseIssue(issue) && IsSameOrParentDir(fallbackHome!, issue.Path);

                    // Only the drive-root guard and the fallback override decide skips here; no
                    // skip rules for the config-invalid or system-dir kinds apply in this loop.
                    if (fallbackOverrides)
                    {
                        lines.Add("# skip: covered by fallback-home root repair above");
                    }
                    else
                    {
                        var policy = FindRepairPolicy(issue.KindStr, issue.Path);
                        var isBrokenJunction = issue.Reasons.Any(r => r.StartsWith("broken-junction") || r.StartsWith("reparse-cyclic"));
                        // ★ 混合场景（有子 reparse point）非递归修父
                        var allDirIssues = issues.Where(i => i.Kind == IssueKind.DirInaccessible).ToArray();
                        // Recursion is decided against all DirInaccessible issues, fatal or not,
                        // matching the automatic script.
                        bool recursive = ShouldRecurse(issue, allDirIssues);
                        lines.AddRange(BuildDirectoryRepairStatements(issue.Path, policy, isBrokenJunction, null, null, recursive: recursive));
                    }
                }
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Emits the statements for one directory in a fixed order: probe existence and reparse
        /// state, optionally rename a junction away, remove deny entries for the current user,
        /// reset the ACL unless it is a reparse point, then create and/or grant. A null policy
        /// means mask "(OI)(CI)F", Mkdir true and no forced rename. The /remove:d and /reset steps
        /// send stderr to $null and their exit codes are not checked.
        /// </summary>
        private static List<string> BuildDirectoryRepairStatements(
            string dirPath,
            DirRepairPolicy? policy,
            bool isBrokenJunction,
            string? escapedErrorFile,
            string? escapedPsLogFile = null,
            bool recursive = true)
        {
            // Single-quoted form is used where the path is an argument; the double-quoted form
            // below is used only inside message strings.
            var escapedPath = $"'{dirPath.Replace("'", "''")}'";
            // Inside double-quoted PowerShell strings, `, $ and " must be escaped, so a path like
            // C:\a$b is emitted as C:\a`$b.
            var quotedDirPath = EscapeForDoubleQuoted(dirPath);
            var user = EscapeForDoubleQuoted(Environment.UserName);
            // (OI)(CI) makes the grant inherit to files and subfolders, and F is full control.
            var mask = policy?.IcaclsMask ?? "(OI)(CI)F";
            // /T makes icacls apply to the whole tree, so it is left off when a reparse point lies
            // below the directory.
            var icaclsRecursive = recursive ? " /T" : "";

            var stmts = new List<string>();
            // Step 1: determine state (exists, is it a reparse point)
            stmts.Add("$wbExists = $false; $wbIsReparse = $false");
            // If GetAttributes throws (for example, when the path does not exist), the empty catch
            // leaves both flags false and the later steps treat the directory as missing.
            stmts.Add($"try {{ $wbAttrs = [System.IO.File]::GetAttributes({escapedPath}); $wbExists = $true; $wbIsReparse = ($wbAttrs -band [System.IO.FileAttributes]::ReparsePoint) -ne 0 }} catch {{ }}");

            // ★ 核心 reparse 处理：若目录本身是 reparse point（junction）
            //   - broken junction 或 policy.RemoveIfReparsePoint → rename 备份（不用 rm -Force -Recurse）
            //   - 其他情况 → 保持标准 icacls 流程
            //
            //   rename 对 junction 只改 junction 条目名字，target 数据不动。
            if (isBrokenJunction || policy?.RemoveIfReparsePoint == true)
            {
                // Backup messages go to the shared log file only in the automatic script; the
                // manual command lets them print.
                var psLogArg = escapedPsLogFile != null ? $" | Out-File -FilePath {escapedPsLogFile} -Encoding utf8 -Append" : "";
                // Kept as PowerShell text; it is evaluated only after $wbBackupName is assigned
                // inside the emitted block.
                var parentAbs = "[System.IO.Path]::Combine([System.IO.Path]::GetDirectoryName(" + escapedPath + "), $wbBackupName)";
                // The rename runs only if the probe found a reparse point, so a policy asking for
                // removal leaves ordinary directories in place.
                stmts.Add("if ($wbIsReparse) {");
                stmts.Add("  $wbBackupName = [System.IO.Path]::GetFileName(" + escapedPath + ") + '.wb-backup-' + (Get-Date -Format 'yyyyMMdd-HHmmss')");
                stmts.Add("  $wbBackupAbs = " + parentAbs);
                stmts.Add("  try { Rename-Item -LiteralPath " + escapedPath + " -NewName $wbBackupName -ErrorAction Stop }");
                stmts.Add("  catch { [System.IO.Directory]::Move(" + escapedPath + ", $wbBackupAbs) }");
                stmts.Add("  (\"WB-REPAIR-BACKUP: renamed reparse point " + quotedDirPath + " -> \" + $wbBackupAbs)" + psLogArg);
                // Clearing the flag makes the /remove:d and /reset steps skip the old name and
                // lets the mkdir step create a real directory there.
                stmts.Add("  $wbExists = $false  # reparse point 已 rename 备份，名字腾出");
                stmts.Add("}");
            }

            // Step 2: icacls /remove:d if the directory exists
            stmts.Add("if ($wbExists) { & icacls " + escapedPath + " /remove:d \"" + user + "\" /Q 2>$null }");
            // Step 3: icacls /reset ONLY if not a reparse point
            stmts.Add("if ($wbExists -and -not $wbIsReparse) { & icacls " + escapedPath + " /reset" + icaclsRecursive + " /C /Q 2>$null }");

            // Step 4: handle mkdir/grant
            if (policy?.Mkdir ?? true)
            {
                // ★ 不存在 → mkdir；存在 → 不重复
                stmts.Add("if (-not $wbExists) { New-Item -ItemType Directory -Path " + escapedPath + " -Force | Out-Null }");
                // Grants Administrators, SYSTEM and the current user the same mask; it runs even
                // when mkdir was skipped because the directory already existed.
                stmts.Add("& icacls " + escapedPath + " /grant \"BUILTIN\\Administrators:" + mask + "\" /grant \"NT AUTHORITY\\SYSTEM:" + mask + "\" /grant \"" + user + ":" + mask + "\"" + icaclsRecursive + " /C /Q");
                if (escapedErrorFile != null)
                {
                    // icacls failures are not trapped, so the exit code is written to the error
                    // file and the script stops with exit 1 itself.
                    stmts.Add("if ($LASTEXITCODE -ne 0) { \"icacls grant failed: exit $LASTEXITCODE on " + quotedDirPath + "\" | Out-File -FilePath " + escapedErrorFile + " -Encoding utf8 -Append; exit 1 }");
                }
                else
                {
                    // The manual command has no error file, so it only stops on a failed grant.
                    stmts.Add("if ($LASTEXITCODE -ne 0) { exit 1 }");
                }
                // Clearing read-only is best effort; a failure here does not stop the script.
                stmts.Add("Set-ItemProperty -LiteralPath " + escapedPath + " -Name IsReadOnly -Value $false -ErrorAction SilentlyContinue");
            }
            else
            {
                // ★ 存在且不是 reparse → 重新 grant；存在且是 reparse → 不管
                stmts.Add("if ($wbExists -and -not $wbIsReparse) {");
                // This grant never uses /T, even when recursion is allowed.
                stmts.Add("  & icacls " + escapedPath + " /grant \"BUILTIN\\Administrators:" + mask + "\" /grant \"NT AUTHORITY\\SYSTEM:" + mask + "\" /grant \"" + user + ":" + mask + "\" /C /Q");
                if (escapedErrorFile != null)
                {
                    stmts.Add("  if ($LASTEXITCODE -ne 0) { \"icacls grant failed: exit $LASTEXITCODE on " + quotedDirPath + "\" | Out-File -FilePath " + escapedErrorFile + " -Encoding utf8 -Append; exit 1 }");
                }
                stmts.Add("}");
            }
            return stmts;
        }

        /// <summary>
        /// 转义要放进 PowerShell 双引号字符串的文本（`、$、"），避免被展开或截断。
        /// </summary>
        private static string EscapeForDoubleQuoted(string s) =>
            s.Replace("`", "``").Replace("$", "`$").Replace("\"", "`\"");

        /// <summary>
        /// 去重：若某目录会被递归修复（/reset /T），其严格子路径上的 issue 不再单独处理。
        /// reparse 类 issue 始终保留。
        /// </summary>
        private static List<RepairIssue> FilterCoveredDirs(RepairIssue[] issues)
        {
            // Output keeps input order; only issues strictly below a recursively repaired,
            // non-skipped parent are dropped.
            var result = new List<RepairIssue>();
            foreach (var issue in issues)
            {
                // Reparse issues always stay because they need their own rename and non-recursive
                // handling.
                if (IsReparseIssue(issue)) { result.Add(issue); continue; }
                var issuePath = NormalizePath(issue.Path);
                // Two issues with the same path are not parents of each other, so both are kept.
                bool covered = issues.Any(other =>
                {
                    if (ReferenceEquals(other, issue)) return false;
                    var otherPath = NormalizePath(other.Path);
                    // 脚本跳过的父目录（卷根、系统目录、配置无效）不修复，覆盖不了子项
                    if (other.KindStr == "claw-workspace-config-invalid" || other.KindStr == "claw-workspace-system-dir"
                        || DirPolicyConfig.IsDriveRoot(other.Path)) return false;
                    // A parent that will not recurse covers nothing; for example, Z:\WorkBuddy
                    // drops Z:\WorkBuddy\.claude only if no reparse issue lies under Z:\WorkBuddy.
                    return ShouldRecurse(other, issues) && IsParentDir(otherPath, issuePath);
                });
                if (!covered) result.Add(issue);
            }
            return result;
        }

        /// <summary>
        /// ★ 判断是否应递归 icacls /T。
        /// 若目录下存在 reparse point 类型的 issue（broken-junction 或 reparse-cyclic），
        /// 返回 false，避免 icacls /T 穿透 reparse point 触发 LOOP/CONFLICT。
        /// </summary>
        private static bool ShouldRecurse(RepairIssue issue, RepairIssue[] allIssues)
        {
            // workbuddy-logs 不递归
            if (issue.KindStr == "workbuddy-logs") return false;

            // 检查本 issue 路径的子目录中是否有 reparse point issue
            if (HasReparseChildDescendant(allIssues, issue.Path)) return false;
            return true;
        }

        /// <summary>
        /// Matched by reason prefix, so any reason beginning "broken-junction" or "reparse-cyclic"
        /// marks the issue as a reparse issue.
        /// </summary>
        private static bool IsReparseIssue(RepairIssue issue)
        {
            return issue.Reasons.Any(r => r.StartsWith("broken-junction") || r.StartsWith("reparse-cyclic"));
        }

        /// <summary>
        /// Only strict descendants count; a reparse issue at the parent's own path does not turn
        /// off recursion for that path.
        /// </summary>
        private static bool HasReparseChildDescendant(RepairIssue[] issues, string parentPath)
        {
            var parent = NormalizePath(parentPath);
            return issues.Any(other =>
            {
                if (NormalizePath(other.Path) == parent) return false; // 自身不算
                if (!IsReparseIssue(other)) return false;
                return IsParentDir(parent, NormalizePath(other.Path));
            });
        }

        /// <summary>
        /// Requires a separator right after the prefix; for Z:\WorkBuddy (12 characters),
        /// Z:\WorkBuddy\.claude has '\' at index 12 and matches, while Z:\WorkBuddyX does not.
        /// </summary>
        private static bool IsParentDir(string parent, string child)
        {
            // Equal or shorter paths can never be children, which also keeps the index below in
            // range.
            if (child.Length <= parent.Length) return false;
            if (!child.StartsWith(parent, StringComparison.OrdinalIgnoreCase)) return false;
            return child[parent.Length] == '\\';
        }

        /// <summary>
        /// Only trailing separators are removed; case, forward slashes inside the path and relative
        /// segments are left unchanged.
        /// </summary>
        private static string NormalizePath(string p) => p.TrimEnd('\\', '/');

        /// <summary>
        /// Both sides are trimmed first, so C:\WB\ and c:\wb count as the same directory.
        /// </summary>
        private static bool IsSameOrParentDir(string parent, string child) =>
            string.Equals(NormalizePath(parent), NormalizePath(child), StringComparison.OrdinalIgnoreCase)
            || IsParentDir(NormalizePath(parent), NormalizePath(child));

        /// <summary>
        /// A kind match wins over a path match, and the first matching entry is used; null means
        /// the default repair behavior.
        /// </summary>
        private static DirRepairPolicy? FindRepairPolicy(string kindStr, string path)
        {
            // fallback-home / local-app-data 用策略 kind 匹配（候选多但 kind 字符串相同）
            var byKind = DirPolicyConfig.Entries.FirstOrDefault(e => e.Kind == kindStr);
            if (byKind != null) return byKind.Repair;
            // 其余 kind 靠路径匹配
            var byPath = DirPolicyConfig.Entries
                .FirstOrDefault(e => string.Equals(DirPolicyConfig.ResolveTargetPath(e), path, StringComparison.OrdinalIgnoreCase));
            return byPath?.Repair;
        }

        /// <summary>
        /// 读取 temp file 内容，并清理（无论成败都删除，防止泄漏和残留状态）。
        /// 用于读取 PS 修复脚本的日志文件（含 backup 创建信息）。
        /// </summary>
        private static string? ReadAndDeleteTempFile(string filePath)
        {
            // A missing file gives null; any read or delete error also gives null.
            try
            {
                if (!File.Exists(filePath)) return null;
                var content = File.ReadAllText(filePath, Encoding.UTF8);
                File.Delete(filePath);
                return content;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 读取 error file 内容，并清理（防止残留状态）。
        /// </summary>
        private static string? ReadAndDeleteErrorFile(string errorFile)
        {
            // The trap writes with -Encoding utf8, so the file is read back as UTF-8.
            try
            {
                if (!File.Exists(errorFile)) return null;
                var content = File.ReadAllText(errorFile, Encoding.UTF8);
                File.Delete(errorFile);
                return content;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 以当前已管理员权限的身份直接执行 PowerShell（不触发 UAC）。
        /// </summary>
        private static int RunPowerShellDirectly(string psScript)
        {
            // -EncodedCommand takes base64 of UTF-16LE text, which avoids quoting the multi-line
            // script on the command line.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(psScript));
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NonInteractive -NoProfile -EncodedCommand {encoded}",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var p = Process.Start(psi);
            // A process that could not be started reports -1, which RunBatch turns into "exit code
            // -1".
            if (p == null) return -1;
            // 180000 ms is 3 minutes, the same limit given to the elevated path.
            if (!p.WaitForExit(180000)) // 3 分钟
            {
                // The kill and the short wait are best effort; the timeout is raised either way
                // and RunBatch reports it as a timeout.
                try { p.Kill(); p.WaitForExit(3000); } catch { }
                throw new TimeoutException("RunPowerShellDirectly timed out after 180s");
            }
            return p.ExitCode;
        }

        /// <summary>
        /// ★ 诊断辅助：把生成的 PowerShell 脚本保存到 audit log 目录下的
        /// `repair-script-last.ps1`，执行后可排查「命令到底有没有跑」。
        ///   - $ErrorActionPreference='Stop' + trap 只能全局捕获未捕获异常
        ///   - 大量清除命令（icacls /remove:d /Q 2>$null）被 2>$null 静默吞掉
        ///   - 把脚本文本保留下来，可以对比期望 vs 实际执行
        /// </summary>
        private static void DumpScriptForDiagnostics(string psScript)
        {
            // Each run overwrites the same file, so only the most recent script is kept.
            try
            {
                var logsDir = AuditLogger.ResolveLogsDir();
                // Without a resolvable logs directory, the dump is skipped silently.
                if (string.IsNullOrEmpty(logsDir)) return;

                Directory.CreateDirectory(logsDir);
                var dumpPath = Path.Combine(logsDir, "repair-script-last.ps1");
                // ★ 使用 UTF8 无 BOM，让 Get-Content/Notepad 直接可读（中文注释也保留）
                File.WriteAllText(dumpPath, psScript, new UTF8Encoding(false));
            }
            catch
            {
                // best-effort 诊断，不影响修复主流程
            }
        }
    }
}
