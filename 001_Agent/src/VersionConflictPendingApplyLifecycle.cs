/*
 * Marks durable losing uploads for a path as pending apply, and later checks that the local file
 * at that path has exactly the bytes of an authoritative winner record. HoldUploadAsync and
 * ObserveWinnerBytesAsync each hold the queue's lane for the path for their whole body. Leases are
 * stamped with the scope's StorageKey and the captured root identity, and an observation is
 * refused unless every lease listed for the path carries both. Authority and root are checked
 * again after each side effect. The recorded observation pairs the winner's id, version, verified
 * hash, size and file identity with every lease for the path.
 */
using System.Security.Cryptography;
using VellaTor.Agent;

/// <summary>Identity of a durable losing upload, captured while the caller holds the path lane.</summary>
internal sealed record VersionConflictPendingApplyLease(
    string LeaseId,
    DurableUploadQueueEntry Entry,
    string? ScopeKey = null,
    string? RootIdentity = null);

/// <summary>The verified winner of one path and the complete pending-apply set observed with it.</summary>
internal sealed record VersionConflictWinnerObservation(
    string ScopeKey,
    string RootIdentity,
    string RelativePath,
    string WinnerId,
    int WinnerVersion,
    string WinnerHash,
    long WinnerSize,
    string WinnerFileIdentity,
    IReadOnlyList<VersionConflictPendingApplyLease> LosingLeases);

/// <summary>Marks durable losing uploads for a path and binds them to the verified local bytes
/// of one exact decoded relay head while the caller owns the same path lane.</summary>
internal sealed class VersionConflictPendingApplyLifecycle
{
    private readonly DurableUploadQueueStore _queue;
    private readonly UploadConflictRecoveryScope _scope;
    /// <summary>
    /// This is re-evaluated on every ValidateAuthority call, so losing authority partway through an
    /// operation aborts it at the next check.
    /// </summary>
    private readonly Func<bool> _hasCurrentAuthority;
    private readonly string? _folderRoot;

    public VersionConflictPendingApplyLifecycle(DurableUploadQueueStore queue, string folderRoot,
        UploadConflictRecoveryScope scope, Func<bool> hasCurrentAuthority)
    {
        _queue = queue; _scope = scope; _hasCurrentAuthority = hasCurrentAuthority;
        // The root is resolved to an absolute path once, so every later identity capture uses the
        // same root.
        _folderRoot = Path.GetFullPath(folderRoot);
    }

    internal async Task<VersionConflictPendingApplyLease> HoldUploadAsync(
        DurableUploadQueueEntry entry, CancellationToken cancellationToken)
    {
        var path = RelativeInboundPath.Parse(entry.RelativePath).Canonical;
        // A queue entry whose stored path is not already canonical is rejected, so the lease is
        // never recorded under a different path than the entry's own.
        if (!string.Equals(path, entry.RelativePath, StringComparison.Ordinal))
            throw new InvalidOperationException("Conflict custody requires the exact canonical queue path.");
        // The disposable is kept until the method returns, so the lane covers the whole
        // validation, marking and recheck sequence.
        using var _ = await _queue.AcquireVersionConflictPathAsync(path, cancellationToken);
        ValidateAuthority();
        var root = RootedInboundMutation.CaptureRootIdentity(_folderRoot!);
        ValidateAuthority();
        var lease = _queue.MarkVersionConflictPendingApply(entry, _scope.StorageKey, root);
        // If the root or the authority changed while marking, the caller gets an exception instead
        // of the lease.
        ValidateRoot(root);
        ValidateAuthority();
        return lease;
    }

