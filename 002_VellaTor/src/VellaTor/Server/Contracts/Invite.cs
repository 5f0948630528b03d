namespace VellaTor.Server.Contracts;

/// <summary>
/// JoiningDeviceId is optional here and defaults to null when the request omits it.
/// </summary>
internal sealed record ResolveInviteRequest(
	string InviteId,
	string InviteSecret,
	string? JoiningDeviceId = null);

internal sealed record ResolveInviteCodeRequest(string Code);

internal sealed record RevokeInviteRequest(string Reason);

internal sealed record ConsumeInviteRequest(
	string InviteId,
	string InviteSecret,
	string JoiningDeviceId,
	string JoiningDeviceName,
	string JoiningPlatform,
	string JoiningPublicKey,
	string? JoiningUserId = null,
	string? Code = null,
	string? JoiningE2ePublicKey = null,
	string? ExpectScope = null)
{
	/// <summary>
	/// True only when all four joining-device identity fields hold non-whitespace text; the
	/// optional fields play no part. Empty or whitespace-only strings count as missing.
	/// </summary>
	public bool HasJoiningDeviceFields() =>
		!string.IsNullOrWhiteSpace(JoiningDeviceId) &&
		!string.IsNullOrWhiteSpace(JoiningDeviceName) &&
		!string.IsNullOrWhiteSpace(JoiningPlatform) &&
		!string.IsNullOrWhiteSpace(JoiningPublicKey);

	// Some, but not all four, of the joining device's identity fields are set.
	public bool HasPartialJoiningDeviceFields() =>
		!HasJoiningDeviceFields() &&
		(!string.IsNullOrWhiteSpace(JoiningDeviceId) ||
		 !string.IsNullOrWhiteSpace(JoiningDeviceName) ||
		 !string.IsNullOrWhiteSpace(JoiningPlatform) ||
		 !string.IsNullOrWhiteSpace(JoiningPublicKey));
}
