namespace VellaTor.Server;

/// <summary>
/// Process-lifetime switch for direct blob downloads, read from the environment.
/// It is on only when the variable is "true" (any case) or "1".
/// </summary>
internal static class SyncDownloadDeliveryPolicy
{
    internal const string DirectBlobDownloadsEnvironmentVariable =
        "VELLATOR_SYNC_DIRECT_BLOB_DOWNLOADS";

    internal static bool DirectBlobDownloadsEnabled() =>
        IsEnabled(Environment.GetEnvironmentVariable(DirectBlobDownloadsEnvironmentVariable));

    internal static bool IsEnabled(string? value)
    {
        // Surrounding whitespace is ignored, so " 1 " enables the switch, while "yes" does not.
        var trimmed = value?.Trim();
        return string.Equals(trimmed, bool.TrueString, StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "1", StringComparison.Ordinal);
    }
}
