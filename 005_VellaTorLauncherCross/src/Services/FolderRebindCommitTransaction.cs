/*
 * Runs a folder rebind as ordered stages: stop, activate, save, commit, then an optional finalize.
 * After each awaited stage it asks the caller's currency predicates whether this transition still
 * owns the state. As soon as it does not, it returns Superseded, so a newer transition is never
 * committed over or rolled back. A stage that reports false is turned into an IOException, so it
 * shares the rollback path with thrown errors.
 */
namespace VellaTor.Launcher.Cross.Services;

internal sealed record FolderRebindCommitResult(
    FolderRebindCommitStatus Status,
    Exception? Error = null,
    bool RollbackVerified = false);

internal static class FolderRebindCommitStages
{
    internal static async Task<FolderRebindCommitResult> RunAsync(
        Func<Task> stop,
        Func<Task<bool>> activate,
        Func<Task<bool>> save,
        Func<bool> originalCurrent,
        Func<bool> activatedCurrent,
        Action commit,
        Func<Task<bool>> rollback,
        Func<Task<bool>>? finalize = null)
    {
        try
        {
            await stop();
            // Before activation only the original state can be current, so activatedCurrent is
            // consulted only from the activation onward.
            if (!originalCurrent())
                return new FolderRebindCommitResult(FolderRebindCommitStatus.Superseded);
            var activated = await activate();
            if (!activatedCurrent())
                return new FolderRebindCommitResult(FolderRebindCommitStatus.Superseded);
            // Currency is checked before the result, so a superseded activation is not rolled back
            // even if it failed.
            if (!activated)
                throw new IOException("Folder activation did not complete.");
            var saved = await save();
            if (!activatedCurrent())
                return new FolderRebindCommitResult(FolderRebindCommitStatus.Superseded);
            if (!saved)
                throw new IOException("Folder settings did not commit.");
            commit();
            if (finalize != null)
            {
                var finalized = false;
                // A finalize exception counts as not finalized; the commit stands, so the result
                // is Retained rather than a rollback.
                try { finalized = await finalize(); }
                catch { /* the decisive commit already succeeded */ }
                if (!activatedCurrent())
                    return new FolderRebindCommitResult(FolderRebindCommitStatus.Superseded);
                if (!finalized)
                    return new FolderRebindCommitResult(FolderRebindCommitStatus.Retained);
            }
            return new FolderRebindCommitResult(FolderRebindCommitStatus.Committed);
        }
        catch (Exception ex)
        {
            // Superseded only when neither state is current; otherwise rollback runs, and a true
            // result from it becomes RollbackVerified, while an exception leaves it false.
            if (!activatedCurrent() && !originalCurrent())
                return new FolderRebindCommitResult(FolderRebindCommitStatus.Superseded, ex);
            var rollbackVerified = false;
            try { rollbackVerified = await rollback(); }
            catch { /* the failure is reported with the rollback result */ }
            if (!activatedCurrent() && !originalCurrent())
                return new FolderRebindCommitResult(FolderRebindCommitStatus.Superseded, ex);
            return new FolderRebindCommitResult(FolderRebindCommitStatus.Failed, ex, rollbackVerified);
        }
    }
}
