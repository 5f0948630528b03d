/*
 * Serves release manifests kept as one JSON file per version in a releases directory, where
 * latest.json names the current version. ReleaseCatalog reads that pointer, loads the version's
 * file and hands it to ReleaseManifestValidator with the optional facts file and today's UTC date,
 * then checks the result against legacy environment variables. Every public read holds one lock. A
 * successful latest load is cached and served again when later loads fail. The records describe
 * each platform's artifacts, and SelectArtifact picks one by install kind.
 */
using System.Text;
using System.Text.Json;

namespace VellaTor.Server;

public sealed record ReleaseCompatibility(string MinimumClientVersion, int ProtocolMinimum, int ProtocolMaximum, bool Mandatory);
public sealed record ReleaseSource(string GitCommit, string BuildVersion);
public sealed record ReleasePlatform(string Id, string Status, ReleaseArtifact Artifact) {
    public IReadOnlyList<ReleaseArtifact> Artifacts { get; init; } = Array.Empty<ReleaseArtifact>();

    /// <summary>
    /// A null or blank kind returns the default Artifact. Otherwise the trimmed kind is matched
    /// case-insensitively, first against Artifacts in order and then against Artifact itself, so
    /// "MSI" matches an InstallKind of "msi". With no match the result is null.
    /// </summary>
    public ReleaseArtifact? SelectArtifact(string? installKind) {
        var requested = installKind?.Trim();
        if (string.IsNullOrWhiteSpace(requested))
            return Artifact;

        var selected = Artifacts.FirstOrDefault(item =>
            string.Equals(item.InstallKind, requested, StringComparison.OrdinalIgnoreCase))
            ?? (Artifact is not null && string.Equals(Artifact.InstallKind, requested, StringComparison.OrdinalIgnoreCase) ? Artifact : null);
        return selected;
    }
}
public sealed record ReleaseArtifact(string FileName, string Url, string Sha256, long SizeBytes) {
    public string InstallKind { get; init; }
    public string SignaturePolicy { get; init; }
}
public sealed record ReleaseEvidence(string Label, string Url);
public sealed record ReleaseApproval(string Status, string Reviewer, string ApprovedAt);

public sealed class ReleaseCatalog
{
    private readonly string _releasesDirectory;
    private readonly string? _factsPath;
    /// <summary>
    /// Set only after a latest load passes every check, and never cleared afterwards.
    /// </summary>
    private ReleaseManifest? _lastKnownGood;
    /// <summary>
    /// Holds the message from the most recent failed TryGetLatest and is reset on its next success.
    /// TryGetVersion and GetPublishedHistory never touch it.
    /// </summary>
    private string? _lastError;
    private readonly object _gate = new();

    public ReleaseCatalog(string storageRoot)
    {
        // A blank or whitespace-only value falls back to storageRoot/releases.
        var configured = Environment.GetEnvironmentVariable("VELLATOR_RELEASES_DIR")?.Trim();
        _releasesDirectory = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(storageRoot, "releases")
            : configured;
        // May be null or empty. It is passed unchanged to ReadApprovedFacts on every load.
        _factsPath = Environment.GetEnvironmentVariable("VELLATOR_PRODUCT_FACTS_FILE")?.Trim();
    }

    /// <summary>
    /// If loading fails after an earlier success, this still returns true with the cached manifest
    /// and a null error. The cause is then only visible through LastLoadError.
    /// </summary>
    public bool TryGetLatest(out ReleaseManifest? manifest, out string? error)
    {
        lock (_gate)
        {
            try
            {
                var pointerPath = Path.Combine(_releasesDirectory, "latest.json");
                var pointerText = File.ReadAllText(pointerPath, Encoding.UTF8);
                var version = ReleaseManifestValidator.ReadLatestPointer(pointerText);
                var loaded = LoadVersion(version, requireApproval: true);
                // This runs before the cache is updated, so an environment mismatch leaves the
                // previous good manifest in place.
                ValidateMigrationEnvironment(loaded);
                _lastKnownGood = loaded;
                _lastError = null;
                manifest = loaded;
                error = null;
                return true;
            }
            catch (Exception error1)
            {
                _lastError = error1.Message;
                if (_lastKnownGood is not null)
                {
                    manifest = _lastKnownGood;
                    error = null;
                    return true;
                }

                manifest = null;
                error = "Release information is temporarily unavailable.";
                return false;
            }
        }
    }

