/*
 * Builds a validated, fingerprinted record of one send operation for one user, device and session,
 * then folds later observations into its result status through a per-route state machine.
 * SendOperationPrincipal holds the trimmed identity. SendOperationSnapshot binds that identity to
 * the operation, an optional share-link route and a fingerprint that its constructor recomputes
 * and must match. Create computes that fingerprint and then goes through the same constructor.
 * SendOperationReducer.Reduce reads the snapshot held in a SendResultState, drops observations
 * meant for another operation or session, maps the observation kind to a status, and applies only
 * the moves the route allows.
 */
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.State;

public sealed record SendOperationPrincipal
{
    /// <summary>
    /// Validation runs before trimming, so a whitespace-only id is rejected, while " u1 " is stored
    /// as "u1". Record equality then compares the trimmed values.
    /// </summary>
    public SendOperationPrincipal(
        string userId,
        string deviceId,
        long sessionGeneration)
    {
        if (string.IsNullOrWhiteSpace(userId)) throw new ArgumentException("A user id is required.", nameof(userId));
        if (string.IsNullOrWhiteSpace(deviceId)) throw new ArgumentException("A device id is required.", nameof(deviceId));
        // Only negative generations are rejected, so zero is a valid generation.
        if (sessionGeneration < 0) throw new ArgumentOutOfRangeException(nameof(sessionGeneration));
        UserId = userId.Trim();
        DeviceId = deviceId.Trim();
        SessionGeneration = sessionGeneration;
    }

    public string UserId { get; }
    public string DeviceId { get; }
    public long SessionGeneration { get; }
}

public sealed record SendOperationSnapshot
{
    public SendOperationSnapshot(
        string clientOperationId,
        SendOperationPrincipal principal,
        SendOperation operation,
        string fingerprint,
        DateTimeOffset createdAtUtc,
        SendShareLinkLookupRoute? shareLinkRoute = null)
    {
        // Together with the two route checks below, this makes a share-link route present exactly
        // when the operation is FileToLink.
        if (string.IsNullOrWhiteSpace(clientOperationId))
            throw new ArgumentException("A client operation id is required.", nameof(clientOperationId));
        Principal = principal ?? throw new ArgumentNullException(nameof(principal));
        Operation = operation ?? throw new ArgumentNullException(nameof(operation));
        if (string.IsNullOrWhiteSpace(fingerprint))
            throw new ArgumentException("An operation fingerprint is required.", nameof(fingerprint));
        if (operation is SendOperation.FileToLink && shareLinkRoute is null)
            throw new ArgumentException(
                "A share-link lookup route is required for FileToLink snapshots.",
                nameof(shareLinkRoute));
        if (operation is not SendOperation.FileToLink && shareLinkRoute is not null)
            throw new ArgumentException(
                "A share-link lookup route is only valid for FileToLink snapshots.",
                nameof(shareLinkRoute));
        // A supplied fingerprint such as " ab12 " is normalized to "AB12" and then compared
        // ordinally with the recomputed value. A match therefore needs the computed form to
        // contain no lowercase letters.
        var normalizedFingerprint = fingerprint.Trim().ToUpperInvariant();
        // FileToLink fingerprints also receive the user id, device id and lookup route. Every
        // other operation is fingerprinted from the operation alone.
        var recomputedFingerprint = operation switch
        {
            SendOperation.FileToLink link => SendOperationFingerprint.ComputeShareLink(
                link,
                principal.UserId,
                principal.DeviceId,
                shareLinkRoute!.Value),
            _ => SendOperationFingerprint.Compute(operation),
        };
        // A snapshot can only exist with a fingerprint that matches what this code derives, so a
        // stale or hand-edited fingerprint fails construction.
        if (!normalizedFingerprint.Equals(
                recomputedFingerprint,
                StringComparison.Ordinal))
            throw new ArgumentException(
                "The operation fingerprint does not match the typed operation.", nameof(fingerprint));
        ClientOperationId = clientOperationId.Trim();
        Fingerprint = normalizedFingerprint;
        CreatedAtUtc = createdAtUtc;
        ShareLinkRoute = shareLinkRoute;
    }

    public string ClientOperationId { get; }
    public SendOperationPrincipal Principal { get; }
    public SendOperation Operation { get; }
    public string Fingerprint { get; }
    public DateTimeOffset CreatedAtUtc { get; }
    public SendShareLinkLookupRoute? ShareLinkRoute { get; }

