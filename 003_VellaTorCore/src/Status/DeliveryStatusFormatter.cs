/*
 * Turns delivery progress records into display text. FormatProgress combines FormatPhase's label
 * with the file name and percent, and adds a rate from FormatRate (which wraps FormatSize) and a
 * remaining time from FormatDuration. All methods are static and keep no state.
 */
using System.Globalization;

namespace VellaTor.Core.Status;

/// <summary>
/// Converts DeliveryPhase to human-readable strings for each interface context.
/// </summary>
public static class DeliveryStatusFormatter
{
    /// <summary>
    /// Short label for tray menu and timeline rows.
    /// </summary>
    /// <example>"Sending...", "Waiting for device", "Delivered"</example>
    public static string FormatPhase(DeliveryPhase phase) => phase switch
    {
        DeliveryPhase.Queued => "Waiting to start",
        DeliveryPhase.Preparing => "Preparing...",
        DeliveryPhase.Uploading => "Sending...",
        DeliveryPhase.WaitingForRecipient => "Waiting for device",
        DeliveryPhase.Downloading => "Receiving...",
        DeliveryPhase.Verifying => "Verifying...",
        DeliveryPhase.Completed => "Delivered",
        DeliveryPhase.Failed => "Failed",
        DeliveryPhase.Cancelled => "Cancelled",
        DeliveryPhase.Expired => "Expired",
        _ => phase.ToString()
    };

    /// <summary>
    /// Detailed label for expanded timeline row including transfer info.
    /// </summary>
    /// <example>"Sending... photo.jpg — 4%, (3.3 MB/s, ~12s left)"</example>
    /// <example>"Delivered: photo.jpg"</example>
    public static string FormatProgress(DeliveryProgress p)
    {
        var rate = FormatRate(p.TransferRateBytesPerSec);
        // The cast truncates rather than rounds, so 99.9 percent shows as 99%.
        var percent = (int)p.PercentComplete;
        var phaseText = FormatPhase(p.Phase);

        // Terminal records show only the label and file name, dropping percent and rate.
        if (p.IsTerminal)
        {
            if (p.Phase == DeliveryPhase.Failed && p.FailureReason != null)
                return $"{phaseText}: {p.FileName} — {p.FailureReason}";
            return $"{phaseText}: {p.FileName}";
        }

        var parts = new List<string>
        {
            $"{phaseText} {p.FileName} — {percent}%"
        };

        // With no measured rate, the parenthesised rate and time section is left out entirely.
        if (p.TransferRateBytesPerSec > 0)
        {
            // The opening bracket is stored in this part and the closing bracket in the last part,
            // so joining with ", " gives "(3.3 MB/s, ~12s left)". Without an estimate, the bracket
            // is added to the rate part instead.
            parts.Add($"({rate}");
            if (p.EstimatedRemainingSeconds is { } remaining)
                parts.Add($"~{FormatDuration(remaining)} left)");
            else
                parts[^1] += ")";
        }

        return string.Join(", ", parts);
    }

    /// <summary>Human-readable file size: "4.8 KB", "312.0 MB", "1.2 GB".</summary>
    public static string FormatSize(long bytes)
    {
        // Negative input is clamped, so it prints "0 B".
        if (bytes < 0) bytes = 0;

        const double kb = 1024;
        const double mb = 1024 * 1024;
        const double gb = 1024 * 1024 * 1024;

        // Sizes are binary multiples shown with one decimal and a culture-independent dot; 5000
        // bytes is 4.88 KB, printed as "4.9 KB".
        return bytes switch
        {
            < 1024L => $"{bytes} B",
            < (long)mb => (bytes / kb).ToString("F1", CultureInfo.InvariantCulture) + " KB",
            < (long)gb => (bytes / mb).ToString("F1", CultureInfo.InvariantCulture) + " MB",
            _ => (bytes / gb).ToString("F1", CultureInfo.InvariantCulture) + " GB"
        };
    }

    /// <summary>Transfer rate string: "3.3 MB/s".</summary>
    public static string FormatRate(long bytesPerSec)
    {
        return $"{FormatSize(bytesPerSec)}/s";
    }

    /// <summary>Duration string: "12s", "3m 5s", "1h 2m".</summary>
    public static string FormatDuration(double seconds)
    {
        if (seconds < 1) return "< 1s";
        // Seconds are truncated, so 59.9 gives "59s".
        if (seconds < 60) return $"{(int)seconds}s";

        var minutes = (int)(seconds / 60);
        // For example, 185 seconds is 3 minutes with 5 left over, giving "3m 5s".
        var secs = (int)(seconds % 60);
        if (minutes < 60)
            return secs > 0 ? $"{minutes}m {secs}s" : $"{minutes}m";

        // At an hour or more, seconds are dropped: 3720 seconds is 62 minutes, giving "1h 2m".
        var hours = minutes / 60;
        var mins = minutes % 60;
        return mins > 0 ? $"{hours}h {mins}m" : $"{hours}h";
    }
}
