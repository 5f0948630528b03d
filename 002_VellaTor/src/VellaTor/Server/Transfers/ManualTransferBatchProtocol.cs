namespace VellaTor.Server.Transfers;

// Request-field rules of the own-device batch protocol.

internal static class ManualTransferBatchProtocol
{
    /// <summary>
    /// A client-supplied id, trimmed; null when it is missing, blank, longer than
    /// <paramref name="maxLength"/> or contains control characters, so callers refuse it.
    /// </summary>
    internal static string? NormalizeId(string? value, int maxLength)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > maxLength || trimmed.Any(char.IsControl))
            return null;
        return trimmed;
    }
}
