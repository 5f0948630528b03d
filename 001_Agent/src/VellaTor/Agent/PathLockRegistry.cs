using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core;

namespace VellaTor.Agent;

/// <summary>Per-path async lock registry. Lets the agent serialize sync work that touches a single
/// path across the API-poll loop and the local-FS watcher loop without one's global lock blocking
/// the other. Critical correctness property: two ticks running concurrently for DIFFERENT paths
/// shouldn't queue behind each other.</summary>
internal sealed class PathLockRegistry
{
    private sealed class Entry
    {
        public int Refs;
        public readonly SemaphoreSlim Sem = new(1, 1);
    }

    private sealed class Releaser : IDisposable
    {
        private PathLockRegistry _owner;
        private string _path;
        private Entry _entry;
        private int _disposed;
        public Releaser(PathLockRegistry owner, string path, Entry entry)
        {
            _owner = owner; _path = path; _entry = entry;
        }
        public void Dispose()
        {
            // Double dispose would release the semaphore twice and let two holders in; the
            // exchange makes it run once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _owner.ReleaseRef(_path, _entry, acquired: true);
        }
    }

    // Case-insensitive: on Windows the same path can be reached through differently-cased
    // folders. Under an exact ordinal comparer those would get DISTINCT locks, so two concurrent
    // tasks could write the same file through different casings simultaneously.
    private readonly Dictionary<string, Entry> _locks = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    /// <summary>Acquire an exclusive lock for the given path. The returned <see cref="IDisposable"/>
    /// releases the lock on dispose. Refcounts so concurrent waiters on the same path share one
    /// semaphore instance — no thundering-herd of WaitAsync() failing on the dispose-vs-acquire race.</summary>
    public async Task<IDisposable> AcquireAsync(string path, CancellationToken cancellationToken)
    {
        Entry entry;
        lock (_gate)
        {
            if (!_locks.TryGetValue(path, out entry!))
            {
                entry = new Entry();
                _locks[path] = entry;
            }
            // Counting under the gate keeps ReleaseRef from removing the entry between lookup and
            // WaitAsync.
            entry.Refs++;
        }
        try
        {
            await entry.Sem.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A cancelled or failed wait never owned the semaphore, so only the refcount is
            // undone.
            ReleaseRef(path, entry, acquired: false);
            throw;
        }
        return new Releaser(this, path, entry);
    }

    private void ReleaseRef(string path, Entry entry, bool acquired)
    {
        // Release before taking the gate so a waiter can proceed without contending for _gate.
        if (acquired) entry.Sem.Release();
        lock (_gate)
        {
            // Remove only when no holder or waiter remains and the map still holds this exact
            // entry, so a newer entry for the same path is never dropped.
            if (--entry.Refs == 0 && _locks.TryGetValue(path, out var current) && ReferenceEquals(current, entry))
            {
                _locks.Remove(path);
            }
        }
    }
}
