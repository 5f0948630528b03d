namespace VellaTor.Launcher.Cross.Services;

// Resolves the label shown for a transfer counterpart: nickname first, a genuine device name as the fallback.
internal static class TransferCounterpartName
{
    // The placeholder device label shape: "<MintedPlaceholderPrefix><MintedPlaceholderHexLength> lower-cased hex digits".
    private const string MintedPlaceholderPrefix = "user-";
    private const int MintedPlaceholderHexLength = 8;

    public static string Resolve(
        string? displayName,
        string? deviceName,
        string fallback = "")
    {
        // A blank display name falls through to the device name; both results are trimmed.
        if (!string.IsNullOrWhiteSpace(displayName))
            return displayName.Trim();
        if (!string.IsNullOrWhiteSpace(deviceName))
            return deviceName.Trim();
        return fallback;
    }

    // Chains Resolve behind a contact-nickname lookup keyed on the counterpart's account id.
    // Resolution order: looked-up nickname -> display name -> device name -> fallback.
    public static string ResolveForContact(
        string? counterpartUserId,
        Func<string, string?>? lookupNickname,
        string? displayName,
        string? deviceName,
        string fallback = "")
    {
        // The nickname lookup is skipped when there is no lookup or the id is blank.
        if (lookupNickname != null && !string.IsNullOrWhiteSpace(counterpartUserId))
        {
            var byContact = lookupNickname(counterpartUserId);
            if (!string.IsNullOrWhiteSpace(byContact))
                return byContact.Trim();
        }
        return Resolve(displayName, deviceName, fallback);
    }

    // Only a stored label with the exact placeholder shape is re-resolved through the lookup; any other label,
    // or a placeholder the lookup cannot resolve, is returned unchanged.
    public static string RefreshPersistedLabel(string? storedLabel, Func<string, string?> lookupByUserIdPrefix)
    {
        // A null label becomes empty and is returned as is.
        var label = storedLabel?.Trim() ?? string.Empty;
        if (lookupByUserIdPrefix == null || !IsMintedAccountPlaceholder(label))
            return label;
        // Only the hex part goes to the lookup; for "user-0a1b2c3d" that is "0a1b2c3d".
        var byPrefix = lookupByUserIdPrefix(label[MintedPlaceholderPrefix.Length..]);
        return string.IsNullOrWhiteSpace(byPrefix) ? label : byPrefix.Trim();
    }

    internal static bool IsMintedAccountPlaceholder(string label)
    {
        // The length must be exactly 13 (5 + 8); upper-case hex is rejected.
        if (label.Length != MintedPlaceholderPrefix.Length + MintedPlaceholderHexLength) return false;
        if (!label.StartsWith(MintedPlaceholderPrefix, StringComparison.Ordinal)) return false;
        for (int i = MintedPlaceholderPrefix.Length; i < label.Length; i++)
        {
            var c = label[i];
            bool isHexDigit = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
            if (!isHexDigit) return false;
        }
        return true;
    }
}
