/*
 * Settles an invite dialog's final result when it closes and decides whether to show the copied
 * toast.
 */
namespace VellaTor.Launcher.Cross;

internal static class InviteDialogResultPolicy
{
    /// <summary>
    /// An explicit close keeps copy and new-link results, turns a revoke into RevokedClosed, and
    /// treats anything else as Cancelled.
    /// </summary>
    public static InviteDialogResult CompleteExplicitClose(InviteDialogResult result) =>
        result == InviteDialogResult.InviteRevoked
            ? InviteDialogResult.RevokedClosed
            : (result is InviteDialogResult.LinkCopied or InviteDialogResult.LinkCopyFailed or InviteDialogResult.NewLinkRequested)
                ? result
                : InviteDialogResult.Cancelled;

    public static InviteDialogResult CompleteWindowClose(InviteDialogResult result) =>
        result == InviteDialogResult.InviteRevoked ? InviteDialogResult.RevokedClosed : result;

    /// <summary>
    /// A copy that succeeded earlier in the dialog still shows the toast, unless the result is a
    /// revoke or a failed copy.
    /// </summary>
    public static bool ShouldShowCopiedToast(
        InviteDialogResult result,
        bool copySucceededDuringDialog = false) =>
        result is not (InviteDialogResult.InviteRevoked or InviteDialogResult.RevokedClosed or InviteDialogResult.LinkCopyFailed)
        && (copySucceededDuringDialog || result == InviteDialogResult.LinkCopied);
}
