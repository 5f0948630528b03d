namespace VellaTor.Agent;

/// <summary>
/// What a download's target looked like when the download began: whether it existed, the
/// uppercase hex SHA-256 of its content, and the identity of the sync root it was reached through.
/// The commit compares the target against this snapshot, so a local change made while the
/// download ran is never overwritten. The optional hooks re-check profile and restore
/// authorization immediately before each native mutation.
/// </summary>
internal sealed record DownloadTargetSnapshot(
    bool Exists,
    string? ContentHash,
    string FolderRoot,
    string RelativePath,
    string RootIdentity)
{
    /// <summary>Profile rules the rooted walk enforces for this target; null applies none.</summary>
    public InboundProfileMutationPolicy? ProfileMutationPolicy { get; init; }

    /// <summary>Checks the (root, parent) identities the mutation is about to write through.</summary>
    public Action<RootedPathIdentity>? RequireProfileTargetAuthorization { get; init; }

    /// <summary>Checks the candidate content, read through the held staging handle.</summary>
    public Action<Stream>? RequireProfileCandidateAuthorization { get; init; }

    /// <summary>Set for a restore: re-checks that the restore is still authorized.</summary>
    public Action? RequireRestoreAuthorization { get; init; }
}
