/*
 * Takes a write lease on an upload target's current head record and reports whether a blob with
 * the incoming content hash already backs that head. It reads the head and probes for the blob
 * without the lease, takes the lease, then rereads the head. If the head's Id changed in between,
 * it releases the lease and starts over. The returned record hands the lease to the caller. Any
 * exception after the lease is taken releases it before rethrowing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;

namespace VellaTor.Server;

internal sealed record StableUploadHead(
    WriteLease Lease,
    FileRecord? Head,
    bool ExistingBlobPresent);

internal static class UploadHeadLockCoordinator
{
    internal static async Task<StableUploadHead> AcquireAsync(
        Func<Task<FileRecord?>> loadHeadAsync,
        Func<FileRecord, CancellationToken, Task<bool>> blobExistsAsync,
        Func<Task<WriteLease>> acquireLeaseAsync,
        string incomingContentHash,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var observedHead = await loadHeadAsync();
            // Computed before the lease is taken. A false here short-circuits the locked recheck,
            // so the blob store is queried under the lease only when this unlocked probe already
            // matched.
            var existingBlobPresent = observedHead is not null
                && !observedHead.IsDeleted
                && !string.IsNullOrWhiteSpace(observedHead.StoredFileName)
                && string.Equals(
                    observedHead.ContentHash,
                    incomingContentHash,
                    StringComparison.OrdinalIgnoreCase)
                && await blobExistsAsync(observedHead, cancellationToken);
            var lease = await acquireLeaseAsync();
            try
            {
                var lockedHead = await loadHeadAsync();
                cancellationToken.ThrowIfCancellationRequested();
                // Only Ids are compared. Null on both reads counts as unchanged. A head that
                // appeared, vanished or was replaced forces a retry with a fresh lease.
                if (!string.Equals(observedHead?.Id, lockedHead?.Id, StringComparison.Ordinal))
                {
                    lease.Release();
                    continue;
                }

                // Rechecked against the locked head, because deletion, stored name or hash can
                // differ even when the Id matched.
                existingBlobPresent = existingBlobPresent
                    && lockedHead is not null
                    && !lockedHead.IsDeleted
                    && !string.IsNullOrWhiteSpace(lockedHead.StoredFileName)
                    && string.Equals(
                        lockedHead.ContentHash,
                        incomingContentHash,
                        StringComparison.OrdinalIgnoreCase)
                    && await blobExistsAsync(lockedHead, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                return new StableUploadHead(lease, lockedHead, existingBlobPresent);
            }
            catch
            {
                // Covers cancellation and loader or probe failures, so the lease leaves this
                // method only through the returned record.
                lease.Release();
                throw;
            }
        }
    }
}
