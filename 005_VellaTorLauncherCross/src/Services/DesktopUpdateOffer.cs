/*
 * Turns an update-check payload into an immutable offer and decides whether that offer may be
 * installed automatically. FromPayload normalizes the payload: it trims strings, turns nulls into
 * empty strings, lowercases the hash and commit, and blanks the platform or install kind when they
 * disagree with what the caller requested. CanInstall then requires every gate check to pass over
 * those normalized fields, so a blanked platform or install kind makes it false. Store offers are
 * never installable through this path.
 */
namespace VellaTor.Launcher.Cross.Services;

public sealed record DesktopUpdateOffer(
    int SchemaVersion,
    string ProductId,
    string Channel,
    string CurrentVersion,
    string TargetVersion,
    string PlatformRid,
    string InstallKind,
    string DownloadUrl,
    string RecoveryUrl,
    string InstallPageUrl,
    string ArtifactUrl,
    string ArtifactFileName,
    string ArtifactSha256,
    long ArtifactSizeBytes,
    string SourceCommit,
    string BuildVersion,
    string SignaturePolicy,
    bool UpdateAvailable,
    bool Mandatory,
    string ReleaseNotes,
    string StoreProductUri,
    string MinimumSelfUpdateVersion)
{
    /// <summary>
    /// Set through an initializer rather than the constructor; it defaults to false when the
    /// initializer omits it.
    /// </summary>
    public bool AutomaticInstallAllowed { get; init; }

    public bool IsStoreOffer =>
        string.Equals(InstallKind, "windows-store", StringComparison.Ordinal);

    /// <summary>
    /// The size must be positive and the hash exactly 64 hex characters. The hash check expects
    /// FromPayload to have lowercased it already.
    /// </summary>
    public bool HasIntegrityMetadata =>
        ArtifactSizeBytes > 0 &&
        IsSha256(ArtifactSha256) &&
        !string.IsNullOrWhiteSpace(ArtifactFileName) &&
        !string.IsNullOrWhiteSpace(ArtifactUrl);

    /// <summary>
    /// The checks run left to right and stop at the first false one. BuildVersion must equal
    /// TargetVersion exactly, so "1.2.0" against "1.2" fails.
    /// </summary>
    public bool CanInstall =>
        UpdateAvailable &&
        AutomaticInstallAllowed &&
        SchemaVersion >= 2 &&
        string.Equals(ProductId, "vellator", StringComparison.Ordinal) &&
        !IsStoreOffer &&
        IsSupportedSelection(PlatformRid, InstallKind) &&
        IsArtifactCompatibleWithInstallKind(InstallKind, ArtifactFileName) &&
        HasIntegrityMetadata &&
        IsApprovedArtifactUrl(ArtifactUrl, ArtifactFileName) &&
        IsVersionUpgrade(CurrentVersion, TargetVersion) &&
        IsCommit(SourceCommit) &&
        string.Equals(BuildVersion, TargetVersion, StringComparison.Ordinal) &&
        !string.IsNullOrWhiteSpace(SignaturePolicy);

    internal static DesktopUpdateOffer FromPayload(
        UpdateCheckPayload payload,
        string requestedPlatform,
        string currentVersion,
        string? requestedInstallKind = null)
    {
        var trimmedRequestedPlatform = requestedPlatform.Trim();
        var payloadPlatformRid = payload.PlatformRid?.Trim();
        // The requested platform's casing wins. For example, payload "WIN-X64" with requested "
        // win-x64 " gives "win-x64". Payload "osx-x64" with requested "win-x64" gives an empty
        // string, which IsSupportedSelection later rejects.
        var platformRid = string.IsNullOrWhiteSpace(payloadPlatformRid)
            ? trimmedRequestedPlatform
            : string.Equals(payloadPlatformRid, trimmedRequestedPlatform, StringComparison.OrdinalIgnoreCase)
                ? trimmedRequestedPlatform
                : string.Empty;
        // TargetVersion is preferred, and LatestVersion is used only when TargetVersion is null or
        // whitespace.
        var targetVersion = FirstNonEmpty(payload.TargetVersion, payload.LatestVersion);
        var payloadInstallKind = payload.InstallKind?.Trim() ?? string.Empty;
        // With no requested kind, the payload's kind is kept as sent. A case-insensitive match
        // also keeps the payload's casing, and the later switches compare case-sensitively. A
        // mismatch yields an empty string.
        var installKind = string.IsNullOrWhiteSpace(requestedInstallKind) ||
            string.Equals(payloadInstallKind, requestedInstallKind.Trim(), StringComparison.OrdinalIgnoreCase)
            ? payloadInstallKind
            : string.Empty;
        return new DesktopUpdateOffer(
            payload.SchemaVersion,
            payload.ProductId?.Trim() ?? string.Empty,
            payload.Channel?.Trim() ?? string.Empty,
            currentVersion.Trim(),
            targetVersion,
            platformRid,
            installKind,
            payload.DownloadUrl?.Trim() ?? string.Empty,
            payload.RecoveryUrl?.Trim() ?? string.Empty,
            payload.InstallPageUrl?.Trim() ?? string.Empty,
            payload.ArtifactUrl?.Trim() ?? string.Empty,
            payload.ArtifactFileName?.Trim() ?? string.Empty,
            payload.ArtifactSha256?.Trim().ToLowerInvariant() ?? string.Empty,
            payload.ArtifactSizeBytes ?? 0,
            payload.SourceCommit?.Trim().ToLowerInvariant() ?? string.Empty,
            payload.BuildVersion?.Trim() ?? string.Empty,
            payload.SignaturePolicy?.Trim() ?? string.Empty,
            payload.UpdateAvailable,
            payload.Mandatory,
            payload.ReleaseNotes?.Trim() ?? string.Empty,
            payload.MicrosoftStoreUrl?.Trim() ?? string.Empty,
            payload.MinimumSelfUpdateVersion?.Trim() ?? string.Empty)
        {
            AutomaticInstallAllowed = payload.AutomaticInstallAllowed,
        };
    }

    /// <summary>
    /// Only exact, case-sensitive pairs match. "windows-store" passes here, but CanInstall still
    /// rejects it through IsStoreOffer and the artifact check.
    /// </summary>
    internal static bool IsSupportedSelection(string platform, string installKind) => (platform, installKind) switch
    {
        ("osx-arm64", "mac-dmg") => true,
        ("osx-x64", "mac-dmg") => true,
        ("win-x64", "windows-inno") => true,
        ("win-x64", "windows-store") => true,
        ("linux-x64", "linux-portable") => true,
        ("linux-x64", "linux-deb") => true,
        ("linux-arm64", "linux-portable") => true,
        ("linux-arm64", "linux-deb") => true,
        _ => false,
    };

    private static string FirstNonEmpty(string? preferred, string? fallback)
    {
        if (!string.IsNullOrWhiteSpace(preferred))
        {
            return preferred.Trim();
        }
        return fallback?.Trim() ?? string.Empty;
    }

    private static bool IsVersionUpgrade(string current, string target)
    {
        if (!TryParseVersion(current, out var currentVersion)
            || !TryParseVersion(target, out var targetVersion))
        {
            return false;
        }

        // Prerelease text is stripped before the comparison, so "1.4.2-beta" against "1.4.2"
        // compares as equal and is not an upgrade.
        return targetVersion > currentVersion;
    }

    private static bool TryParseVersion(string value, out Version version)
    {
        version = new Version(0, 0, 0);
        var trimmed = value.Trim();
        // Everything from the first '-' or '+' is dropped, so "1.4.2-beta+7" becomes "1.4.2".
        var metadataIndex = trimmed.IndexOfAny(['-', '+']);
        if (metadataIndex >= 0)
        {
            trimmed = trimmed[..metadataIndex];
        }

        // A two-part string such as "1.4" parses with Build -1 and is rejected, so at least three
        // components are required.
        if (!Version.TryParse(trimmed, out var parsed) || parsed.Build < 0)
        {
            return false;
        }

        version = parsed;
        return true;
    }

    /// <summary>
    /// Uppercase hex would also pass this check, but FromPayload has already lowercased the value.
    /// </summary>
    private static bool IsSha256(string value) =>
        value.Length == 64 && value.All(char.IsAsciiHexDigit);

    private static bool IsCommit(string value) =>
        value.Length == 40 && value.All(char.IsAsciiHexDigit);

    private static bool IsApprovedArtifactUrl(string value, string fileName)
    {
        // The URL must use HTTPS on port 443, carry no user info or fragment, and point at one of
        // the two listed hosts. An explicit other port fails.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || uri.Port != 443
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Fragment)
            || uri.Host is not ("vellator.example" or "download.mirror.example"))
        {
            return false;
        }

        // Only the unescaped last path segment is compared, case-sensitively. For example,
        // ".../VellaTor%20Setup.exe" becomes "VellaTor Setup.exe" and must equal ArtifactFileName
        // exactly.
        var urlFileName = Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath));
        return string.Equals(urlFileName, fileName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Any kind not listed, including "windows-store", yields false. The Linux portable kind needs
    /// the full ".tar.gz" suffix.
    /// </summary>
    private static bool IsArtifactCompatibleWithInstallKind(string installKind, string fileName) => installKind switch
    {
        "mac-dmg" => fileName.EndsWith(".dmg", StringComparison.OrdinalIgnoreCase),
        "windows-inno" => fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase),
        "linux-portable" => fileName.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase),
        "linux-deb" => fileName.EndsWith(".deb", StringComparison.OrdinalIgnoreCase),
        _ => false,
    };
}
