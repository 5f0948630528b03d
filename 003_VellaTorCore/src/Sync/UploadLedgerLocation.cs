namespace VellaTor.Core.Sync;

/// <summary>
/// Where the device-wide upload ledger lives. Every agent of one user shares it so their uploads
/// share one budget; the launcher may point its agents at another root through
/// <see cref="OverrideVariable"/> (for example a separate profile).
/// </summary>
public static class UploadLedgerLocation
{
    public const string OverrideVariable = "VELLATOR_UPLOAD_LEDGER_DIR";
    private const string LedgerDirectoryName = "upload-ledger";

    /// <summary>The shared VellaTor application-data folder that holds the ledger by default.</summary>
    public static string DefaultRoot()
    {
        string appData;
        if (OperatingSystem.IsMacOS())
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            appData = Path.Combine(home, "Library", "Application Support");
        }
        else
        {
            appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }
        if (string.IsNullOrWhiteSpace(appData))
            throw new DirectoryNotFoundException("The shared VellaTor app-data directory is unavailable.");
        return Path.Combine(appData, "VellaTor");
    }

    /// <summary>The ledger directory in effect for this process: under the override root when valid, else under the default root.</summary>
    public static string Directory() =>
        DirectoryUnder(ValidOverride(Environment.GetEnvironmentVariable(OverrideVariable)) ?? DefaultRoot());

    /// <summary>The ledger directory under <paramref name="root"/>.</summary>
    public static string DirectoryUnder(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        return Path.Combine(Path.GetFullPath(root), LedgerDirectoryName);
    }

    /// <summary>
    /// The override root as a full path, or null when <paramref name="value"/> is blank, relative or
    /// not a valid path (a relative root would move with the working directory and split the ledger).
    /// </summary>
    public static string? ValidOverride(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        if (trimmed.IndexOf('\0') >= 0 || !Path.IsPathFullyQualified(trimmed)) return null;
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(trimmed));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
