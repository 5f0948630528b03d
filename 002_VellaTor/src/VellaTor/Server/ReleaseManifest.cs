/*
 * Describes a published release with its notes, compatibility, source, platforms, evidence and
 * approval. It defaults the product id, and it builds its notes text through the manifest
 * validator.
 */
namespace VellaTor.Server;

public sealed record ReleaseManifest(
    int SchemaVersion,
    string Version,
    string Channel,
    string DatePublished,
    string DateModified,
    string Summary,
    IReadOnlyList<ReleaseHighlight> Highlights,
    IReadOnlyList<string> Fixes,
    IReadOnlyList<string> KnownIssues,
    ReleaseCompatibility Compatibility,
    ReleaseSource Source,
    IReadOnlyList<string> SecurityClaims,
    IReadOnlyList<ReleasePlatform> Platforms,
    IReadOnlyList<ReleaseEvidence> Evidence,
    IReadOnlyList<string>? Corrections,
    ReleaseApproval Approval)
{
    public string ProductId { get; init; } = "vellator";
    public string? MinimumSelfUpdateVersion { get; init; }
    /// <summary>
    /// Computed on every read from the whole record, so changing any field through `with` changes
    /// the result.
    /// </summary>
    public string ReleaseNotes => ReleaseManifestValidator.ProjectNotes(this);
}

public sealed record ReleaseHighlight(
    string Title,
    string Description);
