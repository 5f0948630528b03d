namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The shares this device still owes visibility for, captured from settings together with the
/// account they belong to. Start-over reads its shares only when <see cref="Identity"/> names the
/// same owner as the account being started over, so one account's shares never reach another's.
/// </summary>
internal sealed record VisibilityOwedSnapshot(
    VisibilityOwedSnapshot.OwnerIdentity Identity,
    IReadOnlyList<VisibilityOwedSnapshot.OwedShare> Shares)
{
    /// <summary>The account the snapshot was taken for.</summary>
    internal sealed record OwnerIdentity(string AccountId);

    /// <summary>One owed share: its folder id, and the local path and display name when known.</summary>
    internal sealed record OwedShare(string FolderId, string? Path, string? DisplayName);
}
