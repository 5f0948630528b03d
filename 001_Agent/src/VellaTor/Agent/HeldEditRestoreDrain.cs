using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Decides, for a failed or set-aside held-edit restore, what the user is told and whether the
/// completion slot gets an answer.
/// </summary>
internal static class HeldEditRestoreDrain
{
    /// <summary>
    /// Returned as the detail when the set-aside succeeded but the follow-up request could not be
    /// written, so the outcome turns Failed.
    /// </summary>
    internal const string QueueWriteFailed =
        "the local version is under Recover deleted files, but the download of the shared version could not be queued; choose Restore here again";

    /// <summary>
    /// True when a restore failure must raise the generic held-edit notice.
    /// The one exclusion is the "nothing synced here" outcome, which is already
    /// the precise reason to keep the edit: naming it again as a generic
    /// "didn't restore" notice is just noise.
    /// </summary>
    internal static bool ShouldCaptureGenericNotice(
        PreservedLocalOutcome outcome,
        string detail,
        bool heldEditRequest)
        => outcome == PreservedLocalOutcome.Failed &&
            !string.Equals(
                detail,
                "nothing-synced-here",
                StringComparison.Ordinal);

    /// <summary>
    /// Any result other than Resolved with "local-version-set-aside" is passed through unchanged;
    /// only that exact pair queues the download.
    /// </summary>
    internal static async Task<(PreservedLocalOutcome outcome, string detail)> RunFirstPassAsync(
        AuthorizationMutationQuarantineStore quarantine,
        AuthorizationQuarantineEntry hold,
        PreservedLocalRequest request,
        string serviceRoot,
        string folderRoot,
        Func<string, LocalStateEntry?> getState,
        VellaTor.Core.Trash.LocalTrashStore trash,
        bool outboundSuppressed,
        CancellationToken cancellationToken)
    {
        var (outcome, detail) = await HeldEditRestore.SetAsideAsync(
            quarantine, hold, folderRoot, getState, trash, outboundSuppressed,
            request.HoldKind, request.HoldFingerprint, cancellationToken);
        if (outcome != PreservedLocalOutcome.Resolved ||
            detail != "local-version-set-aside")
        {
            return (outcome, detail);
        }

        // The live copy is now under Recover deleted files. A fresh request
        // (without the hold's identity, which is spent) asks for the shared
        // version to be downloaded. Nothing here downloads the bytes itself:
        // the detail stays honest about that.
        var follow = request with
        {
            HoldKind = null,
            HoldFingerprint = null,
        };
        // A failed write leaves the local copy already set aside, so the outcome is downgraded to
        // Failed with a detail telling the user to retry.
        return PreservedLocalRequestQueue.TryWriteRequest(serviceRoot, follow)
            ? (outcome, "restore-queued")
            : (PreservedLocalOutcome.Failed, QueueWriteFailed);
    }

    /// <summary>
    /// The restore state machine's release point. It answers the request only
    /// when THIS pass owns completion: a failure that happened before any
    /// sibling adopted the completion slot. A failure after adoption (the
    /// through-read notice) is the completion owner's to report; answering here
    /// too would overwrite its right answer with a premature failure.
    /// </summary>
    internal static void AnswerCompletionOnFailure(
        string serviceRoot,
        PreservedLocalRequest request,
        PreservedLocalOutcome outcome,
        string detail)
    {
        // Only RestoreOriginal requests get a completion answer; a queued restore or an Accepted
        // outcome leaves the slot for the later pass.
        if (PreservedLocalResolution.TryParseAction(request.Action, out var action) &&
            action == PreservedLocalAction.RestoreOriginal &&
            !string.Equals(detail, HeldEditRestore.RestoreQueued, StringComparison.Ordinal) &&
            outcome != PreservedLocalOutcome.Accepted)
        {
            // Writes only when no result exists yet, so an answer already given by the completion
            // owner is never replaced.
            PreservedLocalRequestQueue.TryWriteResultIfAbsent(
                serviceRoot,
                new PreservedLocalResult(
                    PreservedLocalRequestQueue.RestoreCompletionId(request.RequestId),
                    outcome.ToString(),
                    detail));
        }
    }
}
