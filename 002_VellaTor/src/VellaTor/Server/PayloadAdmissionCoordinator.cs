namespace VellaTor.Server;

/// <summary>
/// In-process admission gates for relay payload bytes: one gate per user and one global gate.
/// A quota check reads the committed totals and books its reservation while holding the gate,
/// so two uploads cannot both pass against the same stale total. Gates are always taken user
/// first, then global. A flow that already holds a gate (for example a durable admission that
/// releases a staged-cap reservation inside its transaction) passes through it again without
/// waiting on itself. The holder is tracked per async flow, so work the holder starts inside its
/// scope (a Task.Run) counts as inside the scope too.
/// </summary>
internal static class PayloadAdmissionCoordinator
{
    private static readonly SemaphoreSlim GlobalGate = new(1, 1);
    private static readonly Dictionary<string, UserGate> UserGates = new(StringComparer.Ordinal);
    private static readonly AsyncLocal<HeldGates?> Current = new();

    internal static Scope EnterUser(string userId) => Enter(userId, global: false);

    internal static Scope EnterGlobal() => Enter(null, global: true);

    internal static Task<Scope> EnterUserAsync(string userId, CancellationToken cancellationToken = default) =>
        EnterAsync(userId, global: false, cancellationToken);

    internal static Task<Scope> EnterGlobalAsync(CancellationToken cancellationToken = default) =>
        EnterAsync(null, global: true, cancellationToken);

    internal static Task<Scope> EnterUserAndGlobalAsync(string userId, CancellationToken cancellationToken = default) =>
        EnterAsync(userId, global: true, cancellationToken);

    private static Scope Enter(string? userId, bool global)
    {
        var held = BeginFlow();
        var scope = new Scope(held);
        try
        {
            if (userId is not null && held.TryClaimUser(userId))
            {
                var gate = RentUserGate(userId);
                scope.SetUser(userId, gate);
                gate.Semaphore.Wait();
                scope.UserAcquired = true;
            }

            if (global && held.TryClaimGlobal())
            {
                scope.GlobalClaimed = true;
                GlobalGate.Wait();
                scope.GlobalAcquired = true;
            }
            return scope;
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    // Not async itself: the flow marker must be set in the caller's execution context, which an
    // async method would restore on return.
    private static Task<Scope> EnterAsync(string? userId, bool global, CancellationToken cancellationToken)
    {
        var held = BeginFlow();
        return AcquireAsync(new Scope(held), userId, global, cancellationToken);
    }

    private static async Task<Scope> AcquireAsync(Scope scope, string? userId, bool global, CancellationToken cancellationToken)
    {
        try
        {
            if (userId is not null && scope.Held.TryClaimUser(userId))
            {
                var gate = RentUserGate(userId);
                scope.SetUser(userId, gate);
                await gate.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                scope.UserAcquired = true;
            }

            if (global && scope.Held.TryClaimGlobal())
            {
                scope.GlobalClaimed = true;
                await GlobalGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                scope.GlobalAcquired = true;
            }
            return scope;
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    /// <summary>Starts a fresh marker for this flow that inherits what the caller already holds.</summary>
    private static HeldGates BeginFlow()
    {
        // Markers of scopes that have ended hold nothing; they are skipped so a long-running flow
        // that enters again and again does not build an ever longer chain.
        var parent = Current.Value;
        while (parent is not null && parent.IsEmpty)
            parent = parent.Parent;
        var held = new HeldGates(parent);
        Current.Value = held;
        return held;
    }

    private static UserGate RentUserGate(string userId)
    {
        lock (UserGates)
        {
            if (!UserGates.TryGetValue(userId, out var gate))
            {
                gate = new UserGate();
                UserGates[userId] = gate;
            }
            gate.Renters++;
            return gate;
        }
    }

    private static void ReturnUserGate(string userId, UserGate gate)
    {
        lock (UserGates)
        {
            // The gate is dropped once nobody holds or waits on it, so idle users cost nothing.
            if (--gate.Renters == 0)
                UserGates.Remove(userId);
        }
    }

    internal sealed class UserGate
    {
        public readonly SemaphoreSlim Semaphore = new(1, 1);
        public int Renters;
    }

    internal sealed class HeldGates
    {
        private readonly HeldGates? _parent;
        private readonly HashSet<string> _users = new(StringComparer.Ordinal);
        private bool _global;

        public HeldGates(HeldGates? parent) => _parent = parent;

        public HeldGates? Parent => _parent;

        /// <summary>True when this marker holds no gate itself (its ancestors may).</summary>
        public bool IsEmpty
        {
            get
            {
                lock (_users)
                    return !_global && _users.Count == 0;
            }
        }

        private bool HoldsGlobal()
        {
            lock (_users)
            {
                if (_global)
                    return true;
            }
            return _parent?.HoldsGlobal() ?? false;
        }

        private bool HoldsUser(string userId)
        {
            lock (_users)
            {
                if (_users.Contains(userId))
                    return true;
            }
            return _parent?.HoldsUser(userId) ?? false;
        }

        public bool TryClaimGlobal()
        {
            if (_parent?.HoldsGlobal() == true)
                return false;
            lock (_users)
            {
                if (_global)
                    return false;
                _global = true;
                return true;
            }
        }

        public bool TryClaimUser(string userId)
        {
            if (_parent?.HoldsUser(userId) == true)
                return false;
            lock (_users)
            {
                return _users.Add(userId);
            }
        }

        public void ReleaseGlobal()
        {
            lock (_users)
                _global = false;
        }

        public void ReleaseUser(string userId)
        {
            lock (_users)
                _users.Remove(userId);
        }
    }

    /// <summary>Held gates of one Enter call; disposing releases them (global first, then user).</summary>
    internal sealed class Scope : IDisposable, IAsyncDisposable
    {
        private string? _userId;
        private UserGate? _userGate;
        private int _disposed;

        internal Scope(HeldGates held) => Held = held;

        internal HeldGates Held { get; }
        internal bool UserAcquired { get; set; }
        internal bool GlobalClaimed { get; set; }
        internal bool GlobalAcquired { get; set; }

        internal void SetUser(string userId, UserGate gate)
        {
            _userId = userId;
            _userGate = gate;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            if (GlobalAcquired)
                GlobalGate.Release();
            if (GlobalClaimed)
                Held.ReleaseGlobal();
            if (_userId is not null && _userGate is not null)
            {
                if (UserAcquired)
                    _userGate.Semaphore.Release();
                Held.ReleaseUser(_userId);
                ReturnUserGate(_userId, _userGate);
            }
        }

        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
