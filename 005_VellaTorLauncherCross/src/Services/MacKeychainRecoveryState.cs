/*
 * Holds a one-way recovery flag behind a lock. TryEnter sets it at most once, and Generation
 * reports it as 0 before and 1 after.
 */
namespace VellaTor.Launcher.Cross.Services;

internal sealed class MacKeychainRecoveryState
{
    private readonly object _gate = new();
    private bool _entered;

    internal MacKeychainRecoveryState(MacKeychainAvailabilityLatch? availability = null)
    {
        Availability = availability ?? new MacKeychainAvailabilityLatch();
    }

    internal MacKeychainAvailabilityLatch Availability { get; }

    internal bool IsEntered
    {
        get
        {
            lock (_gate)
                return _entered;
        }
    }

    internal long Generation => IsEntered ? 1 : 0;

    /// <summary>
    /// Only the call that sets the flag returns true. For example, with requiredFailures 3, a call
    /// with two failures returns false. A call with three failures and status -25293 returns true,
    /// and every later call returns false.
    /// </summary>
    internal bool TryEnter(int lastOsStatus, int consecutiveFailures, int requiredFailures)
    {
        lock (_gate)
        {
            if (_entered)
                return false;
            if (lastOsStatus != -25293)
                return false;
            if (consecutiveFailures < requiredFailures)
                return false;
            _entered = true;
            return true;
        }
    }
}
