namespace VellaTor.Server;

/// <summary>
/// In-process wake-up signals for long-polls (<c>/changes/wait</c>, <c>/clipboard/latest</c>).
/// A waiter registers for a key (a folder id, or <see cref="ClipboardUserKey"/> for a user's
/// clipboard) BEFORE it queries, then awaits <see cref="Registration.Task"/>; a writer pulses the
/// key after its commit, so a change landing between the query and the wait is not missed.
/// The signal carries no data: the waiter always queries again.
/// </summary>
internal static class FolderChangeFeed
{
    private static readonly Dictionary<string, HashSet<Registration>> Waiters = new(StringComparer.Ordinal);
    private static volatile bool _draining;

    /// <summary>True once shutdown has begun: long-polls answer at once instead of parking.</summary>
    internal static bool IsDraining => _draining;

    /// <summary>The key a user's clipboard long-polls wait on; it can never equal a folder id.</summary>
    internal static string ClipboardUserKey(string userId) => "clipboard-user:" + userId;

    internal static Registration Register(string key)
    {
        var registration = new Registration(key);
        lock (Waiters)
        {
            if (_draining)
            {
                registration.Signal();
                return registration;
            }
            if (!Waiters.TryGetValue(key, out var set))
            {
                set = [];
                Waiters[key] = set;
            }
            set.Add(registration);
        }
        return registration;
    }

    /// <summary>Wakes every waiter registered for the key; returns how many were woken.</summary>
    internal static int Pulse(string key)
    {
        HashSet<Registration>? woken;
        lock (Waiters)
        {
            if (!Waiters.Remove(key, out woken))
                return 0;
        }
        foreach (var registration in woken)
            registration.Signal();
        return woken.Count;
    }

    /// <summary>Stops new parking and wakes every parked waiter; returns how many were released.</summary>
    internal static int DrainForShutdown()
    {
        List<Registration> all;
        lock (Waiters)
        {
            _draining = true;
            all = Waiters.Values.SelectMany(set => set).ToList();
            Waiters.Clear();
        }
        foreach (var registration in all)
            registration.Signal();
        return all.Count;
    }

    private static void Unregister(Registration registration)
    {
        lock (Waiters)
        {
            if (Waiters.TryGetValue(registration.Key, out var set) && set.Remove(registration) && set.Count == 0)
                Waiters.Remove(registration.Key);
        }
    }

    /// <summary>One parked waiter; dispose it when the long-poll ends.</summary>
    internal sealed class Registration : IDisposable
    {
        private readonly TaskCompletionSource _signal = new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal Registration(string key) => Key = key;

        internal string Key { get; }

        /// <summary>Completes when the key is pulsed or the server starts draining.</summary>
        internal Task Task => _signal.Task;

        internal void Signal() => _signal.TrySetResult();

        public void Dispose() => Unregister(this);
    }
}
