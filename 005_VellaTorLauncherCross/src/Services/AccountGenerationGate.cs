namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Captured from the account-choice generation. The generation alone fences process-wide account
/// choice; the principal scopes relay recovery so an old request cannot seat a new principal.
/// </summary>
internal readonly record struct AccountGenerationSnapshot(long Value, string? PrincipalId);

/// <summary>
/// Monotonic fence for state that depends on the selected launcher profile. Callers capture a
/// value immediately before a network await and check it after the await returns; a newer value
/// means the old result belongs to an account the operator has already left.
/// </summary>
internal sealed class AccountGenerationGate
{
    /// <summary>
    /// Advance and TryExecuteIfCurrent share this lock, so no generation change can land between
    /// the check and the action's commit.
    /// </summary>
    private readonly object _gate = new();
    private long _value;

    /// <summary>
    /// Lock-free read: a caller may see a value that is advanced a moment later, which the check
    /// after the await then catches.
    /// </summary>
    public long Capture() => Volatile.Read(ref _value);

    /// <returns>The new current generation.</returns>
    public long Advance() { lock (_gate) return Interlocked.Increment(ref _value); }

    public bool IsCurrent(long value) => Capture() == value;

    /// <summary>Runs the action and its caller-owned state change as one account-choice commit.</summary>
    internal bool TryExecuteIfCurrent(long value, Func<bool> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (_gate)
        {
            // The action runs only while the generation still matches, and no Advance can
            // interleave until it returns.
            return _value == value && action();
        }
    }

    /// <summary>
    /// <see cref="TryExecuteIfCurrent"/> for an action that touches the window: it runs on the UI
    /// thread, under the same lock, and only while the generation still matches.
    /// </summary>
    internal async Task<bool> TryExecuteIfCurrentAsync(long value, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        bool Commit() => TryExecuteIfCurrent(value, () =>
        {
            action();
            return true;
        });
        return Avalonia.Threading.Dispatcher.UIThread.CheckAccess()
            ? Commit()
            : await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(Commit);
    }

    public AccountGenerationSnapshot Capture(string? principalId)
        => new(Capture(), NormalizePrincipal(principalId));

    public bool IsCurrent(AccountGenerationSnapshot snapshot, string? principalId)
        => IsCurrent(snapshot.Value)
           && string.Equals(snapshot.PrincipalId, NormalizePrincipal(principalId), StringComparison.Ordinal);

    /// <summary>
    /// Blank or whitespace principals compare as null, and " a " matches "a".
    /// </summary>
    private static string? NormalizePrincipal(string? principalId)
        => string.IsNullOrWhiteSpace(principalId) ? null : principalId.Trim();
}
