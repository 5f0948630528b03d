/*
 * Owns the process's single ContactSecurityStore, builds it lazily and coordinates its teardown.
 * GetOrCreate builds or returns the store under _gate and refuses requests whose admission check
 * fails. ResetAndPurgeAsync runs one reset at a time. It invalidates the live store, runs the
 * caller's purge, then empties the slot so the next GetOrCreate builds a fresh store.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

/// <summary>
/// Canonical process-level owner for contact-security state. Call sites keep their existing
/// <see cref="ContactSecurityStore.Current"/> shape without giving compatibility resets access.
/// </summary>
internal sealed class ContactSecurityStoreCache
{
    private readonly Func<ContactSecurityStore> _factory;
    private readonly object _gate = new();
    /// <summary>
    /// Serializes whole resets across awaits, which a lock cannot span; _gate only guards the short
    /// field updates.
    /// </summary>
    private readonly SemaphoreSlim _resetGate = new(1, 1);
    private ContactSecurityStore? _current;
    /// <summary>
    /// True from the snapshot of _current until the slot is cleared, so GetOrCreate can see a reset
    /// underway.
    /// </summary>
    private bool _resetInProgress;

    public ContactSecurityStoreCache(Func<ContactSecurityStore> factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    public ContactSecurityStore? Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    public ContactSecurityStore GetOrCreate()
    {
        return GetOrCreate(static () => true);
    }

    /// <summary>
    /// Constructs or returns the store only if <paramref name="admission"/> is still true under
    /// the same gate used by <see cref="ResetAndPurgeAsync{TResult}"/> to clear the store.
    /// </summary>
    public ContactSecurityStore GetOrCreate(Func<bool> admission)
    {
        ArgumentNullException.ThrowIfNull(admission);
        lock (_gate)
        {
            if (!admission())
            {
                throw new InvalidOperationException("Contact security request belongs to a retired account lifecycle.");
            }

            // If no store existed when the reset began, none may be created until it finishes. If
            // a store did exist, callers still receive that instance while it is being
            // invalidated.
            if (_resetInProgress && _current == null)
            {
                throw new InvalidOperationException("Contact security is being reset for account teardown.");
            }

            // The factory runs inside the lock, so concurrent first callers all share one
            // instance.
            return _current ??= _factory();
        }
    }

    public async Task<TResult> ResetAndPurgeAsync<TResult>(Func<TResult> purge)
    {
        ArgumentNullException.ThrowIfNull(purge);
        await _resetGate.WaitAsync().ConfigureAwait(false);
        try
        {
            ContactSecurityStore? current;
            lock (_gate)
            {
                _resetInProgress = true;
                current = _current;
            }

            if (current is not null)
            {
                await current.InvalidateForAccountTeardownAsync().ConfigureAwait(false);
            }

            var result = purge();
            lock (_gate)
            {
                // Clears the slot only if it still holds the instance that was snapshotted and
                // invalidated.
                if (ReferenceEquals(_current, current))
                {
                    _current = null;
                }

                _resetInProgress = false;
            }

            return result;
        }
        finally
        {
            _resetGate.Release();
        }
    }
}
