/*
 * Appends one-line text entries to share-target.log under the user profile's .workbuddy\logs\share
 * folder. Each entry holds a UTC round-trip timestamp, a bracketed level, the message, quoted
 * key=value fields and, for errors, the quoted exception text. Writes are serialized with a lock,
 * and every failure is swallowed so logging can never break the share flow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WorkBuddyShareTarget
{
    internal static class ShareTargetLogger
    {
        private const string LogFileName = "share-target.log";
        private static readonly object Sync = new object();

        public static void Info(string message, IReadOnlyDictionary<string, string> fields = null)
        {
            Write("INFO", message, fields, null);
        }

        public static void Warn(string message, IReadOnlyDictionary<string, string> fields = null)
        {
            Write("WARN", message, fields, null);
        }

        /// <summary>
        /// Error entries carry only the exception, never fields; a null exception gives just the
        /// message.
        /// </summary>
        public static void Error(string message, Exception error)
        {
            Write("ERROR", message, null, error);
        }

        private static void Write(string level, string message, IReadOnlyDictionary<string, string> fields, Exception error)
        {
            try
            {
                string logDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".workbuddy",
                    "logs",
                    "share");
                // The folder is recreated on every write, so logging still works if it was deleted
                // while running.
                Directory.CreateDirectory(logDirectory);
                string logPath = Path.Combine(logDirectory, LogFileName);

                string fieldText = fields == null || fields.Count == 0
                    ? string.Empty
                    : " " + string.Join(" ", fields.Select(pair => pair.Key + "=" + Quote(pair.Value)));
                string errorText = error == null ? string.Empty : " error=" + Quote(error.ToString());
                // The "O" format gives an ISO 8601 UTC timestamp with fractional seconds and
                // offset.
                string line = $"{DateTimeOffset.UtcNow:O} [{level}] {message}{fieldText}{errorText}{Environment.NewLine}";

                lock (Sync)
                {
                    File.AppendAllText(logPath, line);
                }
            }
            catch
            {
            }
        }

        private static string Quote(string value)
        {
            // Backslashes are escaped first so the later escapes are not doubled; then quotes, CR
            // and LF are escaped, keeping multi-line values such as stack traces on one log line,
            // for example a\b becomes "a\\b".
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
        }
    }
}
