namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Decisions for turning an accepted pending membership into a materialised folder: whether a destination
/// must still be chosen, and which message explains a stop or a refused acceptance.
/// </summary>
internal static class PendingMembershipActivationPolicy
{
    /// <summary>
    /// Whether the user must choose where the folder goes: true when there is no staging record or it
    /// carries no local path yet.
    /// </summary>
    internal static bool NeedsDestination(PendingFolderStagingRecord staging)
        => staging == null || string.IsNullOrWhiteSpace(staging.LocalPath);

    /// <summary>
    /// Which message to surface when materialisation stops before it finishes, given whether the relay had
    /// already accepted the first half.
    /// </summary>
    internal static string IncompleteActivationMessageKey(bool acceptedAtRelay)
        => acceptedAtRelay ? "Main_JoinedPendingAccept" : "Main_FolderActivationIncomplete";

    /// <summary>
    /// The explanation for a refused membership acceptance. Folds <c>null</c> for a refusal with nothing
    /// specific to say - the caller then shows the generic accept failure.
    /// </summary>
    internal static string? AcceptFailureMessageKey(InviteFailureReason reason) => reason switch
    {
        InviteFailureReason.InviteExpired => "Main_MembershipInvitationExpired",
        InviteFailureReason.FolderNotFound => "Main_InviteNotFound",
        _ => null
    };
}
