namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// This device's record that it saw <see cref="RecipientUserId"/> with this identity key at this
/// security state version; a later commitment version makes it stale.
/// </summary>
internal sealed record RecipientIdentityReceipt(
    string RecipientUserId,
    string IdentityPublicKey,
    long SecurityStateVersion,
    long UserLastChangeUnixMs);
