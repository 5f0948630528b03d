using Microsoft.Data.Sqlite;

namespace VellaTor.Agent;

/// <summary>
/// Recovery of a superseded late rename that a previous run left half done. The journal row
/// records the source, its synced hash and where its unchanged copy was to be kept; recovery only
/// ever moves that copy between the two names, never deletes it, and settles the row as kept.
/// </summary>
internal sealed partial class LateRenameConvergence
{
    /// <summary>
    /// Recovers one interrupted superseded move (a journal row still prepared or restoring) under
    /// the journal gate. Null when nothing is recorded for <paramref name="id" />.
    /// </summary>
    public async Task<LateRenameResult?> RecoverSupersededAsync(string id, CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (DateTimeOffset.UtcNow < _retryStorageAt)
                return LateRenameResult.Deferred;
            // Asking about an attempt never creates the journal.
            if (_db is null && !JournalExists())
                return null;
            Open();
            return await RecoverSupersededCoreAsync(id, token).ConfigureAwait(false);
        }
        catch (SqliteException ex)
        {
            DeferStorage(ex, ".vellator/rename-preserved");
            return LateRenameResult.Deferred;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Settles an interrupted attempt from what is on disk. A move that completed with the
    /// journaled bytes is confirmed; anything it cannot prove keeps both names; a restore puts the
    /// copy back under its own name when that name is free, with bounded retries.
    /// </summary>
    private async Task<LateRenameResult?> ResolveSupersededAsync(string id, string source, string destination,
        string sourceHash, string savedRelative, bool restoring, CancellationToken token)
    {
        var original = Full(source);
        var saved = Full(savedRelative);
        var sourcePresent = HasFile(original);
        var savedPresent = HasFile(saved);
        if (!restoring)
        {
            // The copy never reached its saved name, or both names hold a file: nothing is proven.
            if (!savedPresent || sourcePresent)
                return SupersededNotProven(id, SupersededPrepared, source, destination, saved, savedRelative);
            // The move completed; it stands only while the saved bytes are the journaled ones.
            var savedHash = await _hash(saved, token).ConfigureAwait(false);
            if (HashEquals(savedHash, sourceHash))
            {
                SetPhase(id, SupersededApplied);
                SupersededNotice(id, source, destination, savedRelative);
                ReleaseSourceHold(source, destination);
                return LateRenameResult.Kept;
            }
            // The copy changed after it was moved aside, so it goes back under its own name.
            SetPhase(id, SupersededRestoring);
        }

        if (!savedPresent)
            return sourcePresent
                ? Restored(id, source, destination, savedRelative)
                : CopyRemoved(id, source, destination, savedRelative);
        // The old name is taken again: the copy stays where it is and both are kept.
        if (sourcePresent || HasDirectory(original))
            return SupersededNotProven(id, SupersededRestoring, source, destination, saved, savedRelative);
        if (RestoreBackoffOpen(id) == false)
            return LateRenameResult.Deferred;
        try
        {
            Move(saved, original, sourceHash);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return CountRestoreFailure(id)
                ? KeptInRecovery(id, source, destination, savedRelative, ex)
                : LateRenameResult.Deferred;
        }
        return Restored(id, source, destination, savedRelative);
    }
}