    /// <summary>
    /// Any exception becomes false. Neither the cache nor LastLoadError changes.
    /// </summary>
    public bool TryGetVersion(string version, out ReleaseManifest? manifest)
    {
        lock (_gate)
        {
            try
            {
                manifest = LoadVersion(version, requireApproval: true);
                return true;
            }
            catch
            {
                manifest = null;
                return false;
            }
        }
    }

    /// <summary>
    /// Files that fail to load or lack approval are silently dropped. Results sort newest first by
    /// ordinal string comparison of DatePublished, with ties broken by Version. A missing directory
    /// yields an empty list.
    /// </summary>
    public IReadOnlyList<ReleaseManifest> GetPublishedHistory()
    {
        lock (_gate)
        {
            if (!Directory.Exists(_releasesDirectory))
                return Array.Empty<ReleaseManifest>();

            return Directory.EnumerateFiles(_releasesDirectory, "*.json", SearchOption.TopDirectoryOnly)
                .Where(path => !string.Equals(Path.GetFileName(path), "latest.json", StringComparison.Ordinal))
                .Select(path =>
                {
                    try
                    {
                        // The file name without its extension is taken as the version. Names that
                        // fail IsVersion throw here and are dropped.
                        return LoadVersion(Path.GetFileNameWithoutExtension(path), requireApproval: true);
                    }
                    catch
                    {
                        return null;
                    }
                })
                .Where(manifest => manifest is not null)
                .Cast<ReleaseManifest>()
                .OrderByDescending(manifest => manifest.DatePublished, StringComparer.Ordinal)
                .ThenByDescending(manifest => manifest.Version, StringComparer.Ordinal)
                .ToArray();
        }
    }

    public string? LastLoadError => _lastError;

    private ReleaseManifest LoadVersion(string version, bool requireApproval)
    {
        // The version is checked before it becomes part of the file path.
        if (!ReleaseManifestValidator.IsVersion(version))
            throw new InvalidDataException("The release version is invalid.");

        var path = Path.Combine(_releasesDirectory, version + ".json");
        var text = File.ReadAllText(path, Encoding.UTF8);
        // Facts are reread on each call, and the UTC date is taken fresh, so the same file can
        // pass or fail depending on the day.
        var facts = ReleaseManifestValidator.ReadApprovedFacts(_factsPath);
        return ReleaseManifestValidator.Parse(
            text,
            version,
            requireApproval,
            facts,
            DateOnly.FromDateTime(DateTime.UtcNow));
    }

    /// <summary>
    /// Each legacy variable is checked only when set and non-blank. Its trimmed value must equal
    /// the matching manifest field exactly (ordinal), or the load throws.
    /// </summary>
    private static void ValidateMigrationEnvironment(ReleaseManifest manifest)
    {
        var legacyVersion = Environment.GetEnvironmentVariable("VELLATOR_LATEST_VERSION");
        if (!string.IsNullOrWhiteSpace(legacyVersion) &&
            !string.Equals(legacyVersion.Trim(), manifest.Version, StringComparison.Ordinal))
        {
            throw new InvalidDataException("VELLATOR_LATEST_VERSION does not match the selected release manifest.");
        }

        var legacyNotes = Environment.GetEnvironmentVariable("VELLATOR_RELEASE_NOTES");
        if (!string.IsNullOrWhiteSpace(legacyNotes) &&
            !string.Equals(legacyNotes.Trim(), manifest.ReleaseNotes, StringComparison.Ordinal))
        {
            throw new InvalidDataException("VELLATOR_RELEASE_NOTES does not match the selected release manifest.");
        }

        var legacyDate = Environment.GetEnvironmentVariable("VELLATOR_RELEASE_DATE");
        if (!string.IsNullOrWhiteSpace(legacyDate) &&
            !string.Equals(legacyDate.Trim(), manifest.DatePublished, StringComparison.Ordinal))
        {
            throw new InvalidDataException("VELLATOR_RELEASE_DATE does not match the selected release manifest.");
        }
    }
}
