namespace VellaTor.Core;

/// <summary>
/// The account an account-level operation runs for: its owner id, the user id the session uses
/// (the owner id, or a stand-in when none was stored) and the account e-mail. PulsedAtUtc is set
/// once the relay confirmed the session after the operation.
/// </summary>
public sealed record AccountSession(string OwnerUserId, string UserId, string? Email)
{
    public DateTimeOffset? PulsedAtUtc { get; init; }
}