    /// <summary>
    /// Derives the fingerprint itself, so callers only supply identity and operation. The
    /// constructor still recomputes the fingerprint and checks the route. A missing timestamp
    /// becomes the current UTC time.
    /// </summary>
    public static SendOperationSnapshot Create(
        string clientOperationId,
        SendOperationPrincipal principal,
        SendOperation operation,
        DateTimeOffset? createdAtUtc = null,
        SendShareLinkLookupRoute? shareLinkRoute = null)
    {
        ArgumentNullException.ThrowIfNull(principal);
        ArgumentNullException.ThrowIfNull(operation);
        var fingerprint = operation is SendOperation.FileToLink link
            ? SendOperationFingerprint.ComputeShareLink(
                link,
                principal.UserId,
                principal.DeviceId,
                shareLinkRoute ?? throw new ArgumentException(
                    "A share-link lookup route is required for FileToLink snapshots.",
                    nameof(shareLinkRoute)))
            : SendOperationFingerprint.Compute(operation);
        return new SendOperationSnapshot(
            clientOperationId.Trim(),
            principal,
            operation,
            fingerprint,
            createdAtUtc ?? DateTimeOffset.UtcNow,
            shareLinkRoute);
    }
}

public static class SendOperationReducer
{
    /// <summary>
    /// Returns either the unchanged current instance or a copy with a new status. An ignored
    /// observation is never reported as an error, except an unknown kind that passes the guards.
    /// </summary>
    public static SendResultState Reduce(SendResultState current, SendObservation observation)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(observation);

        // Observations for another operation, user, device or session generation are dropped, and
        // so are observations after the current state reports itself terminal. Comparisons are
        // ordinal and the observation ids are not trimmed, so an observation with user " u1" does
        // not match a snapshot holding "u1".
        if (!current.Snapshot.ClientOperationId.Equals(
                observation.ClientOperationId,
                StringComparison.Ordinal)
            || !current.Snapshot.Principal.UserId.Equals(
                observation.UserId,
                StringComparison.Ordinal)
            || !current.Snapshot.Principal.DeviceId.Equals(
                observation.DeviceId,
                StringComparison.Ordinal)
            || current.Snapshot.Principal.SessionGeneration != observation.SessionGeneration
            || current.IsTerminal)
            return current;

