/*
 * Holds the outcome of an update check as an immutable record, covering version details, store
 * availability, download artifact facts and install rules.
 */
namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Every parameter has a default, so a payload can be built from any subset of values; unset flags
/// read false, unset text and size read null, and SchemaVersion reads 1.
/// </summary>
internal sealed record UpdateCheckPayload(
    bool UpdateAvailable = false,
    string? LatestVersion = null,
    string? CurrentVersion = null,
    string? DownloadUrl = null,
    string? RecoveryUrl = null,
    string? ReleaseNotes = null,
    bool Mandatory = false,
    bool MicrosoftStoreAvailable = false,
    string? MicrosoftStoreVersion = null,
    string? MicrosoftStoreUrl = null,
    bool MicrosoftStorePreferred = false,
    int SchemaVersion = 1,
    string? ProductId = null,
    string? Channel = null,
    string? TargetVersion = null,
    string? PlatformRid = null,
    string? InstallKind = null,
    bool AutomaticInstallAllowed = false,
    string? InstallPageUrl = null,
    string? ArtifactUrl = null,
    string? ArtifactFileName = null,
    string? ArtifactSha256 = null,
    long? ArtifactSizeBytes = null,
    string? SignaturePolicy = null,
    string? SourceCommit = null,
    string? BuildVersion = null,
    string? MinimumSelfUpdateVersion = null
);
