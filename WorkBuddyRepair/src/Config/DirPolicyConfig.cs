/*
 * Describes which WorkBuddy directories and files a permission self-check covers and how each may
 * be repaired, and turns each entry into a concrete path. ConfigRoot entries carry a path built
 * from the data directory, which is cached for the process. Home entries carry a path relative to
 * a workspace root; that root is re-read from app\app-config.json on every resolve and falls back
 * to the user profile plus the app name. All reads of the config go through one helper that
 * returns the validated root, the trimmed raw value and a failure reason together, so every public
 * getter applies the same rules. Two textual predicates classify a path as a drive root or as
 * lying under Program Files or Windows.
 */
using System;
using System.IO;
using System.Collections.Generic;   // Dictionary<,>
using Newtonsoft.Json;              // DeserializeObject

namespace WorkBuddyRepair.Config
{
    /// <summary>修复目标类型。</summary>
    public enum DirEntryType { Dir, File }

    /// <summary>修复基准：config 根（SingletonLock 所在）vs Home 根（Claw 工作区解析）。</summary>
    public enum PathBase { ConfigRoot, Home }

    /// <summary>
    /// 目录权限自检配置：条目表 + 目标路径解析 + 工作区根净化。
    /// 每条 entry 挂 DirRepairPolicy 与说明文案。
    /// </summary>
    public static class DirPolicyConfig
    {
        // ── 条目表 ────────────────────────────────────────────
        /// <summary>
        /// 按当前 config 根构建的目录策略条目表。
        /// </summary>
        public static DirPolicyEntry[] Entries => BuildEntries(WorkbuddyDataDir.ConfigDir);

        /// <summary>
        /// Called on every read of Entries, so each read returns a new array; only the config
        /// directory underneath comes from the process-wide cache. ConfigRoot paths are absolute.
        /// Home entries hold a path relative to the workspace root, where an empty path means the
        /// root itself. The three SQLite files share the id workbuddy-db, so an id can match
        /// several entries.
        /// </summary>
        private static DirPolicyEntry[] BuildEntries(string workbuddyConfigDir)
        {
            return new[]
            {
                new DirPolicyEntry(
                    "workbuddy-root", workbuddyConfigDir, DirEntryType.Dir,
                    "fatal", true, false,
                    new DirRepairPolicy(true, "(OI)(CI)F", true),
                    PathBase.ConfigRoot,
                    "WorkBuddy 根配置目录，SingletonLock 依赖此目录可写"),
                new DirPolicyEntry(
                    "workbuddy-app", workbuddyConfigDir + @"\app", DirEntryType.Dir,
                    "fatal", true, false,
                    new DirRepairPolicy(true, "(OI)(CI)F", true),
                    PathBase.ConfigRoot,
                    "Electron userData 目录，SingletonLock 直接依赖"),
                new DirPolicyEntry(
                    "workbuddy-logs", workbuddyConfigDir + @"\logs", DirEntryType.Dir,
                    "fatal", false, false,
                    new DirRepairPolicy(true, "(OI)(CI)F", false),
                    PathBase.ConfigRoot,
                    "日志目录，不影响 SingletonLock"),
                new DirPolicyEntry(
                    "workbuddy-db", workbuddyConfigDir + @"\workbuddy.db", DirEntryType.File,
                    "fatal", false, true,
                    new DirRepairPolicy(false, "F", false),
                    PathBase.ConfigRoot,
                    "主数据库文件，首次启动前不存在，Optional=true 放行"),
                new DirPolicyEntry(
                    "workbuddy-db", workbuddyConfigDir + @"\workbuddy.db-wal", DirEntryType.File,
                    "fatal", false, true,
                    new DirRepairPolicy(false, "F", false),
                    PathBase.ConfigRoot,
                    "SQLite WAL 文件，只修权限，不删除"),
                new DirPolicyEntry(
                    "workbuddy-db", workbuddyConfigDir + @"\workbuddy.db-shm", DirEntryType.File,
                    "fatal", false, true,
                    new DirRepairPolicy(false, "F", false),
                    PathBase.ConfigRoot,
                    "SQLite SHM 文件，只修权限，不删除"),
                new DirPolicyEntry(
                    "workbuddy-skills", workbuddyConfigDir + @"\skills", DirEntryType.Dir,
                    "fatal", false, true,
                    new DirRepairPolicy(false, "(OI)(CI)F", true),
                    PathBase.ConfigRoot,
                    "skills 目录（主进程 ensureWorkbuddyDataDirs 自建）；悬空符号链接致 mkdir ENOENT 白屏；RepairApp 只改名挪开坏链接不重建"),
                // ── 工作区根（Home base）+ 子项（Claw）────────
                new DirPolicyEntry(
                    "claw-workspace", "", DirEntryType.Dir,
                    "fatal", false, false,
                    new DirRepairPolicy(true, "(OI)(CI)F", false),
                    PathBase.Home,
                    "Claw 工作区根目录（%USERPROFILE%\\<appName>），agent 会话工作目录"),
                // claw-workspace-child：Claw 子目录
                new DirPolicyEntry(
                    "claw-workspace-child", "Claw", DirEntryType.Dir,
                    "fatal", false, true,
                    new DirRepairPolicy(false, "(OI)(CI)F", true),
                    PathBase.Home,
                    "Claw 子目录（daemon resolveClawCwd 实际 mkdir 路径）；reparse point 致 ELOOP 白屏；RepairApp 只改名不重建"),
            };
        }

