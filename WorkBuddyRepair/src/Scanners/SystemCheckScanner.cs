/*
 * Runs two advisory checks and returns one issue for each that finds a problem: free space on the
 * drive holding the config folder, and a single HTTP probe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using WorkBuddyRepair.Config;
using WorkBuddyRepair.Models;

namespace WorkBuddyRepair.Scanners;

/// <summary>磁盘空间与网络检测；只作提示，不计入阻塞或可修复项。</summary>
public static class SystemCheckScanner
{
    private const long CriticalFreeMb = 100;
    private const long LowFreeMb = 500;

    public static List<RepairIssue> ScanAll()
    {
        var issues = new List<RepairIssue>();
        if (CheckDiskSpace() is { } disk) issues.Add(disk);
        if (CheckNetwork() is { } network) issues.Add(network);
        return issues;
    }

    /// <summary>数据目录所在盘的剩余空间：&lt;100 MB fatal，&lt;500 MB warning。</summary>
    private static RepairIssue? CheckDiskSpace()
    {
        // Any failure reading the drive yields no issue at all rather than an error.
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(WorkbuddyDataDir.ConfigDir))!;
            // Integer division floors the value, so 99.9 MB free becomes 99 and is fatal. Exactly
            // 100 MB is only a warning, and 500 MB or more gives nothing.
            long freeMb = new DriveInfo(root).AvailableFreeSpace / (1024 * 1024);
            if (freeMb < CriticalFreeMb)
                return DirectoryScanner.MakeIssue("disk-space", "fatal", root, $"disk-space-critical free={freeMb}MB");
            if (freeMb < LowFreeMb)
                return DirectoryScanner.MakeIssue("disk-space", "warning", root, $"disk-space-low free={freeMb}MB");
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// 对探测地址（WORKBUDDY_NETWORK_PROBE_URL，缺省为下载页）发一次 GET，5 秒超时、不跟随跳转。
    /// 跳转视为登录页拦截（captive portal）。
    /// </summary>
    private static RepairIssue? CheckNetwork()
    {
        var url = Environment.GetEnvironmentVariable("WORKBUDDY_NETWORK_PROBE_URL") ?? "https://downloads.example/";
        string? reason = null;
        try
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                Timeout = TimeSpan.FromSeconds(5)
            };
            using var response = http.GetAsync(url).GetAwaiter().GetResult();
            // With redirects turned off, any 3xx answer reaches here and counts as an intercept.
            // Every other status, even 500, counts as online.
            if ((int)response.StatusCode is >= 300 and < 400) reason = "network-captive";
        }
        catch (TaskCanceledException) { reason = "network-timeout"; }
        catch (HttpRequestException ex) when (ex.HttpRequestError == HttpRequestError.NameResolutionError) { reason = "network-dns"; }
        catch (HttpRequestException) { reason = "network-offline"; }
        // A network issue has an empty path because it concerns no folder.
        return reason == null ? null : DirectoryScanner.MakeIssue("network", "warning", "", reason);
    }
}
