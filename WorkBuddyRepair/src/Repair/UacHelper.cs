using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace WorkBuddyRepair.Repair;

public static class UacHelper
{
    public static bool IsRunningAsAdmin()
    {
        using var id = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(id);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Checks if UAC is enabled via registry HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System\EnableLUA.
    /// Returns true if UAC is enabled (or registry is inaccessible, assuming UAC on).
    /// Returns false if UAC is explicitly disabled.
    /// </summary>
    public static bool IsUacEnabled()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
            if (key == null) return true; // can't read, assume UAC on
            var value = key.GetValue("EnableLUA");
            if (value == null) return true;
            return Convert.ToInt32(value) != 0;
        }
        catch
        {
            return true; // assume UAC on if we can't read
        }
    }

    /// <summary>
    /// Runs a process with elevation via ShellExecute runas.
    /// Throws OperationCanceledException if user cancels UAC prompt.
    /// </summary>
    public static int RunElevated(string fileName, string arguments, int timeoutMs = 30_000)
    {
        // If UAC is disabled, ShellExecute runas cannot elevate unless we already run as admin.
        if (!IsUacEnabled() && !IsRunningAsAdmin())
        {
            // UAC is off and we're not admin — caller must handle this case
            throw new InvalidOperationException("uac-disabled-not-admin");
        }

        ProcessStartInfo psi = new()
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true,
        };

        try
        {
            using var proc = Process.Start(psi);
            if (proc is null) throw new InvalidOperationException("Failed to start elevated process");
            if (!proc.WaitForExit(timeoutMs))
            {
                try { proc.Kill(); } catch { }
                throw new TimeoutException($"Elevated process did not exit within {timeoutMs}ms");
            }
            return proc.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // User cancelled UAC prompt
            throw new OperationCanceledException("User cancelled UAC prompt", ex);
        }
    }

    /// <summary>
    /// Runs a PowerShell script elevated via runas.
    /// </summary>
    public static int RunElevatedPowerShell(string psScript, int timeoutMs = 180_000)
    {
        // Encode script as base64 to avoid quoting issues
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(psScript));
        return RunElevated(
            fileName: "powershell.exe",
            arguments: $"-NonInteractive -NoProfile -EncodedCommand {encoded}",
            timeoutMs: timeoutMs
        );
    }
}
