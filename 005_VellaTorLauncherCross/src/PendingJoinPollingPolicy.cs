/*
 * Sets the delay schedule and the stop rules for polling a pending join request, and coordinates
 * poll loops so that only the newest one applies its result. A loop gets a Lease from BeginAsync,
 * which cancels any older lease, checks IsCurrent while polling, and calls EnterApplicationAsync
 * before applying a result. It disposes the returned scope to release the shared gate, and calls
 * Complete when finished.
 */
using System.Threading;

namespace VellaTor.Launcher.Cross;

internal static class PendingJoinPollingPolicy
{
    internal const int RetryStreakNoticeThreshold = 20;

    internal static TimeSpan DelayForAttempt(long attempt)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(attempt);
        // Attempts 0 to 19 wait 3 s, 20 to 199 wait 5 s, and 200 or more wait 30 s.
        return attempt < RetryStreakNoticeThreshold
            ? TimeSpan.FromSeconds(3)
            : attempt < 200
                ? TimeSpan.FromSeconds(5)
                : TimeSpan.FromSeconds(30);
    }

    internal static bool NeedsRecoveryHint(long displayedAttempt)
    {
        return displayedAttempt >= RetryStreakNoticeThreshold;
    }

    internal static long NextAttempt(long attempt)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(attempt);
        // Saturates at long.MaxValue instead of overflowing.
        return attempt == long.MaxValue ? attempt : attempt + 1;
    }

    /// <summary>
    /// Any reason not listed in IsTerminal, including a new one, keeps the loop polling.
    /// </summary>
    internal static bool ShouldRetry(InviteFailureReason reason) => !IsTerminal(reason);

    internal static bool IsTerminal(InviteFailureReason reason) =>
        reason is InviteFailureReason.InviteNotFound
            or InviteFailureReason.InviteExpired
            or InviteFailureReason.InviteConsumed
            or InviteFailureReason.InviteRevoked
            or InviteFailureReason.InviteAlreadyConsumed
            or InviteFailureReason.InviteSecretInvalid
            or InviteFailureReason.FolderNotFound
            or InviteFailureReason.AuthRejected
            or InviteFailureReason.FolderAccessDenied
            or InviteFailureReason.JoinAlreadyDecided
            or InviteFailureReason.DeviceOwnedByOtherAccount
            or InviteFailureReason.InviteRecipientIsOwner
            or InviteFailureReason.RequestDenied;

    /// <summary>
    /// Trimmed and lower-cased, so " Approved " maps to Approved, while null or any other text maps
    /// to Invalid.
    /// </summary>
    internal static PendingJoinPollStatus ClassifyStatus(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "pending" => PendingJoinPollStatus.Pending,
        "approved" => PendingJoinPollStatus.Approved,
        "denied" => PendingJoinPollStatus.Denied,
        _ => PendingJoinPollStatus.Invalid,
    };
}

internal sealed class PendingJoinPollingOwner
{
    private readonly SemaphoreSlim _applicationGate = new(1, 1);
    private Lease? _current;

    internal async Task<Lease> BeginAsync()
    {
        // The gate waits out any result a previous loop is applying before its lease is replaced.
        await _applicationGate.WaitAsync();
        try
        {
            var next = new Lease();
            // Cancelling the previous lease makes its IsCurrent false and ends its waits.
            Interlocked.Exchange(ref _current, next)?.CancelAndDispose();
            return next;
        }
        finally
        {
            _applicationGate.Release();
        }
    }

    internal bool IsCurrent(Lease lease) =>
        ReferenceEquals(Volatile.Read(ref _current), lease) && !lease.Token.IsCancellationRequested;

    internal async Task CancelAsync()
    {
        // Waiting for the gate and releasing it at once means this returns only after any
        // in-flight application scope has been disposed.
        Cancel();
        await _applicationGate.WaitAsync();
        _applicationGate.Release();
    }

    internal void Cancel()
    {
        Interlocked.Exchange(ref _current, null)?.CancelAndDispose();
    }

    internal async Task<ApplicationScope?> EnterApplicationAsync(Lease lease)
    {
        try
        {
            // Cancellation while waiting returns null instead of throwing.
            await _applicationGate.WaitAsync(lease.Token);
        }
        catch (OperationCanceledException) when (lease.Token.IsCancellationRequested)
        {
            return null;
        }

        // Checked again after the wait, because BeginAsync or Cancel may have replaced the lease,
        // and the gate is released on this path.
        if (!IsCurrent(lease))
        {
            _applicationGate.Release();
            return null;
        }

        // The caller holds the gate until it disposes this scope.
        return new ApplicationScope(_applicationGate);
    }

    internal void Complete(Lease lease)
    {
        // Only the current lease is cleared and disposed; a lease that was replaced was already
        // disposed when it was swapped out.
        if (!ReferenceEquals(Interlocked.CompareExchange(ref _current, null, lease), lease))
            return;
        lease.Dispose();
    }

    internal sealed class Lease : IDisposable
    {
        private readonly CancellationTokenSource _source = new();
        internal CancellationToken Token { get; }

        internal Lease()
        {
            Token = _source.Token;
        }

        internal void CancelAndDispose()
        {
            _source.Cancel();
            _source.Dispose();
        }

        public void Dispose()
        {
            _source.Dispose();
        }
    }

    internal sealed class ApplicationScope : IDisposable
    {
        private SemaphoreSlim? _gate;

        internal ApplicationScope(SemaphoreSlim gate)
        {
            _gate = gate;
        }

        public void Dispose()
        {
            // The exchange makes a repeated Dispose release the gate only once.
            Interlocked.Exchange(ref _gate, null)?.Release();
        }
    }
}
