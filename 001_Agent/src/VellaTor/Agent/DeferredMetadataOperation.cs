using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>
/// Runs a metadata operation on a path that may be a cloud placeholder, waiting until
/// materialization completes. Returns the first successful result, or the original failing result
/// or exception after one unclassified retry.
/// </summary>
internal static class DeferredMetadataOperation
{
    internal static async Task<TResult> RunAsync<TResult>(
        string path,
        Func<TResult> operation,
        Func<TResult, bool> succeeded,
        CancellationToken cancellationToken,
        Func<string, bool>? requestPending = null,
        TimeSpan? retryInterval = null,
        Action? pendingNotice = null)
    {
        // requestPending returns true while the path still has a pending materialization; while
        // that holds, the operation is never run and the loop just waits.
        requestPending ??= FolderSessionPathSafety.TryRequestMaterialization;
        var reported = false;
        // Allows exactly one extra attempt when a failure happens with no pending session, so an
        // ordinary failure ends after two tries.
        var retriedUnclassifiedFailure = false;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The normal file is already materialized. Run once without issuing the
            // metadata-only Cloud Files hydration request used for placeholders.
            if (!requestPending(path))
            {
                try
                {
                    var result = operation();
                    if (succeeded(result))
                    {
                        return result;
                    }

                    // A placeholder can report a normal-looking read failure. Request
                    // materialization once; otherwise return the original ordinary
                    // result instead of spinning forever.
                    if (!requestPending(path))
                    {
                        if (retriedUnclassifiedFailure)
                        {
                            return result;
                        }

                        retriedUnclassifiedFailure = true;
                        // Loops straight back without the delay, so the retry runs at once.
                        continue;
                    }
                }
                catch (IOException)
                {
                    if (!requestPending(path))
                    {
                        if (retriedUnclassifiedFailure)
                        {
                            throw;
                        }

                        // Give a cross-process materialization a chance to win the
                        // race; if the retry still cannot prove a pending session,
                        // preserve the original IO/mismatch failure.
                        retriedUnclassifiedFailure = true;
                        continue;
                    }
                }
            }

            // The pending notice fires at most once per call, however long the wait lasts.
            if (!reported)
            {
                if (pendingNotice is not null)
                {
                    pendingNotice();
                }
                else
                {
                    Console.WriteLine("[AUTH] Waiting for cloud metadata to download; local credentials remain pending.");
                }

                reported = true;
            }

            // Defaults to one second between checks; a cancelled token ends the wait with
            // OperationCanceledException.
            await Task.Delay(retryInterval ?? TimeSpan.FromSeconds(1), cancellationToken);
        }
    }
}
