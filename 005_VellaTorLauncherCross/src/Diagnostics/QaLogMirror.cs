using System;
using System.IO;

namespace VellaTor.Launcher.Cross.Diagnostics
{
    /// <summary>
    /// Mirrors a user-visible launcher trace to the QA log so an automated
    /// end-to-end drive can confirm a full flow, not just a window opening.
    /// Only active in UI automation mode. Appends only.
    /// </summary>
    internal static class QaLogMirror
    {
        /// <summary>
        /// Serializes appends from concurrent callers so whole lines are written without
        /// interleaving.
        /// </summary>
        private static readonly object Gate = new();

        private static bool Enabled => LauncherRuntimeOptions.UiAutomationMode;

        private static string LogPath => LauncherRuntimeOptions.GetVellaTorPath("launcher-user.log");

        public static void Write(string message)
        {
            if (!Enabled)
                return;

            try
            {
                // The log folder may not exist yet in a fresh isolated QA profile.
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                // Local time with milliseconds, e.g. "2024-05-01 09:03:07.042  message", then a
                // newline so each call is one line.
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}";
                lock (Gate)
                    BoundedLogWriter.Append(LogPath, line);
            }
            catch
            {
                // QA instrumentation must never break the app.
            }
        }
    }
}