    internal async Task<VersionConflictWinnerObservation?> ObserveWinnerBytesAsync(
        ServerFileRecord authoritativeWinner, CancellationToken cancellationToken)
    {
        ValidateAuthority();
        var path = RelativeInboundPath.Parse(authoritativeWinner.RelativePath).Canonical;
        // Logical hash and size are preferred and fall back to the stored ContentHash and Size
        // when null.
        var hash = authoritativeWinner.LogicalContentHash ?? authoritativeWinner.ContentHash;
        var size = authoritativeWinner.LogicalSizeBytes ?? authoritativeWinner.Size;
        // Only a live, normal-operation, unrenamed winner in this folder qualifies, with an id, a
        // positive version, a non-negative size, a 64-hex hash and an already canonical path.
        if (authoritativeWinner.IsDeleted || authoritativeWinner.Operation != FileVersionOperation.Normal
            || !string.IsNullOrEmpty(authoritativeWinner.RenamedToRelativePath)
            || authoritativeWinner.FolderId != _scope.FolderId
            || string.IsNullOrWhiteSpace(authoritativeWinner.Id) || authoritativeWinner.Version <= 0
            || size < 0 || !IsPlainHash(hash)
            || !string.Equals(path, authoritativeWinner.RelativePath, StringComparison.Ordinal))
            throw new InvalidOperationException("An exact decoded live winner is required.");

        using var held = await _queue.AcquireVersionConflictPathAsync(path, cancellationToken);
        var leases = _queue.ListVersionConflictPendingApply(path).ToArray();
        // With no pending leases the method returns before any file access, and nothing is
        // recorded.
        if (leases.Length == 0) return null;
        var root = RootedInboundMutation.CaptureRootIdentity(_folderRoot!);
        // A single lease from another scope or root aborts the whole observation.
        if (leases.Any(l => l.ScopeKey != _scope.StorageKey || l.RootIdentity != root))
            throw new InvalidOperationException("Pending losing versions belong to another scope or root.");
        ValidateAuthority();
        var pathIdentity = RootedInboundMutation.CapturePathIdentity(_folderRoot!, path, root);
        await using var stream = RootedInboundMutation.OpenExistingFile(_folderRoot!, path, pathIdentity);
        var fileIdentity = RootedInboundMutation.OpenFileIdentity(stream);
        // The length is checked before hashing, so a file of the wrong size is never read in full.
        if (stream.Length != size) throw new IOException("Applied winner size differs from the authoritative version.");
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        // ToHexString yields uppercase, so the comparison ignores case and "ab…" matches "AB…";
        // the length is read again after hashing to catch a file that changed size during the
        // read.
        if (!string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase) || stream.Length != size)
            throw new IOException("Applied winner bytes differ from the authoritative version.");
        RootedInboundMutation.ValidatePathIdentity(_folderRoot!, path, pathIdentity);
        // The identity seen by path must equal the identity of the open handle, which catches a
        // file replaced at that path while it was being hashed.
        if (RootedInboundMutation.CaptureFileIdentity(_folderRoot!, path, root) != fileIdentity)
            throw new IOException("Applied winner changed during verification.");
        ValidateRoot(root);
        ValidateAuthority();
        // This last cancellation check comes before the record, so a cancellation after
        // verification still prevents the observation from being stored.
        cancellationToken.ThrowIfCancellationRequested();

        var observation = new VersionConflictWinnerObservation(_scope.StorageKey, root, path,
            authoritativeWinner.Id, authoritativeWinner.Version, actual, size, fileIdentity, Array.AsReadOnly(leases));
        var authorization = AgentReaderMode.PeekMutationAuthorization();
        _queue.RecordVersionConflictWinnerObservation(observation, _scope, authorization);
        return observation;
    }

    private void ValidateAuthority()
    {
        // All three must hold: the scope has four non-blank identifiers, it is the current
        // recovery scope, and the authority delegate returns true.
        if (!_scope.IsComplete || !UploadOperationConflictRecovery.IsCurrentScope(_scope) || !_hasCurrentAuthority())
            throw new InvalidOperationException("Conflict custody requires the current authenticated writing scope.");
    }
    private void ValidateRoot(string expected)
    {
        if (RootedInboundMutation.CaptureRootIdentity(_folderRoot!) != expected)
            throw new IOException("Conflict custody root changed.");
    }
    /// <summary>
    /// This is exactly 64 hex digits in either case, the length of a SHA-256 digest; null fails
    /// because null?.Length is not 64.
    /// </summary>
    private static bool IsPlainHash(string? value) => value?.Length == 64
        && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');
}
