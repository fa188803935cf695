/*
 * Collects timestamped log lines in a process-wide in-memory buffer, echoes each one to stderr,
 * and appends them to a per-process file when flushed. Nothing reaches the file until Initialize
 * has set the path and EnablePersist has been called. Until then, Flush leaves the buffer
 * untouched, so earlier lines are kept for a later write. Emit and Flush take the same lock, so
 * lines are added and drained in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace WorkBuddyRepair.Logger;

/// <summary>
/// Buffers audit lines and appends them to repair-helper-{pid}.log in the logs directory.
/// </summary>
public static class AuditLogger
{
    private static readonly object _lock = new();
    private static readonly List<string> _buffer = new();
    private static string? _logPath;
    private static bool _persist = false;

    public static void Initialize()
    {
        _logPath = ResolveLogPath();
    }

    /// <summary>Enables writing buffered lines to the log file on flush.</summary>
    public static void EnablePersist()
    {
        _persist = true;
    }

    public static void Info(string message, object? extra = null) => Emit("INFO", message, extra);
    public static void Warn(string message, object? extra = null) => Emit("WARN", message, extra);
    public static void Error(string message, object? extra = null) => Emit("ERROR", message, extra);

    private static void Emit(string level, string message, object? extra)
    {
        // UTC time in the round-trip "O" format, so lines sort chronologically as text.
        string ts = DateTime.UtcNow.ToString("O");
        string line = $"{ts} [{level}] {message}";
        if (extra is not null)
        {
            // If the extra data cannot be serialized, a marker is written in its place and the
            // message is still logged.
            try { line += " " + JsonConvert.SerializeObject(extra); }
            catch { line += " [unserializable]"; }
        }
        lock (_lock)
        {
            _buffer.Add(line);
            // The stderr echo runs under the lock so concurrent lines print in buffer order, and
            // console failures are ignored.
            try { Console.Error.WriteLine($"[wb-repair] {line}"); } catch { }
        }
    }

    public static void Shutdown() => Flush();

    public static void Flush()
    {
        lock (_lock)
        {
            // Returning early keeps the buffer, so lines emitted before EnablePersist or
            // Initialize are written by a later Flush.
            if (!_persist || _buffer.Count == 0 || string.IsNullOrEmpty(_logPath)) return;
            try
            {
                var dir = Path.GetDirectoryName(_logPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(_logPath, string.Join(Environment.NewLine, _buffer) + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
            // The buffer is cleared even when the append failed, so failed lines are not retried
            // and the buffer does not grow across repeated failures.
            _buffer.Clear();
        }
    }

    private static string? ResolveLogPath()
    {
        var logsDir = ResolveLogsDir();
        if (string.IsNullOrEmpty(logsDir)) return null;
        // Each helper process gets its own file, e.g. repair-helper-1234.log; if the PID cannot be
        // read, the name becomes repair-helper-0.log.
        return Path.Combine(logsDir, $"repair-helper-{ProcessId()}.log");
    }

    /// <summary>
    /// Resolves the WorkBuddy logs directory, respecting WORKBUDDY_APPLICATION_NAME.
    /// Falls back to "workbuddy" when the env var is absent.
    /// </summary>
    public static string? ResolveLogsDir()
    {
        try
        {
            // A value that is only whitespace is trimmed to empty and falls back to workbuddy as
            // well.
            var appName = (Environment.GetEnvironmentVariable("WORKBUDDY_APPLICATION_NAME") ?? "").Trim();
            if (string.IsNullOrEmpty(appName)) appName = "workbuddy";
            // LOCALAPPDATA takes precedence over the known-folder lookup, e.g. app name foo gives
            // %LOCALAPPDATA%\foo\logs.
            return Path.Combine(
                Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                appName,
                "logs"
            );
        }
        catch { return null; }
    }

    private static int ProcessId()
    {
        try { return Process.GetCurrentProcess().Id; }
        catch { return 0; }
    }
}
