using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>
/// Records which polling failures have already been reported for the current transfer context.
/// Every member takes the one gate lock.
/// </summary>
internal sealed class ManualTransferPollEpisodes
{
    private readonly object _gate = new();
    private readonly HashSet<(ManualTransferPollSource Source, string Fingerprint, string Scope)> _reported = [];
    private readonly Dictionary<ManualTransferPollSource, int> _sessionMismatches = [];
    private TransferOperationContext? _owner;

    internal const int SessionMismatchEscalation = 3;

    internal void CaptureOnce(
        TransferOperationContext context,
        ManualTransferPollSource source,
        ManualTransferPollRefusal refusal,
        Action capture)
    {
        lock (_gate)
        {
            AdoptOwner(context);
            // Any refusal other than a session change breaks a run of session mismatches for this
            // source, so escalation needs consecutive mismatches.
            if (refusal.Code != "manual_e2e_session_changed")
            {
                _sessionMismatches.Remove(source);
            }

            // A failure is identified by source, fingerprint and scope; the same fingerprint under
            // another scope or source is reported separately.
            var key = (source, refusal.Fingerprint, refusal.Scope);
            if (_reported.Contains(key))
            {
                return;
            }

            // Marks the key only after capture returns, so if capture throws, the same failure is
            // captured again on the next poll.
            capture();
            _reported.Add(key);
        }
    }

    internal void Healthy(TransferOperationContext context, ManualTransferPollSource source)
    {
        lock (_gate)
        {
            // A healthy poll from a context that does not own the episodes is ignored, so a stale
            // operation cannot reset the current one's state.
            if (_owner is { } owner && owner.Matches(context))
            {
                _reported.RemoveWhere(key => key.Source == source);
                _sessionMismatches.Remove(source);
            }
        }
    }

    internal bool SessionMismatchPersists(TransferOperationContext context, ManualTransferPollSource source)
    {
        lock (_gate)
        {
            AdoptOwner(context);
            // With an escalation threshold of 3, the third consecutive mismatch for one source
            // returns true, as does every mismatch after it until the count is reset.
            var count = _sessionMismatches.GetValueOrDefault(source) + 1;
            _sessionMismatches[source] = count;
            return count >= SessionMismatchEscalation;
        }
    }

    internal static bool EscalatesWhenCurrent(
        ManualTransferPollEpisodes episodes,
        bool contextCurrent,
        TransferOperationContext context,
        ManualTransferPollSource source) => contextCurrent && episodes.SessionMismatchPersists(context, source);

    /// <summary>
    /// A new owning context starts with no reported failures and no mismatch counts; the same
    /// context keeps its state.
    /// </summary>
    private void AdoptOwner(TransferOperationContext context)
    {
        if (_owner is { } owner && owner.Matches(context)) return;
        _owner = context;
        _reported.Clear();
        _sessionMismatches.Clear();
    }

    internal bool IsOpen(TransferOperationContext? context, string fingerprint)
    {
        lock (_gate)
        {
            // Checks every source for the fingerprint, and returns false for a null context or for
            // a context that is not the owner.
            return context is { } currentContext && _owner is { } owner && owner.Matches(currentContext)
                && _reported.Any(key => string.Equals(key.Fingerprint, fingerprint, StringComparison.Ordinal));
        }
    }
}