        /// <summary>
        /// 解析条目目标路径。Home 基准 = app-config.json 中 defaultWorkspacePath 的有效值；
        /// 缺失或无效时回落 <c>{%USERPROFILE%}\{appName}</c>。ConfigRoot 基准 = 展开环境变量后的条目路径。
        /// </summary>
        public static string ResolveTargetPath(DirPolicyEntry entry)
        {
            // The workspace root is looked up on every call, so an edited app-config.json takes
            // effect without rebuilding the entries.
            if (entry.Base == PathBase.Home)
            {
                var homeRoot = ResolveConfiguredWorkspaceRoot(out _) ?? DefaultHomeRoot();
                var rel = (entry.Path ?? "").Trim();
                // An empty or whitespace Path gives the root itself, as for claw-workspace; "Claw"
                // gives <root>\Claw.
                return rel.Length == 0 ? homeRoot : Path.Combine(homeRoot, rel);
            }
            // ConfigRoot paths only get environment variables expanded; see ExpandPath for the
            // case of paths containing "..".
            return ExpandPath(entry.Path);
        }

        private static string DefaultHomeRoot()
        {
            // Only a null USERPROFILE triggers the shell-folder fallback.
            var userProfile = Environment.GetEnvironmentVariable("USERPROFILE")
                             ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(userProfile, ResolveAppName());
        }

        // ── app 名解析 ──

        /// <summary>
        /// appName 解析：<c>WORKBUDDY_APP_NAME</c> env 优先；fallback <c>"WorkBuddy"</c>。
        /// </summary>
        public static string ResolveAppName()
        {
            // A whitespace-only override counts as unset, and a set value is trimmed before use.
            var envOverride = (Environment.GetEnvironmentVariable("WORKBUDDY_APP_NAME") ?? "").Trim();
            if (!string.IsNullOrEmpty(envOverride)) return envOverride;
            return "WorkBuddy";
        }

        // ── Home 根解析 + 净化 ──

        public static string? ResolveConfiguredWorkspaceRoot(out string? invalidReason)
        {
            // The reason goes to the out parameter, and only a validated root is returned; the
            // result is null when the setting is unset or invalid.
            var r = ComputeConfiguredRoot();
            invalidReason = r.InvalidReason;
            return r.Root;
        }

        /// <summary>返回 app-config.json 中 defaultWorkspacePath 的原始 trim 值（无论是否合法）。
        /// 空/缺失/读失败返回空串。</summary>
        public static string GetConfiguredWorkspaceRootRawValue() => ComputeConfiguredRoot().RawValue;

        public static string GetAppConfigPath() =>
            Path.Combine(ExpandPath(WorkbuddyDataDir.ConfigDir), "app", "app-config.json");

        /// <summary>计算读取 app-config.json 各态的统一 helper。返回值携带
        /// Root（合法净化值；空态/失败 → null）+ RawValue（trim 原始值）
        /// + InvalidReason（非法或读取失败时有值）。</summary>
        private static ConfiguredRootResult ComputeConfiguredRoot()
        {
            // Every failure, including IO and JSON errors, becomes a result with an InvalidReason
            // instead of an exception.
            try
            {
                var cfg = GetAppConfigPath();
                // A missing file, a missing or null key and a blank value all return default, with
                // Root and InvalidReason null. That state means unset rather than invalid.
                if (!File.Exists(cfg)) return default;
                var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(cfg));
                if (dict is null) return new ConfiguredRootResult(null, "", InvalidReason: "app-config.json 解析为空");
                if (!dict.TryGetValue("defaultWorkspacePath", out var raw) || raw is null) return default;
                // Newtonsoft yields string for JSON strings; other value types such as numbers or
                // objects are stringified and then validated like paths.
                var rawString = raw as string ?? raw.ToString() ?? "";
                var trimmed = rawString.Trim();
                if (trimmed.Length == 0) return default;
                // 先展开环境变量（%USERPROFILE%）再净化
                var expanded = ExpandPath(trimmed);
                // 净化：只接受绝对路径且不含 ..
                if (!Path.IsPathRooted(expanded) || expanded.Contains(".."))
                    return new ConfiguredRootResult(null, trimmed, $"defaultWorkspacePath 非绝对路径或含 ..：{trimmed}");
                // Example: "%USERPROFILE%\Work" expands to an absolute path and is accepted.
                // "Work" and "D:\a\..\b" are rejected, and the trimmed text is kept as RawValue.
                return new ConfiguredRootResult(expanded, trimmed, null);
            }
            catch (Exception ex)
            { return new ConfiguredRootResult(null, "", $"读取 app-config.json 失败：{ex.Message}"); }
        }

