namespace VellaTor.Agent;

/// <summary>
/// The watcher's side of reader mode: each event holds a <see cref="MutationAuthorizationLease" />
/// on the authorization it was seen under, events that cannot be judged without a reconciliation
/// ask for one, and receipts are applied under a fresh authorization that no event sample
/// interleaves with.
/// </summary>
internal static partial class AgentReaderMode
{
    private static readonly object LeaseGate = new();
    private static int? _unauthorizedReconciliationEpoch;
    private static readonly AsyncLocal<LocalMutationAuthorizationObservation?> CreateStabilityStamp = new();

    /// <summary>
    /// Opens a lease on the current (cached) authorization for one watcher event. Dispose it on
    /// every path once the event's work ends.
    /// </summary>
    internal static MutationAuthorizationLease BeginMutationAuthorization()
    {
        lock (LeaseGate)
            return new MutationAuthorizationLease(PeekMutationAuthorization());
    }

    /// <summary>
    /// Runs <paramref name="apply" /> under an authorization read fresh from the quarantine store,
    /// while no watcher event takes its sample: a receipt is never judged on a stale mode.
    /// </summary>
    internal static void WithFreshMutationAuthorization(Action apply)
    {
        lock (LeaseGate)
        {
            _ = ObserveMutationAuthorization();
            apply();
        }
    }

    /// <summary>
    /// True when a watcher event seen under <paramref name="observation" /> cannot be recorded on
    /// its own and needs a reconciliation: it was unauthorized and names a folder, a path whose
    /// read failed earlier, or falls in an epoch that already asked for a reconciliation.
    /// </summary>
    internal static bool WatcherMutationNeedsReconciliation(
        LocalMutationAuthorizationObservation observation,
        Func<bool> isDirectory,
        Func<bool> hasReadFailure)
    {
        if (observation.Authorized)
            return false;
        lock (LeaseGate)
        {
            if (_unauthorizedReconciliationEpoch == observation.Epoch)
                return true;
        }
        return isDirectory() || hasReadFailure();
    }

    /// <summary>
    /// Records that the current epoch's unauthorized changes must be reconciled by a scan; later
    /// unauthorized events of the same epoch defer to it too.
    /// </summary>
    internal static void RequireUnauthorizedReconciliation()
    {
        var epoch = PeekMutationAuthorization().Epoch;
        lock (LeaseGate)
            _unauthorizedReconciliationEpoch = epoch;
    }

    /// <summary>
    /// The identity of the quarantine row a watcher event placed for <paramref name="relativePath" />
    /// (<paramref name="quarantine" />), so the scheduled work can tell whether that same row is
    /// still the one held; null when the event holds none.
    /// </summary>
    internal static OwnWatcherHold? CaptureOwnWatcherHold(
        AuthorizationQuarantineEntry? quarantine,
        string relativePath)
        => quarantine is null
            ? null
            : new OwnWatcherHold(relativePath, quarantine.Revision, quarantine.Incarnation);

    /// <summary>
    /// While an authorized create is reconciled, its observation is the stamp under which the
    /// content's stability is judged; null (no scope) for unauthorized events.
    /// </summary>
    internal static IDisposable? EnterCreateStabilityStampIfNeeded(LocalMutationAuthorizationObservation observation)
    {
        if (!observation.Authorized)
            return null;
        var previous = CreateStabilityStamp.Value;
        CreateStabilityStamp.Value = observation;
        return new StabilityStampScope(previous);
    }

    /// <summary>The create stability stamp in force for this flow, or null outside one.</summary>
    internal static LocalMutationAuthorizationObservation? CurrentCreateStabilityStamp => CreateStabilityStamp.Value;

    private sealed class StabilityStampScope(LocalMutationAuthorizationObservation? previous) : IDisposable
    {
        public void Dispose() => CreateStabilityStamp.Value = previous;
    }
}
