namespace VellaTor.Core.Accounts;

/// <summary>Server enforcement for user-chosen names (device name, service label).</summary>
public static class DisplayNameLimits
{
    public const int MaxLength = 50;
    public const int MinDeviceNameLength = 2;

    /// <summary>
    /// Null counts as empty, and surrounding spaces are not counted toward the limit.
    /// </summary>
    public static bool IsWithinMaxLength(string? value) =>
        (value ?? string.Empty).Trim().Length <= MaxLength;
}
