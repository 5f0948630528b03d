/*
 * Immutable records with value-based equality that carry identifiers, string fields and optional
 * codes or candidate lists between services as plain data.
 */
namespace VellaTor.Launcher.Cross.Services;

internal sealed record MacReplacementSignInAttempt(Guid Id, string SourceSha256, string EmailSha256, string ConsentSha256);
internal sealed record MacReplacementExpiredInvite(MacReplacementInvite Invite, string UnusedExpiryProofSha256);
/// <summary>
/// Both intended values stay null unless the caller passes them explicitly.
/// </summary>
internal sealed record MacReplacementCredential(string SourceSha256, string Phase, string? IntendedSha256 = null, string? IntendedSession = null);
internal sealed record MacReplacementProgress(string State, string PairingCode, string? GrantCode = null, IReadOnlyList<OwnDeviceKeySourceCandidate>? SourceCandidates = null);
