namespace VellaTor.Server;

/// <summary>
/// Allow-listed classification for device revokes. Only known values are kept;
/// anything unknown collapses to <see cref="Other"/> so a client can never
/// write arbitrary text.
/// </summary>
internal static class DeviceRevokeReason
{
    internal const string Other = "other";
    internal const string LostDevice = "lost_device";

    private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
    {
        "device_sign_out",
        "device_rehome",
        "owner_revoked",
        "user_removed",
        LostDevice
    };

    /// <summary>Null or empty stays null; a known allow-listed token is kept,
    /// any other value becomes <see cref="Other"/>.</summary>
    public static string? Normalize(string? raw)
    {
        // Matching is case-sensitive after trimming, so "Lost_Device" becomes Other.
        // Whitespace-only input returns null.
        var value = raw?.Trim();
        if (string.IsNullOrEmpty(value))
            return null;
        return Known.Contains(value) ? value : Other;
    }
}
