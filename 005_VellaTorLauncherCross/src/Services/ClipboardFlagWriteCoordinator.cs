/*
 * Tracks on/off flag writes per device. Each Begin issues a ticket carrying an increasing
 * generation, and each server reply is passed back through Complete. ObserveConfirmed applies
 * server-reported state. For every device the class keeps the confirmed value with its server
 * stamp, the newest desired value, the newest pending write and the set of generations still
 * awaiting replies. Once all replies have come back, Complete tells the caller to reassert if the
 * server ended on a value other than the newest request.
 */
namespace VellaTor.Launcher.Cross.Services;

internal sealed class ClipboardFlagWriteCoordinator
{
    internal readonly record struct WriteTicket(string DeviceId, bool Desired, long Generation);
    private readonly record struct PendingWrite(long Generation, bool Desired);
    /// <summary>
    /// A `with` expression copies the HashSet reference, so every version of a device's state
    /// shares one OutstandingWrites set, which is changed in place.
    /// </summary>
    private sealed record DeviceState(
        bool Confirmed,
        long ConfirmedStamp,
        long LatestGeneration,
        bool LatestDesired,
        PendingWrite? Pending,
        HashSet<long> OutstandingWrites);

    private readonly Dictionary<string, DeviceState> _states =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared by all devices and not reset by Reset, so generations keep increasing for the
    /// coordinator's lifetime.
    /// </summary>
    private long _generation;
    private TransferOperationContext? _owner;

    internal void BindOwner(TransferOperationContext owner)
    {
        // Binding the owner that is already bound keeps all state. Binding a different owner first
        // discards every device's state.
        if (_owner is { } current && current.Matches(owner)) return;

        Reset();
        _owner = owner;
    }

    internal void Reset()
    {
        _states.Clear();
        _owner = null;
    }

    internal void ObserveConfirmed(string deviceId, bool confirmed, long serverStamp)
    {
        var normalized = Normalize(deviceId);
        if (_states.TryGetValue(normalized, out var state))
        {
            // Older server observations are ignored, while an equal stamp still applies.
            if (serverStamp < state.ConfirmedStamp) return;
            // With no write in flight, the desired value follows the server. Otherwise the newest
            // request remains the goal.
            _states[normalized] = state.OutstandingWrites.Count == 0
                ? state with { Confirmed = confirmed, ConfirmedStamp = serverStamp, LatestDesired = confirmed }
                : state with { Confirmed = confirmed, ConfirmedStamp = serverStamp };
            return;
        }
        _states[normalized] = new DeviceState(
            confirmed, serverStamp, 0, confirmed, null, []);
    }

    internal WriteTicket Begin(string deviceId, bool desired)
    {
        var normalized = Normalize(deviceId);
        var ticket = new WriteTicket(normalized, desired, ++_generation);
        // For a device not yet seen, the confirmed value is assumed to be the opposite of the
        // requested one.
        var confirmed = _states.TryGetValue(normalized, out var existing)
            ? existing.Confirmed
            : !desired;
        var writes = existing?.OutstandingWrites ?? [];
        writes.Add(ticket.Generation);
        // The new write becomes the pending one and replaces any earlier pending write, which
        // stays in the outstanding set.
        _states[normalized] = new DeviceState(
            confirmed,
            existing?.ConfirmedStamp ?? 0,
            ticket.Generation,
            desired,
            new PendingWrite(ticket.Generation, desired),
            writes);
        return ticket;
    }

    internal bool TryGetDesired(string deviceId, out bool desired)
    {
        if (_states.TryGetValue(Normalize(deviceId), out var state))
        {
            if (state.Pending is { Desired: var pendingDesired })
            {
                desired = pendingDesired;
                return true;
            }
            // Once the pending write has completed, older replies may still be outstanding, so the
            // newest desired value is reported until they drain.
            if (state.OutstandingWrites.Count > 0)
            {
                desired = state.LatestDesired;
                return true;
            }
        }
        desired = false;
        return false;
    }

    internal bool IsCurrent(WriteTicket ticket)
    {
        if (!_states.TryGetValue(ticket.DeviceId, out var state)) return false;
        return state.Pending?.Generation == ticket.Generation;
    }

    internal bool Complete(
        WriteTicket ticket,
        bool succeeded,
        long serverStamp,
        out bool confirmed,
        out bool needsReassert,
        out bool reassertDesired)
    {
        if (!_states.TryGetValue(ticket.DeviceId, out var state) ||
            !state.OutstandingWrites.Contains(ticket.Generation))
        {
            // An unknown ticket or an already completed one changes nothing. It reports the
            // opposite of the ticket's desired value as confirmed.
            confirmed = !ticket.Desired;
            needsReassert = false;
            reassertDesired = confirmed;
            return false;
        }
        // A success is applied only if its stamp is not older than the confirmed one.
        if (succeeded && serverStamp >= state.ConfirmedStamp)
            state = state with { Confirmed = ticket.Desired, ConfirmedStamp = serverStamp };

        var current = state.Pending?.Generation == ticket.Generation;
        if (current)
            state = state with { Pending = null };
        state.OutstandingWrites.Remove(ticket.Generation);
        // If the newest write fails, the goal rolls back to the confirmed value, so no reassert is
        // requested for it.
        if (current && !succeeded)
            state = state with { LatestDesired = state.Confirmed };

        // Only the final reply may replay the newest generation. Reasserting after every
        // acknowledgement lets OFF ... ON produce ON, OFF, ON during a race; the latest
        // generation is the sole convergence source once its batch drains.
        needsReassert = state.OutstandingWrites.Count == 0 && !current && state.Confirmed != state.LatestDesired;
        reassertDesired = state.LatestDesired;
        _states[ticket.DeviceId] = state;
        confirmed = state.Confirmed;
        // Returns true only for the reply to the pending write.
        return current;
    }

    internal void Abandon(WriteTicket ticket)
    {
        if (!_states.TryGetValue(ticket.DeviceId, out var state) ||
            !state.OutstandingWrites.Remove(ticket.Generation))
            return;
        // Abandoning the pending write rolls the goal back to the confirmed value. Abandoning an
        // older write only removes it from the outstanding set.
        if (state.Pending?.Generation == ticket.Generation)
            state = state with { Pending = null, LatestDesired = state.Confirmed };
        _states[ticket.DeviceId] = state;
    }

    /// <summary>
    /// Null becomes an empty string and surrounding whitespace is trimmed. The dictionary also
    /// compares keys ignoring case.
    /// </summary>
    private static string Normalize(string deviceId) => (deviceId ?? string.Empty).Trim();
}