        // An unmapped kind throws only after the identity and terminal guards have passed.
        var next = observation.Kind switch
        {
            SendObservationKind.Uploading => SendResultStatus.Uploading,
            SendObservationKind.Publishing => SendResultStatus.Publishing,
            SendObservationKind.Reconciling => SendResultStatus.Reconciling,
            SendObservationKind.WaitingForDevice => SendResultStatus.WaitingForDevice,
            SendObservationKind.WaitingForAccept => SendResultStatus.WaitingForAccept,
            SendObservationKind.LinkReady => SendResultStatus.LinkReady,
            SendObservationKind.Delivered => SendResultStatus.Delivered,
            SendObservationKind.Applied => SendResultStatus.Applied,
            SendObservationKind.Copied => SendResultStatus.Copied,
            SendObservationKind.Accepted => SendResultStatus.Accepted,
            SendObservationKind.Declined => SendResultStatus.Declined,
            SendObservationKind.Recalled => SendResultStatus.Recalled,
            SendObservationKind.Expired => SendResultStatus.Expired,
            SendObservationKind.Revoked => SendResultStatus.Revoked,
            SendObservationKind.RetryableFailure => SendResultStatus.FailedRetryable,
            SendObservationKind.TerminalFailure => SendResultStatus.FailedTerminal,
            SendObservationKind.OutcomeUnknown => SendResultStatus.OutcomeUnknown,
            _ => throw new ArgumentOutOfRangeException(nameof(observation))
        };
        // A move the route does not permit is ignored silently, leaving the status unchanged.
        if (!IsAllowedTransition(current.Snapshot.Operation.Route, current.Status, next)) return current;
        // ActivityId keeps its old value when the observation carries none. ReasonCode is replaced
        // every time: with the observation's code, or the default for Expired or Revoked, or
        // otherwise null. So a move to Publishing without a reason clears an earlier code.
        return current with
        {
            Status = next,
            ActivityId = observation.ActivityId ?? current.ActivityId,
            ReasonCode = observation.ReasonCode ?? TerminalReason(next)
        };
    }

    /// <summary>
    /// The checks run in order, and the first one that decides returns. For example, on
    /// FileToContact, Publishing to Declined falls through to the route table and is allowed.
    /// Declined to Publishing is refused because Declined is terminal.
    /// </summary>
    private static bool IsAllowedTransition(
        SendOperationRoute route,
        SendResultStatus current,
        SendResultStatus next)
    {
        // Membership in the route's status set comes first. LinkReady on a FileToOwnDevice route
        // is refused even from Uploading.
        if (!IsAllowedStatus(route, next)) return false;
        // Repeating the current status is accepted. The state is then rewritten with the new
        // activity id and reason code.
        if (current == next) return true;
        // Accepted, LinkReady and the waiting statuses are not terminal, so they can still move
        // on.
        if (IsTerminal(current)) return false;
        // Failure and unknown-outcome statuses can be reached from any non-terminal status,
        // including Uploading.
        if (next is SendResultStatus.FailedRetryable or SendResultStatus.FailedTerminal or SendResultStatus.OutcomeUnknown) return true;
        // Leaving FailedRetryable or OutcomeUnknown allows any status the route permits, including
        // a return to Uploading.
        if (current is SendResultStatus.FailedRetryable or SendResultStatus.OutcomeUnknown) return true;
        // Uploading may jump straight to any allowed status, for example from Uploading to
        // Delivered.
        if (current == SendResultStatus.Uploading) return true;

        // The route tables never move from Publishing or Reconciling back to Uploading or to each
        // other. Those moves happen only through the failure or recovery rules above.
        return route switch
        {
            SendOperationRoute.FileToOwnDevice or SendOperationRoute.FileToOwnDeviceAfterPrepare =>
                IsFileToOwnDeviceTransition(current, next),
            SendOperationRoute.FileToContact or SendOperationRoute.FileToContactAfterPrepare =>
                IsFileToContactTransition(current, next),
            SendOperationRoute.FileToLink => IsFileToLinkTransition(current, next),
            SendOperationRoute.ClipboardToOwnDevice =>
                IsClipboardToOwnDeviceTransition(current, next),
            SendOperationRoute.ClipboardToContact =>
                IsClipboardToContactTransition(current, next),
            _ => false
        };
    }

    private static bool IsFileToOwnDeviceTransition(
        SendResultStatus current,
        SendResultStatus next)
        => current switch
        {
            SendResultStatus.Publishing or SendResultStatus.Reconciling =>
                next is SendResultStatus.WaitingForDevice or SendResultStatus.Delivered or
                    SendResultStatus.Recalled or SendResultStatus.Expired,
            SendResultStatus.WaitingForDevice =>
                next is SendResultStatus.Delivered or SendResultStatus.Recalled or
                    SendResultStatus.Expired,
            _ => false,
        };

    /// <summary>
    /// Accepted is an intermediate state here. After acceptance the file can still be delivered,
    /// declined, recalled or expire.
    /// </summary>
    private static bool IsFileToContactTransition(
        SendResultStatus current,
        SendResultStatus next)
        => current switch
        {
            SendResultStatus.Publishing or SendResultStatus.Reconciling =>
                next is SendResultStatus.WaitingForAccept or SendResultStatus.Delivered or
                    SendResultStatus.Accepted or SendResultStatus.Declined or
                    SendResultStatus.Recalled or SendResultStatus.Expired,
            SendResultStatus.WaitingForAccept =>
                next is SendResultStatus.Delivered or SendResultStatus.Accepted or
                    SendResultStatus.Declined or SendResultStatus.Recalled or
                    SendResultStatus.Expired,
            SendResultStatus.Accepted =>
                next is SendResultStatus.Delivered or SendResultStatus.Declined or
                    SendResultStatus.Recalled or SendResultStatus.Expired,
            _ => false,
        };

    /// <summary>
    /// Links cannot be recalled. LinkReady only ends by expiring or being revoked.
    /// </summary>
    private static bool IsFileToLinkTransition(
        SendResultStatus current,
        SendResultStatus next)
        => current switch
        {
            SendResultStatus.Publishing or SendResultStatus.Reconciling =>
                next is SendResultStatus.LinkReady or SendResultStatus.Expired or
                    SendResultStatus.Revoked,
            SendResultStatus.LinkReady =>
                next is SendResultStatus.Expired or SendResultStatus.Revoked,
            _ => false,
        };

    private static bool IsClipboardToOwnDeviceTransition(
        SendResultStatus current,
        SendResultStatus next)
        => current switch
        {
            SendResultStatus.Publishing or SendResultStatus.Reconciling =>
                next is SendResultStatus.WaitingForDevice or SendResultStatus.Applied or
                    SendResultStatus.Recalled or SendResultStatus.Expired,
            SendResultStatus.WaitingForDevice =>
                next is SendResultStatus.Applied or SendResultStatus.Recalled or
                    SendResultStatus.Expired,
            _ => false,
        };

    /// <summary>
    /// Mirrors the file-to-contact table, with Copied in place of Delivered as the successful end.
    /// </summary>
    private static bool IsClipboardToContactTransition(
        SendResultStatus current,
        SendResultStatus next)
        => current switch
        {
            SendResultStatus.Publishing or SendResultStatus.Reconciling =>
                next is SendResultStatus.WaitingForAccept or SendResultStatus.Copied or
                    SendResultStatus.Accepted or SendResultStatus.Declined or
                    SendResultStatus.Recalled or SendResultStatus.Expired,
            SendResultStatus.WaitingForAccept =>
                next is SendResultStatus.Copied or SendResultStatus.Accepted or
                    SendResultStatus.Declined or SendResultStatus.Recalled or
                    SendResultStatus.Expired,
            SendResultStatus.Accepted =>
                next is SendResultStatus.Copied or SendResultStatus.Declined or
                    SendResultStatus.Recalled or SendResultStatus.Expired,
            _ => false,
        };

    /// <summary>
    /// FailedRetryable and OutcomeUnknown are left out, which lets the reducer leave them on a
    /// later observation.
    /// </summary>
    private static bool IsTerminal(SendResultStatus status)
        => status is SendResultStatus.Delivered
            or SendResultStatus.Applied or SendResultStatus.Copied or SendResultStatus.Declined
            or SendResultStatus.Recalled or SendResultStatus.Expired or SendResultStatus.Revoked
            or SendResultStatus.FailedTerminal;

    /// <summary>
    /// Only Expired and Revoked have a default reason code. Every other status falls back to null
    /// when the observation gives none.
    /// </summary>
    private static string? TerminalReason(SendResultStatus status)
        => status == SendResultStatus.Expired
            ? "operation_expired"
            : status == SendResultStatus.Revoked ? "operation_revoked" : null;

    /// <summary>
    /// Every route accepts Uploading, Publishing, Reconciling, Expired and the three failure or
    /// unknown statuses. Each route then adds its own success and interim statuses. An unlisted
    /// route allows nothing, so every observation for it is ignored.
    /// </summary>
    private static bool IsAllowedStatus(SendOperationRoute route, SendResultStatus status)
        => route switch
        {
            SendOperationRoute.FileToOwnDevice or SendOperationRoute.FileToOwnDeviceAfterPrepare =>
                status is SendResultStatus.Uploading or SendResultStatus.Publishing or
                    SendResultStatus.Reconciling or SendResultStatus.WaitingForDevice or
                    SendResultStatus.Delivered or SendResultStatus.Recalled or
                    SendResultStatus.Expired or SendResultStatus.FailedRetryable or
                    SendResultStatus.FailedTerminal or SendResultStatus.OutcomeUnknown,
            SendOperationRoute.FileToContact or SendOperationRoute.FileToContactAfterPrepare =>
                status is SendResultStatus.Uploading or SendResultStatus.Publishing or
                    SendResultStatus.Reconciling or SendResultStatus.WaitingForAccept or
                    SendResultStatus.Delivered or SendResultStatus.Accepted or
                    SendResultStatus.Declined or SendResultStatus.Recalled or
                    SendResultStatus.Expired or SendResultStatus.FailedRetryable or
                    SendResultStatus.FailedTerminal or SendResultStatus.OutcomeUnknown,
            SendOperationRoute.FileToLink =>
                status is SendResultStatus.Uploading or SendResultStatus.Publishing or
                    SendResultStatus.Reconciling or SendResultStatus.LinkReady or
                    SendResultStatus.Expired or SendResultStatus.Revoked or
                    SendResultStatus.FailedRetryable or SendResultStatus.FailedTerminal or
                    SendResultStatus.OutcomeUnknown,
            SendOperationRoute.ClipboardToOwnDevice =>
                status is SendResultStatus.Uploading or SendResultStatus.Publishing or
                    SendResultStatus.Reconciling or SendResultStatus.WaitingForDevice or
                    SendResultStatus.Applied or SendResultStatus.Recalled or
                    SendResultStatus.Expired or SendResultStatus.FailedRetryable or
                    SendResultStatus.FailedTerminal or SendResultStatus.OutcomeUnknown,
            SendOperationRoute.ClipboardToContact =>
                status is SendResultStatus.Uploading or SendResultStatus.Publishing or
                    SendResultStatus.Reconciling or SendResultStatus.WaitingForAccept or
                    SendResultStatus.Copied or SendResultStatus.Accepted or
                    SendResultStatus.Declined or SendResultStatus.Recalled or
                    SendResultStatus.Expired or SendResultStatus.FailedRetryable or
                    SendResultStatus.FailedTerminal or SendResultStatus.OutcomeUnknown,
            _ => false,
        };
}
