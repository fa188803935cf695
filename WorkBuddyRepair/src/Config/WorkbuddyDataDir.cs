/*
 * Resolves the WorkBuddy user data directory once per process. An explicit WORKBUDDY_CONFIG_DIR
 * wins; otherwise a folder name read from the install's product.json is placed under the user
 * profile. A missing, unparsable or unsafe folder name falls back to .workbuddy instead of raising
 * an error.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace WorkBuddyRepair.Config
{
    /// <summary>
    /// 用户数据目录解析入口。
    ///
    /// 路径解析顺序：
    /// 1. WORKBUDDY_CONFIG_DIR：外层注入的完整数据目录。
    /// 2. %USERPROFILE%\{dataFolderName}：与主进程共享的用户数据目录。
    /// 3. dataFolderName 取自 product.json；缺失或非法时为 ".workbuddy"。
    ///
    /// product.json 位于安装目录下 app.asar.unpacked\cli\product.json。
    /// </summary>
    public static class WorkbuddyDataDir
    {
        /// <summary>
        /// Lazy caches the first result, so environment changes made after the first read are not
        /// seen.
        /// </summary>
        public static string ConfigDir => _configDir.Value;

        /// <summary>安装目录：WB_REPAIR_INSTALL_DIR，缺省为本程序所在目录。</summary>
        public static string InstallDir =>
            Environment.GetEnvironmentVariable("WB_REPAIR_INSTALL_DIR") ?? AppContext.BaseDirectory;

        private const string DefaultDataFolderName = ".workbuddy";

        private static string Resolve()
        {
            // Trailing separators are stripped before expansion, so "%LOCALAPPDATA%\wb\" becomes
            // the expanded path ending in \wb.
            var explicitDir = (Environment.GetEnvironmentVariable("WORKBUDDY_CONFIG_DIR") ?? "").Trim();
            if (!string.IsNullOrEmpty(explicitDir))
                return Environment.ExpandEnvironmentVariables(explicitDir.TrimEnd('\\', '/'));

            var userProfile = GetUserProfile();
            var dataFolderName = ReadDataFolderName();
            return Path.Combine(userProfile, dataFolderName);
        }

        private static string GetUserProfile()
        {
            var userProfile = (Environment.GetEnvironmentVariable("USERPROFILE") ?? "").Trim();
            // A blank or whitespace USERPROFILE counts as missing here.
            return string.IsNullOrEmpty(userProfile)
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                : userProfile;
        }

        private static string ReadDataFolderName()
        {
            try
            {
                var productPath = Path.Combine(
                    InstallDir, "app.asar.unpacked", "cli", "product.json");
                if (!File.Exists(productPath)) return DefaultDataFolderName;

                var json = JObject.Parse(File.ReadAllText(productPath));
                // A missing dataFolderName key casts to null, which normalizes to the default.
                return NormalizeDataFolderName((string?)json["dataFolderName"]);
            }
            catch
            {
                return DefaultDataFolderName;
            }
        }

        private static string NormalizeDataFolderName(string? dataFolderName)
        {
            var normalized = (dataFolderName ?? "").Trim();
            // Only a single plain folder name is accepted: "../x", "a\b" and "C:x" all give
            // .workbuddy, which keeps the result directly under the profile.
            if (normalized.Length == 0 ||
                normalized.Contains("..") ||
                normalized.IndexOfAny(new[] { '\\', '/', ':' }) >= 0)
            {
                return DefaultDataFolderName;
            }
            return normalized;
        }

        private static readonly Lazy<string> _configDir = new Lazy<string>(Resolve);
    }
}
