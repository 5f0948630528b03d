using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One approved device-key replacement as the recovery flow persists it: the operation, its
/// phase, the binding it replaces the key for, the candidate key pair, the digest of the
/// server's grant proof, and the custody fence it started from and the generation it targets.
/// </summary>
internal sealed record MacOwnKeyReplacementRecord(
    Guid OperationId,
    string Phase,
    MacOwnKeyBinding Binding,
    string CandidatePublicKey,
    string CandidatePrivateKey,
    string GrantProofSha256,
    ProfileFenceSnapshot BeforeFence,
    string? DestinationGeneration)
{
    /// <summary>The account sign-in this replacement carries, when it needed one; null otherwise.</summary>
    public MacOwnKeyReplacementCredential? Credential { get; init; }
}
