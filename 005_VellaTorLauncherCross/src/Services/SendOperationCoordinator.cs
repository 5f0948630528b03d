/*
 * Asks an injected lookup for the cloud's record of the send in the current state's snapshot,
 * turns the answer into one observation, and returns whatever state SendOperationReducer builds
 * from the current state and that observation. A found record must match the snapshot's share-link
 * route, when the snapshot has one, and its fingerprint; otherwise the observation is a terminal
 * failure. Every observation carries the snapshot's operation id, user, device and session
 * generation. The class holds no state besides the lookup.
 */
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Determines a send's actual cloud outcome before opening link-ready, without restarting commit or scanning inboxes.</summary>
public sealed class SendOperationCoordinator
{
    private readonly ISendOperationLookup _lookup;
    /// <summary>
    /// Rejecting null here lets ReconcileAsync use the lookup without further checks.
    /// </summary>
    public SendOperationCoordinator(ISendOperationLookup lookup) => _lookup = lookup ?? throw new ArgumentNullException(nameof(lookup));

    public async Task<SendResultState> ReconcileAsync(SendResultState current, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(current);
        var lookup = await _lookup.LookupAsync(current.Snapshot, cancellationToken).ConfigureAwait(false);
        // The route check runs only for a found record when the snapshot has a route. A returned
        // route that fails to parse counts as a conflict, just like a different route.
        if (lookup.Status == SendLookupStatus.Found && current.Snapshot.ShareLinkRoute is { } expectedRoute)
        {
            if (!SendOperationFingerprint.TryParseShareLinkRoute(lookup.Route, out var actualRoute) || actualRoute != expectedRoute)
            {
                return SendOperationReducer.Reduce(current, Observation(SendObservationKind.TerminalFailure, "lookup_route_conflict"));
            }
        }
        // Only the returned fingerprint is trimmed, and case is ignored. A null returned
        // fingerprint matches only a null snapshot fingerprint.
        if (lookup.Status == SendLookupStatus.Found && !string.Equals(lookup.Fingerprint?.Trim(), current.Snapshot.Fingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return SendOperationReducer.Reduce(current, Observation(SendObservationKind.TerminalFailure, "lookup_fingerprint_conflict"));
        }
        // A found record with no result status is treated as still reconciling. It keeps the
        // lookup's activity id and reason code as given, while other statuses map to fixed kinds
        // with default reasons. An unlisted status throws.
        var observation = lookup.Status switch
        {
            SendLookupStatus.Found => new SendObservation(current.Snapshot.ClientOperationId, current.Snapshot.Principal.UserId, current.Snapshot.Principal.DeviceId, current.Snapshot.Principal.SessionGeneration, lookup.ResultStatus is { } resultStatus ? ToObservation(resultStatus) : SendObservationKind.Reconciling, lookup.ActivityId, lookup.ReasonCode),
            SendLookupStatus.AbsentWithinHorizon => Observation(SendObservationKind.RetryableFailure, "operation_absent"),
            SendLookupStatus.Conflict => Observation(SendObservationKind.TerminalFailure, "operation_conflict"),
            SendLookupStatus.Unauthorized => Observation(SendObservationKind.TerminalFailure, "operation_unauthorized"),
            SendLookupStatus.OutcomeUnknown => Observation(SendObservationKind.OutcomeUnknown, "outcome_unknown"),
            _ => throw new ArgumentOutOfRangeException(),
        };
        return SendOperationReducer.Reduce(current, observation);

        // Activity id is always null here. The lookup's reason code wins over the default, so
        // Conflict with no reason code gives "operation_conflict", but a reason code also replaces
        // "lookup_route_conflict".
        SendObservation Observation(SendObservationKind kind, string reason) =>
            new SendObservation(current.Snapshot.ClientOperationId, current.Snapshot.Principal.UserId, current.Snapshot.Principal.DeviceId, current.Snapshot.Principal.SessionGeneration, kind, null, lookup.ReasonCode ?? reason);
    }

    /// <summary>
    /// Maps each result status to the observation kind of the same meaning, with the two failed
    /// statuses renamed. Any other value throws.
    /// </summary>
    private static SendObservationKind ToObservation(SendResultStatus status) => status switch
    {
        SendResultStatus.Uploading => SendObservationKind.Uploading,
        SendResultStatus.Publishing => SendObservationKind.Publishing,
        SendResultStatus.Reconciling => SendObservationKind.Reconciling,
        SendResultStatus.WaitingForDevice => SendObservationKind.WaitingForDevice,
        SendResultStatus.WaitingForAccept => SendObservationKind.WaitingForAccept,
        SendResultStatus.LinkReady => SendObservationKind.LinkReady,
        SendResultStatus.Delivered => SendObservationKind.Delivered,
        SendResultStatus.Applied => SendObservationKind.Applied,
        SendResultStatus.Copied => SendObservationKind.Copied,
        SendResultStatus.Accepted => SendObservationKind.Accepted,
        SendResultStatus.Declined => SendObservationKind.Declined,
        SendResultStatus.Recalled => SendObservationKind.Recalled,
        SendResultStatus.Expired => SendObservationKind.Expired,
        SendResultStatus.Revoked => SendObservationKind.Revoked,
        SendResultStatus.FailedRetryable => SendObservationKind.RetryableFailure,
        SendResultStatus.FailedTerminal => SendObservationKind.TerminalFailure,
        SendResultStatus.OutcomeUnknown => SendObservationKind.OutcomeUnknown,
        _ => throw new ArgumentOutOfRangeException(nameof(status)),
    };
}
