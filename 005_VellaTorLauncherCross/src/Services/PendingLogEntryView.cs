using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// How a buffered log entry (time, raw text, optional display text) reads on the activity log's card:
/// its level badge and the text shown.
/// </summary>
internal static class PendingLogEntryView
{
    extension((DateTime Timestamp, string Text, string? Friendly) entry)
    {
        /// <summary>
        /// The badge level of the raw line, by the same classification telemetry uses: "ERROR" for error
        /// and fatal lines, "WARN" for warnings, "INFO" otherwise.
        /// </summary>
        public string Level => Telemetry.ClassifyLogLine(Telemetry.StripIncidentalValues(entry.Text ?? string.Empty)) switch
        {
            Telemetry.LogClass.FatalErrorLine or Telemetry.LogClass.ErrorLine => "ERROR",
            Telemetry.LogClass.Warning => "WARN",
            _ => "INFO",
        };

        /// <summary>The text the card shows: the display text when the line has one, else the raw line.</summary>
        public string Message => string.IsNullOrWhiteSpace(entry.Friendly) ? entry.Text ?? string.Empty : entry.Friendly;
    }
}
