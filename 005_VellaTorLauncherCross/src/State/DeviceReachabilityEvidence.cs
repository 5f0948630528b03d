/*
 * Holds one cached verdict on whether this account's server can be reached, and lets it go stale.
 * Observe folds each new account and folder probe into that verdict and a count of back-to-back
 * connection misses. Read hands the verdict back only to the same operation context and only
 * within Freshness. Reset, and any Read by another context, raise AuthorityVersion, so an Observe
 * that captured an older version is dropped.
 */
using System;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// Opaque evidence that this process recently reached this account's server. Callers cannot
/// forge time, miss count or owner.
/// </summary>
internal sealed class DeviceReachabilityEvidence
{
    internal static readonly TimeSpan Freshness = TimeSpan.FromMinutes(3);

    private TransferOperationContext? _owner;
    private DateTimeOffset _observedAt;
    private DeviceCatalogRefreshResult? _verdict;
    private int _misses;
    internal long AuthorityVersion { get; private set; }

    internal void Reset()
    {
        // Raising the version before clearing makes any Observe still carrying the old captured
        // version a no-op.
        AuthorityVersion++;
        ClearEvidence();
    }

    private void ClearEvidence()
    {
        _owner = null;
        _observedAt = default;
        _verdict = null;
        _misses = 0;
    }

    internal void Observe(
        TransferOperationContext owner,
        TransferOperationContext current,
        bool accountHealthy,
        InviteFailureReason? accountFailure,
        DeviceCatalogRefreshResult folderResult,
        DateTimeOffset now,
        bool folderRosterObserved = false,
        long? capturedAuthority = null)
    {
        if (!owner.Matches(current)
            || capturedAuthority.HasValue && capturedAuthority.Value != AuthorityVersion)
            return;
        // A new owner, a clock that went backwards or a gap over three minutes starts the miss
        // count over.
        if (_owner is not { } previous || !previous.Matches(current)
            || now < _observedAt || now - _observedAt > Freshness)
        {
            _misses = 0;
            _verdict = null;
        }
        _owner = owner;
        _observedAt = now;
        if (accountHealthy || (folderRosterObserved && folderResult == DeviceCatalogRefreshResult.Ok))
        {
            _misses = 0;
            _verdict = DeviceCatalogRefreshResult.Ok;
            return;
        }
        if (folderResult != DeviceCatalogRefreshResult.NoServer
            && accountFailure is InviteFailureReason.NoInternet
                or InviteFailureReason.ConnectionError)
        {
            // Postfix increment: a count of 0 or 1 gives OfflineTransient, and only the third miss
            // in a row (count 2, then 3) escalates to NoServer.
            _verdict = _misses++ >= 2
                ? DeviceCatalogRefreshResult.NoServer
                : DeviceCatalogRefreshResult.OfflineTransient;
            return;
        }

        _misses = 0;
        // The folder's own NoServer or OfflineTransient is kept only when the roster was seen and
        // the account reported no failure; anything else yields no verdict.
        _verdict = folderRosterObserved
            && accountFailure is null
            && folderResult is DeviceCatalogRefreshResult.NoServer
                or DeviceCatalogRefreshResult.OfflineTransient
            ? folderResult
            : null;
    }

    internal DeviceCatalogRefreshResult? Read(TransferOperationContext current, DateTimeOffset now)
    {
        if (_owner is not { } owner)
            return null;
        // Another context asking discards the evidence and raises the version, so observations
        // still in flight for the old owner are ignored.
        if (!owner.Matches(current))
        {
            Reset();
            return null;
        }
        if (now < _observedAt || now - _observedAt > Freshness)
        {
            ClearEvidence();
            return null;
        }
        return _verdict;
    }
}
