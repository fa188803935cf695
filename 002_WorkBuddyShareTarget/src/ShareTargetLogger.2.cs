/*
 * Appends one line per event to share-target.log under .workbuddy/logs/share in the user profile.
 * Each line holds a UTC round-trip timestamp, the bracketed level, the message, then key="value"
 * fields and an optional error. Error records only the exception's full ToString text, and any
 * failure while writing is swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WorkBuddyShareTarget;

internal static class ShareTargetLogger
{
    private const string LogFileName = "share-target.log";
    /// <summary>
    /// Serialises appends within this process only; other processes writing the same file are not
    /// coordinated.
    /// </summary>
    private static readonly object Sync = new();

    public static void Info(string message, IReadOnlyDictionary<string, string>? fields = null)
    {
        Write("INFO", message, fields);
    }

    public static void Warn(string message, IReadOnlyDictionary<string, string>? fields = null)
    {
        Write("WARN", message, fields);
    }

    public static void Error(string message, Exception? error)
    {
        Write("ERROR", message, null, error);
    }

    private static void Write(
        string level,
        string message,
        IReadOnlyDictionary<string, string>? fields = null,
        Exception? error = null)
    {
        try
        {
            var logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".workbuddy",
                "logs",
                "share");
            // Created on every write, so a log folder removed while running is recreated.
            Directory.CreateDirectory(logDir);

            var filePath = Path.Combine(logDir, LogFileName);
            // Fields pid=42 and cwd=C:\x become pid="42" cwd="C:\\x".
            var fieldText = fields is null || fields.Count == 0
                ? string.Empty
                : " " + string.Join(" ", fields.Select(pair => pair.Key + "=" + Quote(pair.Value)));
            var errorText = error is null
                ? string.Empty
                : " error=" + Quote(error.ToString());
            var line = $"{DateTimeOffset.UtcNow:O} [{level}] {message}{fieldText}{errorText}{Environment.NewLine}";
            lock (Sync)
            {
                File.AppendAllText(filePath, line);
            }
        }
        catch
        {
            // Share/Open With diagnostics must never block user handoff.
        }
    }

    /// <summary>
    /// Backslashes are escaped first so those added for quotes and line breaks are not doubled
    /// again, and each entry stays on one physical line.
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal) + "\"";
    }
}
