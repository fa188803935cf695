/*
 * Checks the install folder for the unpacked asar folder, its cli product.json and the main
 * executable. Each missing item adds one reason string, and all reasons go into a single fatal
 * issue rather than one issue per item.
 */
using System.Collections.Generic;
using System.IO;
using WorkBuddyRepair.Config;
using WorkBuddyRepair.Models;

namespace WorkBuddyRepair.Scanners;

/// <summary>安装完整性：app.asar.unpacked、cli\product.json 与主程序 exe 是否齐全。</summary>
public static class AppIntegrityScanner
{
    /// <summary>有缺失时返回一个 fatal 的 asar-unpacked issue，否则 null。</summary>
    public static RepairIssue? Scan()
    {
        var installDir = WorkbuddyDataDir.InstallDir;
        var reasons = new List<string>();
        if (!Directory.Exists(Path.Combine(installDir, "app.asar.unpacked")))
            reasons.Add("unpacked-dir-missing");
        // Kept relative so the reason names the path inside the install folder, for example
        // missing-config:app.asar.unpacked\cli\product.json.
        var productJson = Path.Combine("app.asar.unpacked", "cli", "product.json");
        if (!File.Exists(Path.Combine(installDir, productJson)))
            reasons.Add("missing-config:" + productJson);
        var mainExe = DirPolicyConfig.ResolveAppName() + ".exe";
        if (!File.Exists(Path.Combine(installDir, mainExe)))
            reasons.Add("missing-binary:" + mainExe);
        return reasons.Count == 0
            ? null
            : DirectoryScanner.MakeIssue("asar-unpacked", "fatal", installDir, reasons.ToArray());
    }
}
