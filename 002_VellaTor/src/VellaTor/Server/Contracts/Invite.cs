/*
 * Invite request records: resolve by id and secret, or by code; revoke with a reason.
 */
namespace VellaTor.Server.Contracts;

/// <summary>
/// JoiningDeviceId may be omitted; it defaults to null.
/// </summary>
internal sealed record ResolveInviteRequest(
	string InviteId,
	string InviteSecret,
	string? JoiningDeviceId = null);

internal sealed record ResolveInviteCodeRequest(string Code);

internal sealed record RevokeInviteRequest(string Reason);
