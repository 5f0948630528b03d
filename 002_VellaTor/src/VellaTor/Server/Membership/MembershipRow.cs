namespace VellaTor.Server.Membership;

/// <summary>Minimal view of a <c>folder_members</c> row used by folder membership merge rules.</summary>
/// <param name="Role">Stored role (<c>owner</c> / <c>admin</c> / <c>member</c>).</param>
/// <param name="Status">Stored status.</param>
/// <param name="Removed">True when <c>removed_at_utc</c> is set (tombstone row).</param>
/// <param name="InvitationExpiresAtUtc">Invitation expiry ISO text when present.</param>
/// <param name="InvitationIdempotencyKey">Idempotency key of the invitation that minted this row.</param>
/// <param name="InvitedByUserId">User id of the inviter, or empty when unknown.</param>
/// <param name="IssuedByUserId">
/// User id that performed the membership write on the caller's behalf, or null when none.
/// </param>
internal sealed record MembershipRow(
    string Role,
    string Status,
    bool Removed,
    string InvitationExpiresAtUtc,
    string InvitationIdempotencyKey,
    string InvitedByUserId,
    string? IssuedByUserId = null);
