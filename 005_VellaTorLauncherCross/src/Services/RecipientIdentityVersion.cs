namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A recipient's identity as the server commits to it: the identity public key, the security
/// commitment version it stands at, and when the user last changed it (Unix ms).
/// </summary>
internal sealed record RecipientIdentityVersion(
    string UserId,
    string IdentityPublicKey,
    long SecurityCommitmentVersion,
    long UserLastChangeUnixMs)
{
    /// <summary>The recipient, under the name receipts use.</summary>
    public string RecipientUserId => UserId;
}
