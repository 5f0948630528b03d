namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// An invite to replace a Mac's device key, kept as the other replacement records are: its id,
/// the SHA-256 of the invite secret (never the secret itself) and when it stops being valid.
/// </summary>
internal sealed record MacReplacementInvite(Guid Id, string InviteSha256, DateTimeOffset ExpiresAtUtc);
