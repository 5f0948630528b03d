/*
 * Holds what is persisted for one in-progress device join: relay endpoint, request and poll
 * credentials, target folder, and cancellation flags.
 */
namespace VellaTor.Launcher.Cross.Services;

public sealed record PendingJoinRecord(
    string ServerUrl,
    string JoinRequestId,
    string PollToken,
    string FolderId,
    string JoinFolderInput,
    string WrapSecret,
    string JoiningDeviceName,
    DateTimeOffset CreatedAtUtc,
    bool CancellationRequested = false,
    bool CancellationApprovalWon = false,
    bool OldDeviceMayNeedRemoval = false);
