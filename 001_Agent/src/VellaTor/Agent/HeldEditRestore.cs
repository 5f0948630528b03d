using System.Security.Cryptography;
using VellaTor.Core.Sync;
using VellaTor.Core.Trash;

namespace VellaTor.Agent;

/// <summary>
/// "Restore" on a held local edit (a content change this device made while it could not share):
/// the edited local copy is set aside under Recover deleted files, its hold is cleared, and the
/// caller then asks for the shared version (<see cref="HeldEditRestoreDrain" />). Nothing is
/// removed unless it is first kept in the trash, and only the exact edit the request names.
/// </summary>
internal static class HeldEditRestore
{
    internal const string RestoreQueued = HeldRemovalRestore.RestoreQueued;
    internal const string LocalVersionSetAside = "local-version-set-aside";
    internal const string HoldChanged = "hold-changed";
    internal const string NotAHeldEdit = "not-a-held-edit";
    internal const string LocalVersionChanged = "local-version-changed";
    internal const string LocalVersionUnreadable = "local-version-could-not-be-kept";

    /// <summary>How long the agent's own removal of the set-aside copy is recognised as an echo.</summary>
    private static readonly TimeSpan SelfDeleteWindow = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The fingerprint a request names a held edit by: the held bytes' hash. A request with a kind
    /// or fingerprint that no longer matches the row is stale.
    /// </summary>
    internal static string? Fingerprint(AuthorizationQuarantineEntry hold) => hold.ContentHash;

    internal static async Task<(PreservedLocalOutcome Outcome, string Detail)> SetAsideAsync(
        AuthorizationMutationQuarantineStore quarantine,
        AuthorizationQuarantineEntry hold,
        string folderRoot,
        Func<string, LocalStateEntry?> getState,
        LocalTrashStore trash,
        bool outboundSuppressed,
        string? holdKind,
        string? holdFingerprint,
        CancellationToken cancellationToken)
    {
        // The request must still name the row as it stands now (kind, fingerprint, revision).
        if ((holdKind is not null && !string.Equals(holdKind, hold.MutationKind, StringComparison.Ordinal))
            || (holdFingerprint is not null && !string.Equals(holdFingerprint, Fingerprint(hold), StringComparison.OrdinalIgnoreCase))
            || quarantine.Get(hold.RelativePath) != hold)
        {
            return (PreservedLocalOutcome.StaleRecord, HoldChanged);
        }

        if (string.IsNullOrWhiteSpace(hold.ContentHash))
            return (PreservedLocalOutcome.Failed, NotAHeldEdit);

        var state = getState(hold.RelativePath);
        if (!HeldRemovalRestore.HasSharedCopy(state))
            return (PreservedLocalOutcome.Failed, HeldRemovalRestore.NothingSyncedHere);

        var fullPath = Path.Combine(folderRoot, hold.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        string currentHash;
        try
        {
            await using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous);
            currentHash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (PreservedLocalOutcome.Failed, LocalVersionUnreadable);
        }

        // An edit made after the hold was recorded is not the one the user chose to drop.
        if (!string.Equals(currentHash, hold.ContentHash, StringComparison.OrdinalIgnoreCase))
            return (PreservedLocalOutcome.StaleRecord, LocalVersionChanged);

        var kept = await trash.CaptureFileAsync(
            fullPath, hold.RelativePath, state!.Version, TrashReason.RemoteOverwriteConflict, "held-edit-restore", cancellationToken);
        if (kept is null || !string.Equals(kept.ContentHash, currentHash, StringComparison.OrdinalIgnoreCase))
            return (PreservedLocalOutcome.Failed, LocalVersionUnreadable);

        // In reader mode the removal below would be held as the user's delete; it is the agent's own.
        if (outboundSuppressed)
            quarantine.ExpectSelfDelete(hold.RelativePath, SelfDeleteWindow);
        try
        {
            File.Delete(fullPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (PreservedLocalOutcome.Failed, LocalVersionUnreadable);
        }

        quarantine.ClearAfterAuthoritativeApply(hold);
        return (PreservedLocalOutcome.Resolved, LocalVersionSetAside);
    }
}
