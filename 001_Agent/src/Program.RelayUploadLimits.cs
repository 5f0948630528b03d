using VellaTor.Core.Diagnostics;

/// <summary>Relay upload-limit helpers (moved from Program.ReaderModeHolds.cs), which the upload engine in Program.ChunkUpload.cs calls.</summary>
internal partial class Program
{
    internal static void HandleRelayUploadSizeOpen(
        string fullPath, string relativePath, long plaintextBytes, long wireBytes, long ceiling)
    {
        // Note reports whether this call is a refusal to surface. A file that fits the ceiling now
        // has no refusal any more: an earlier one is cleared and nothing is logged.
        if (wireBytes <= ceiling)
        {
            RelayUploadSizeRefusals.Clear(fullPath);
            return;
        }
        var wasRefusal = RelayUploadSizeRefusals.Note(fullPath, plaintextBytes, wireBytes, ceiling);
        // A repeat of a refusal already noted for the path returns here, so the log line and
        // notice are not raised again.
        if (!wasRefusal) return;

        Console.WriteLine($"[sync][OVER-RELAY-LIMIT] File not uploaded: the relay accepts at most {HumanSize(ceiling)} per upload. path={LogValue.Escape(relativePath)} fileSize={HumanSize(plaintextBytes)} wireSize={wireBytes} limit={ceiling}");
        Telemetry.CaptureNotice(
            $"A synced file is larger than the relay accepts for one upload ({wireBytes} bytes on the wire, limit {ceiling}); it is kept on this device and not uploaded.",
            source: "agent-sync",
            tags: new[] { "sync-upload-over-relay-limit" });
    }

    /// <summary>
    /// The first run of digits in the relay's refusal text, or null when it holds none.
    /// </summary>
    internal static long? ParseDeclaredRelayUploadLimit(string text)
    {
        // Digits are gathered only until the first non-digit after a run starts. For "limit
        // 104857600 bytes, retry 3" this yields 104857600, not the 3.
        var digits = new System.Text.StringBuilder();
        foreach (var c in text)
        {
            if (char.IsDigit(c))
            {
                digits.Append(c);
            }
            else if (digits.Length > 0)
            {
                break;
            }
        }
        // A run too long for a long fails TryParse and gives null, the same as text with no
        // digits.
        return digits.Length > 0 && long.TryParse(digits.ToString(), out var value) ? value : null;
    }

    internal static string HumanSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        // Negative inputs are clamped to zero for scaling. The byte branch below still prints the
        // original value.
        double size = Math.Max(0L, bytes);
        var unit = 0;
        // Scaling stops at TB, so larger sizes show as a TB count above 1024. For example, 1536
        // gives "1.5 KB", 1048576 gives "1 MB" and 1023 gives "1023 B".
        while (size >= 1024d && unit < units.Length - 1)
        {
            size /= 1024d;
            unit++;
        }

        return unit == 0
            ? $"{bytes} {units[unit]}"
            : $"{size:0.##} {units[unit]}";
    }

    internal static string GetUpgradeUrl()
    {
        var url = Environment.GetEnvironmentVariable("VELLATOR_UPGRADE_URL")?.Trim();
        if (!string.IsNullOrWhiteSpace(url)) return url;
        return "https://www.vendor.example/pricing";
    }
}
