/*
 * Caches a nullable boolean from a slow reader for the UI, tied to the session context last passed
 * to Read. Read never waits on the reader: it returns the cached value only while it is fresh and
 * for the same context, otherwise null, and it starts at most one background Run at a time. Run
 * calls the reader off-thread and discards results for a context that changed meanwhile, using a
 * revision counter. It then posts the latest changed callback through the dispatcher. Shared
 * fields are guarded by _gate, and after Close every Read returns null.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Immutable identity of the account session a UI read belongs to.
/// </summary>
internal readonly record struct AccountSessionUiContext(
    long Generation,
    string Relay,
    string Owner,
    string Device);

/// <summary>
/// Nonblocking UI display state, read in the background for the most recently
/// requested session context. <c>null</c> means unknown and must fail closed.
/// </summary>
internal sealed class AccountSessionUiProbe
{
    private readonly Func<bool?> _read;
    private readonly Action<Action> _dispatch;
    private readonly Action<Action> _start;
    private readonly Func<DateTimeOffset> _now;
    private readonly TimeSpan _freshness;
    private readonly object _gate = new();
    /// <summary>
    /// Context the caller currently wants, while _observed is the context the cached _value belongs
    /// to.
    /// </summary>
    private AccountSessionUiContext? _desired;
    private AccountSessionUiContext? _observed;
    private Action? _changed;
    private DateTimeOffset _observedAt;
    private bool? _value;
    private bool _running;
    private bool _closed;
    /// <summary>
    /// Bumped on a context change and on Close; a read or dispatch carrying an older revision is
    /// discarded.
    /// </summary>
    private long _revision;

    internal AccountSessionUiProbe(
        Func<bool?> read,
        Action<Action> dispatch,
        Action<Action>? start = null,
        Func<DateTimeOffset>? now = null,
        TimeSpan? freshness = null)
    {
        _read = read;
        _dispatch = dispatch;
        // The default start runs the action on the thread pool without awaiting it.
        _start = start ?? (action => _ = Task.Run(action));
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _freshness = freshness ?? TimeSpan.FromSeconds(2);
    }

    internal bool? Read(AccountSessionUiContext context, Action changed)
    {
        bool start;
        bool? current;
        lock (_gate)
        {
            if (_closed) return null;
            if (_desired != context)
            {
                _desired = context;
                _revision++;
                // Clearing _observed makes the previous context's value unavailable at once.
                _observed = null;
            }
            // Only the latest callback is kept, replacing earlier ones.
            _changed = changed;
            var now = _now();
            // A clock that moved backwards (now before _observedAt) counts as stale.
            var fresh = _observed == context &&
                        now >= _observedAt && now - _observedAt < _freshness;
            current = fresh ? _value : null;
            // Refreshes early once half the freshness window has passed. With 2 s, a read at 1.2 s
            // old returns the value and starts a refresh, while one at 2.1 s returns null and
            // starts one.
            start = !_running && (!fresh || now - _observedAt >= _freshness / 2);
            if (start) _running = true;
        }
        if (start)
        {
            // _start is called outside the lock; if it throws, _running is reset so the next Read
            // tries again.
            try { _start(Run); }
            catch
            {
                lock (_gate) _running = false;
            }
        }
        return current;
    }

    internal void Close()
    {
        lock (_gate)
        {
            _closed = true;
            _revision++;
            _desired = null;
            _observed = null;
            _changed = null;
        }
    }

    private void Run()
    {
        long revision;
        while (true)
        {
            AccountSessionUiContext? desired;
            lock (_gate)
            {
                if (_closed)
                {
                    _running = false;
                    return;
                }
                desired = _desired;
                revision = _revision;
            }
            bool? value;
            // The reader takes no context, so its result is credited to the desired context
            // captured above; an exception is stored as null, meaning unknown.
            try { value = _read(); }
            catch { value = null; }
            lock (_gate)
            {
                if (_closed)
                {
                    _running = false;
                    return;
                }
                // A context change during the read bumped the revision, so the result is dropped
                // and the read repeats for the new context.
                if (revision != _revision) continue;
                _observed = desired;
                _observedAt = _now();
                _value = value;
                _running = false;
            }
            break;
        }
        // Closure and revision are checked again when the dispatched action runs, so a superseded
        // result raises no notification.
        _dispatch(() =>
        {
            Action? changed;
            lock (_gate)
            {
                if (_closed || revision != _revision) return;
                changed = _changed;
            }
            changed?.Invoke();
        });
    }
}