        /// <summary>判断路径是否位于盘符下的系统目录（Program Files / Windows）内。</summary>
        public static bool IsSystemProtectedPath(string path)
        {
            // Blank input is never protected; the check is purely textual, case-insensitive, and
            // only applies to drive-letter paths.
            if (string.IsNullOrWhiteSpace(path)) return false;
            string normalized;
            // GetFullPath resolves "." and ".." segments before matching; if it throws on
            // malformed input, the raw text is matched instead.
            try { normalized = Path.GetFullPath(path).TrimEnd('\\', '/').ToLowerInvariant(); }
            catch { normalized = path.TrimEnd('\\', '/').ToLowerInvariant(); }
            if (normalized.Length < 3) return false;
            // 盘符：^[a-z]:\
            if (char.IsLetter(normalized[0]) && normalized[1] == ':' &&
                (normalized[2] == '\\' || normalized[2] == '/'))
            {
                // afterDrive is the part below the drive, e.g. c:\program files\app gives "program
                // files\app"; the drive root itself is not protected.
                var afterDrive = normalized.Substring(3).TrimStart('\\', '/');
                if (afterDrive.Length == 0) return false;
                foreach (var marker in SystemDirMarkers)
                {
                    // A marker must be the whole remainder or be followed by a separator. So
                    // c:\windows\system32 matches, but c:\windowsapps and d:\data\windows do not.
                    if (afterDrive == marker) return true;
                    if (afterDrive.StartsWith(marker + "\\") || afterDrive.StartsWith(marker + "/")) return true;
                }
            }
            // UNC paths such as \\server\share never match the drive-letter test and end here.
            return false;
        }

        /// <summary>
        /// 判断路径是否为盘符根。
        /// 匹配 `C:\` / `C:` / `d:`（含 trailing backslash / 小写）。
        /// </summary>
        public static bool IsDriveRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // `C:` 是盘符相对路径，GetFullPath 会把它解析成该盘的当前目录，故先按原文判断
            var trimmed = path.Trim().TrimEnd('\\', '/');
            // "C:\", "C:/" and " d: " are all accepted here from the trimmed raw text.
            if (trimmed.Length == 2 && char.IsLetter(trimmed[0]) && trimmed[1] == ':') return true;
            string normalized;
            // The normalized form catches inputs that only reduce to a root after resolution, such
            // as C:\x\.. becoming "c:".
            try { normalized = Path.GetFullPath(path).TrimEnd('\\', '/').ToLowerInvariant(); }
            catch { normalized = path.TrimEnd('\\', '/').ToLowerInvariant(); }
            return normalized.Length == 2 && char.IsLetter(normalized[0]) && normalized[1] == ':';
        }

        /// <summary>
        /// 默认用户工作区根：<c>{%USERPROFILE%}\{ResolveAppName()}</c>。
        /// </summary>
        public static string DefaultUserWorkspaceRoot() => DefaultHomeRoot();

        /// <summary>
        /// Paths containing ".." are returned with environment variables left unexpanded;
        /// ComputeConfiguredRoot then rejects such values.
        /// </summary>
        public static string ExpandPath(string path) =>
            path.Contains("..") ? path : Environment.ExpandEnvironmentVariables(path);

        /// <summary>
        /// Lowercase because IsSystemProtectedPath compares lowercased text. "program files (x86)"
        /// needs its own entry: the prefix test requires a separator after "program files", and
        /// here a space follows.
        /// </summary>
        private static readonly string[] SystemDirMarkers = { "program files", "program files (x86)", "windows" };

        /// <summary>
        /// RawValue holds the trimmed setting text; Root is set only when the value passed
        /// validation.
        /// </summary>
        private readonly record struct ConfiguredRootResult(string? Root, string RawValue, string? InvalidReason);
    }
}
