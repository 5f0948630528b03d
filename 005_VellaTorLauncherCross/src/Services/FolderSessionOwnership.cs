namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Decides how a folder's recorded owner relates to the account that is signing in.
/// </summary>
internal static class FolderSessionOwnership
{
    /// <summary>
    /// Prefer the server-approved identity and keep the pre-login fallback when that value is absent.
    /// </summary>
    public static string? ResolveAccountLinkIdentity(string? currentUserId, string? approvedUserId)
        => Normalize(approvedUserId) ?? Normalize(currentUserId);

    /// <summary>
    /// Decides what to do with a folder's recorded owner for the signed-in user. The same owner
    /// seeds; a different owner may only be rehomed when the folder is live for the incoming user.
    /// </summary>
    public static FolderSessionAction Decide(string? recordedOwnerUserId, string? incomingUserId, bool folderIsLiveForIncomingUser = false)
    {
        // Ids are trimmed, and blank ones count as absent. " u1 " and "u1" match, but the ordinal
        // comparison treats "U1" as a different owner.
        var recorded = Normalize(recordedOwnerUserId);
        var incoming = Normalize(incomingUserId);
        if (recorded is null)
        {
            // A folder with no recorded owner can only be claimed when it is already live for
            // the incoming user.
            return incoming is not null && folderIsLiveForIncomingUser
                ? FolderSessionAction.ClaimLegacy
                : FolderSessionAction.RejoinRequired;
        }
        // Even when the recorded owner is known, a blank incoming id cannot seed or rehome.
        if (incoming is null)
        {
            return FolderSessionAction.RejoinRequired;
        }
        // The same owner seeds whether or not the folder is live. The live flag only matters for
        // claiming or rehoming.
        if (string.Equals(recorded, incoming, StringComparison.Ordinal))
        {
            return FolderSessionAction.Seed;
        }

        // A different account can rehome an existing tree only when the folder is live for it.
        // Otherwise the bytes remain under their recorded owner.
        return folderIsLiveForIncomingUser
            ? FolderSessionAction.RehomeVerifiedMembership
            : FolderSessionAction.RejoinRequired;
    }

    private static string? Normalize(string? userId)
        => string.IsNullOrEmpty(userId = userId?.Trim()) ? null : userId;
}
