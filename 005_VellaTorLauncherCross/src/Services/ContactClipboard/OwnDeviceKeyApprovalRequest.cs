using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Invites;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal static class OwnDeviceKeyApprovalRequest
{
    public const string NoFolder = "no_folder";
    public const string AccountChanged = "account_changed";

    /// <summary>
    /// Reuse this device's own pending key request when the server still lists
    /// one; otherwise, when allowed, create an invite and consume it to raise a
    /// fresh request. Returns the normalized request id or an error code.
    /// </summary>
    public static async Task<OwnDeviceKeyApprovalRequestOutcome> FindOrCreateAsync(
        InviteService invites,
        string accessToken,
        string folderId,
        string deviceId,
        string deviceName,
        string platform,
        string e2ePublicKeyBase64,
        CancellationToken cancellationToken,
        bool allowCreate = true,
        Action<CancellationToken>? check = null)
    {
        ArgumentNullException.ThrowIfNull(invites);
        // The cancellation token and the checkCurrent callback are consulted before and after
        // every await, so a sign-out or a superseded request stops the sequence between server
        // calls.
        CheckCurrent();
        if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(deviceId)
            || string.IsNullOrWhiteSpace(e2ePublicKeyBase64))
            return new OwnDeviceKeyApprovalRequestOutcome(null, "invalid_request", false);

        // A blank folder id falls back to the account scope; a non-blank one is trimmed when the
        // invite is created.
        folderId = string.IsNullOrWhiteSpace(folderId) ? "account" : folderId;
        var pending = await invites.ListPendingJoinRequestsAsync(accessToken, cancellationToken);
        CheckCurrent();
        if (!pending.IsSuccess || pending.Value is null)
            return new OwnDeviceKeyApprovalRequestOutcome(null, $"list_failed_{pending.FailureReason}", false);

        // The first listed request matching this device and key is reused, so a second request is
        // not raised while one is still pending.
        var existing = pending.Value.Requests.FirstOrDefault(request => IsOwnRequest(request, deviceId, e2ePublicKeyBase64));
        if (existing is not null)
        {
            // An existing request whose id does not parse as a non-empty Guid yields
            // invalid_response rather than raising a fresh request.
            var existingId = NormalizeRequestId(existing.JoinRequestId);
            return existingId is not null
                ? new OwnDeviceKeyApprovalRequestOutcome(existingId, null, true)
                : new OwnDeviceKeyApprovalRequestOutcome(null, "invalid_response", false);
        }

        // With allowCreate false the call only looks and never writes to the server.
        if (!allowCreate)
            return new OwnDeviceKeyApprovalRequestOutcome(null, "no_pending_request", false);

        CheckCurrent();
        // The invite is created only to be consumed straight away by this same device, which is
        // what raises the join request.
        var invite = await invites.CreateInviteAsync(folderId.Trim(), deviceId, deviceName, 60, null, "account", accessToken, null, cancellationToken);
        CheckCurrent();
        if (!invite.IsSuccess || invite.Value is null)
            return new OwnDeviceKeyApprovalRequestOutcome(null,
                invite.FailureReason == InviteFailureReason.FolderNotFound ? NoFolder : $"invite_create_failed_{invite.FailureReason}",
                false);

        if (!InviteLinkBuilder.TryParseJoinUrl(invite.Value.JoinUrl, out var inviteId, out var inviteSecret))
            return new OwnDeviceKeyApprovalRequestOutcome(null, "invite_link_invalid", false);

        CheckCurrent();
        var consumed = await invites.ConsumeInviteAsync(inviteId, inviteSecret, deviceId, deviceName, platform, null, null,
            e2ePublicKeyBase64, accessToken, cancellationToken);
        CheckCurrent();
        if (!consumed.IsSuccess || consumed.Value is null)
            return new OwnDeviceKeyApprovalRequestOutcome(null, $"invite_consume_failed_{consumed.FailureReason}", false);

        // A consumed invite with no join request id is reported separately from an id that is
        // present but not a valid Guid.
        if (string.IsNullOrWhiteSpace(consumed.Value.JoinRequestId))
            return new OwnDeviceKeyApprovalRequestOutcome(null, "join_request_missing", false);

        var requestId = NormalizeRequestId(consumed.Value.JoinRequestId);
        // The final flag is true only for a reused request; a newly raised request reports false.
        return requestId is not null
            ? new OwnDeviceKeyApprovalRequestOutcome(requestId, null, false)
            : new OwnDeviceKeyApprovalRequestOutcome(null, "invalid_response", false);

        void CheckCurrent()
        {
            cancellationToken.ThrowIfCancellationRequested();
            check?.Invoke(cancellationToken);
        }
    }

    /// <summary>
    /// Reduces an error code to a short lowercase token of letters and
    /// underscores; anything else becomes "other".
    /// </summary>
    public static string? BoundedCode(string? code)
    {
        var normalized = code?.ToLowerInvariant();
        // Codes longer than 48 characters, or holding digits or other symbols, become "other"; a
        // null code stays null because the null-conditional leaves it null and the pattern then
        // fails.
        return normalized is { Length: > 0 and <= 48 }
               && normalized.All(static c => c is >= 'a' and <= 'z' or '_')
            ? normalized
            : "other";
    }

    /// <summary>
    /// Resume a recorded request: inspect the joining device's grant, and fall
    /// back to the pending list when the grant is not found.
    /// </summary>
    public static Task<ResumeOutcome> ResumeAsync(
        ContactClipboardCoordinator coordinator,
        InviteService invites,
        string accessToken,
        OwnDeviceKeyRequestRecord record,
        CancellationToken cancellationToken)
    {
        if (!Guid.TryParse(record.JoinRequestId, out var requestId))
            return Task.FromResult(new ResumeOutcome(ResumeState.Gone, null, false, "invalid_request"));

        // The unparsed record id is handed to the pending check, which normalises it again, so
        // either spelling matches the server's.
        return ResumeAsync(token => coordinator.InspectJoiningDeviceGrantAsync(requestId, token),
            token => CheckPendingAsync(invites, accessToken, record.JoinRequestId, token), cancellationToken);
    }

    /// <summary>
    /// True exactly when the two strings name the same request. Normalised with
    /// the same Guid parse the recovery record is saved through, because a
    /// server that writes the same request id in a different spelling or case
    /// names the same request. A string that is not a request id never matches.
    /// </summary>
    internal static bool SameRequestId(string? left, string? right)
    {
        var normalizedLeft = NormalizeRequestId(left);
        // Two ids that both fail to parse are unequal, so two malformed strings never count as the
        // same request.
        return normalizedLeft is not null
               && string.Equals(normalizedLeft, NormalizeRequestId(right), StringComparison.Ordinal);
    }

    internal static async Task<PendingCheck> CheckPendingAsync(
        InviteService invites,
        string accessToken,
        string? joinRequestId,
        CancellationToken cancellationToken)
    {
        // An unusable id is rejected before any server call.
        if (NormalizeRequestId(joinRequestId) is null)
            return new PendingCheck(false, false, "invalid_request");

        var pending = await invites.ListPendingJoinRequestsAsync(accessToken, cancellationToken);
        if (!pending.IsSuccess || pending.Value is null)
            return new PendingCheck(false, false, $"list_failed_{pending.FailureReason}");

        return new PendingCheck(true, pending.Value.Requests.Any(request =>
            SameRequestId(request.JoinRequestId, joinRequestId)), null);
    }

    // The resume completed under the account it was started for. A sign-out
    // while it was awaiting reports the outcome as unavailable instead.
    internal static async Task<ResumeOutcome> ResumeForAccountAsync(
        Func<Task<ResumeOutcome>> resume,
        Func<bool> accountStillCurrent)
    {
        var outcome = await resume();
        // The account is checked only after the resume finishes, so a sign-out during any await
        // discards the result with AccountChanged.
        return accountStillCurrent() ? outcome : new ResumeOutcome(ResumeState.Unavailable, null, false, AccountChanged);
    }

    // Refuse a settlement already in flight once the session it was started
    // for no longer stands.
    internal static async Task<bool> ApplyIfCurrentAsync<T>(
        Func<Task<T>> operation,
        Func<bool> requestStillCurrent,
        Action<T> apply)
    {
        // Current-ness is checked both before starting and after the await; apply runs only if
        // both checks pass.
        if (!requestStillCurrent())
            return false;

        var result = await operation();
        if (!requestStillCurrent())
            return false;

        apply(result);
        return true;
    }

    internal static async Task<ResumeOutcome> ResumeAsync(
        Func<CancellationToken, Task<ContactClipboardDeviceGrantOutcome>> inspectGrant,
        Func<CancellationToken, Task<PendingCheck>> checkPending,
        CancellationToken cancellationToken)
    {
        var grant = await inspectGrant(cancellationToken);
        // Only a confirmation that actually carries a security code counts; ConfirmationRequired
        // without a code falls through to the error-code check below and reports Unavailable.
        if (grant.Status == ContactClipboardDeviceGrantStatus.ConfirmationRequired && grant.SecurityCode is not null)
            return new ResumeOutcome(ResumeState.ConfirmationRequired, grant.SecurityCode, grant.ConfirmationRecorded, null);
        // Only "not_found" justifies asking the pending list; any other grant error, including a
        // null one, is reported as Unavailable rather than treated as gone.
        if (grant.ErrorCode != "not_found")
            return new ResumeOutcome(ResumeState.Unavailable, null, false, grant.ErrorCode);

        var pending = await checkPending(cancellationToken);
        if (!pending.Succeeded)
            return new ResumeOutcome(ResumeState.Unavailable, null, false, pending.ErrorCode);
        if (pending.StillPending)
            return new ResumeOutcome(ResumeState.Pending, null, false, null);

        // The request left the pending list between the two calls, so it may have just been
        // approved; the grant is inspected again before the request is declared Gone.
        grant = await inspectGrant(cancellationToken);
        if (grant.Status == ContactClipboardDeviceGrantStatus.ConfirmationRequired && grant.SecurityCode is not null)
            return new ResumeOutcome(ResumeState.ConfirmationRequired, grant.SecurityCode, grant.ConfirmationRecorded, null);
        return grant.ErrorCode == "not_found"
            ? new ResumeOutcome(ResumeState.Gone, null, false, "not_pending")
            : new ResumeOutcome(ResumeState.Unavailable, null, false, grant.ErrorCode);
    }

    /// <summary>
    /// True when the request comes from this device with its current E2E public
    /// key and is not explicitly marked as not bearer-bound. Without a public
    /// key there is nothing to anchor the match, so <c>false</c> is returned.
    /// </summary>
    public static bool IsOwnRequest(PendingJoinRequest request, string deviceId, string? e2ePublicKeyBase64)
    {
        // A request whose BearerBound is null still matches; only an explicit false excludes it.
        return !string.IsNullOrWhiteSpace(e2ePublicKeyBase64)
               && request.BearerBound != false
               && string.Equals(request.JoiningDeviceId, deviceId, StringComparison.Ordinal)
               && string.Equals(request.JoiningE2ePublicKey?.Trim(), e2ePublicKeyBase64.Trim(), StringComparison.Ordinal);
    }

    public static bool IsOwnPersistedRequest(
        PendingJoinRequest request,
        string deviceId,
        string? e2ePublicKeyBase64,
        string? persistedJoinRequestId)
        => !string.IsNullOrWhiteSpace(persistedJoinRequestId)
           && SameJoinRequestId(request.JoinRequestId, persistedJoinRequestId)
           && !string.IsNullOrWhiteSpace(e2ePublicKeyBase64)
           && string.Equals(request.JoiningDeviceId, deviceId, StringComparison.Ordinal)
           && string.Equals(request.JoiningE2ePublicKey?.Trim(), e2ePublicKeyBase64.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// A request is hidden when it matches either by device and key or by the persisted id, so the
    /// user never sees this device's own requests.
    /// </summary>
    public static IReadOnlyList<PendingJoinRequest> ExcludeOwn(
        IReadOnlyList<PendingJoinRequest> requests,
        string deviceId,
        string? e2ePublicKeyBase64,
        string? persistedJoinRequestId)
        => requests.Where(request => !IsOwnRequest(request, deviceId, e2ePublicKeyBase64)
                                     && !IsOwnPersistedRequest(request, deviceId, e2ePublicKeyBase64, persistedJoinRequestId))
            .ToList();

    /// <summary>
    /// Remove bearer-bound requests from devices <paramref name="roster"/>
    /// shows revoked. The roster must be within
    /// <see cref="RevokedRequesterRosterMaxAge"/> of now, otherwise <b>no
    /// filtering happens</b>. Requests created after the roster was taken are kept.
    /// </summary>
    public static (IReadOnlyList<PendingJoinRequest> Requests, int Removed) WithoutRevokedRequesters(
        IReadOnlyList<PendingJoinRequest> requests,
        IReadOnlyList<AccountDeviceInfo> roster,
        DateTimeOffset? rosterTakenAtUtc,
        DateTimeOffset nowUtc)
    {
        // Filtering is skipped when there is no snapshot time, the roster is empty, or the
        // snapshot is more than two minutes away from now in either direction, so a skewed or
        // stale roster never drops requests.
        if (rosterTakenAtUtc is not { } takenAt || roster.Count == 0
            || nowUtc - takenAt > RevokedRequesterRosterMaxAge
            || takenAt - nowUtc > RevokedRequesterRosterMaxAge)
            return (requests, 0);

        var active = new HashSet<string>(
            roster.Where(device => !device.IsRevoked).Select(device => device.DeviceId),
            StringComparer.Ordinal);
        // Requests that are not bearer-bound, or were created after the snapshot, are kept because
        // the roster cannot speak for them; only a bearer-bound request from a device missing from
        // the active set is removed.
        var kept = requests.Where(request => !request.BearerBound.GetValueOrDefault()
                                              || request.CreatedAtUtc > takenAt
                                              || active.Contains(request.JoiningDeviceId)).ToList();
        return (kept, requests.Count - kept.Count);
    }

    /// <summary>
    /// Remove a request the same device has since superseded: another request
    /// from the same device, with the same public key and the same bearer
    /// binding, created later. Requests without a public key are always kept.
    /// </summary>
    public static (IReadOnlyList<PendingJoinRequest> Requests, int Removed) WithoutSupersededRequests(
        IReadOnlyList<PendingJoinRequest> requests)
    {
        // The check compares every pair, so the cost grows with the square of the list length.
        var kept = requests.Where(request =>
        {
            var key = JoiningKeyOf(request);
            // A request is dropped when any other request has the same device, key and binding
            // with a strictly later time; two requests with equal times both survive.
            return key is null || !requests.Any(other => !ReferenceEquals(other, request)
                && string.Equals(other.JoiningDeviceId, request.JoiningDeviceId, StringComparison.Ordinal)
                && string.Equals(JoiningKeyOf(other), key, StringComparison.Ordinal)
                && other.BearerBound == request.BearerBound
                && other.CreatedAtUtc > request.CreatedAtUtc);
        }).ToList();
        return (kept, requests.Count - kept.Count);
    }

    internal static string? JoiningKeyOf(PendingJoinRequest request)
        => string.IsNullOrWhiteSpace(request.JoiningE2ePublicKey) ? null : request.JoiningE2ePublicKey.Trim();

    internal static string DisplayName(PendingJoinRequest request)
        => (request.JoiningDeviceName ?? string.Empty).Trim();

    // Grouped by display name, ignoring case. Groups are ordered by their
    // earliest request, then by first occurrence; within a group the newest
    // request comes first. The occurrence order is remembered before sorting
    // so the result does not depend on the sort's stability.
    public static IReadOnlyList<PendingJoinRequest> NewestFirstPerDeviceName(IReadOnlyList<PendingJoinRequest> requests)
        => requests
            .Select((request, index) => (request, index))
            .GroupBy(item => DisplayName(item.request), StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Min(item => item.request.CreatedAtUtc))
            .ThenBy(group => group.Min(item => item.index))
            .SelectMany(group => group
                .OrderByDescending(item => item.request.CreatedAtUtc)
                .ThenBy(static item => item.index)
                .Select(static item => item.request))
            .ToList();

    // This device's older requests other than the live one: those not bound to
    // a bearer that carry the current public key, and the retired request.
    public static IReadOnlyList<string> StaleOwnRequestIds(
        IReadOnlyList<PendingJoinRequest> requests,
        string deviceId,
        string? currentE2ePublicKey,
        string? liveRequestId,
        string? retiredRequestId)
        => requests
            .Where(request => string.Equals(request.JoiningDeviceId, deviceId, StringComparison.Ordinal)
                              && !SameJoinRequestId(request.JoinRequestId, liveRequestId)
                              && ((request.BearerBound == false
                                   && !string.IsNullOrWhiteSpace(currentE2ePublicKey)
                                   && string.Equals(request.JoiningE2ePublicKey?.Trim(), currentE2ePublicKey.Trim(), StringComparison.Ordinal))
                                  || (!string.IsNullOrWhiteSpace(retiredRequestId)
                                      && SameJoinRequestId(request.JoinRequestId, retiredRequestId))))
            .Select(request => NormalizeRequestId(request.JoinRequestId))
            .OfType<string>()
            .ToList();

    /// <summary>
    /// Deny the device's older requests. Only the device's own request ids are
    /// denied; the live request is never targeted.
    /// </summary>
    internal static async Task WithdrawStaleAsync(
        InviteService invites,
        string accessToken,
        string? deviceId,
        string? e2ePublicKey,
        string? liveRequestId,
        string? retiredRequestId,
        CancellationToken cancellationToken,
        Action<CancellationToken> check,
        Action<InviteResult<bool>> reportDenied)
    {
        cancellationToken.ThrowIfCancellationRequested();
        check(cancellationToken);
        var pending = await invites.ListPendingJoinRequestsAsync(accessToken, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        check(cancellationToken);
        // A failed listing withdraws nothing and reports nothing.
        if (!pending.IsSuccess || pending.Value is null)
            return;

        // Deny results are passed to onDeny one by one; a failed deny does not stop the remaining
        // ids.
        foreach (var id in StaleOwnRequestIds(pending.Value.Requests, deviceId,
                     e2ePublicKey, liveRequestId, retiredRequestId))
        {
            cancellationToken.ThrowIfCancellationRequested();
            check(cancellationToken);
            var denied = await invites.DenyJoinRequestAsync(id, accessToken, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            check(cancellationToken);
            reportDenied(denied);
        }
    }

    internal static string? NormalizeRequestId(string? id)
        => Guid.TryParse(id, out var parsed) && parsed != Guid.Empty ? parsed.ToString("N") : null;

    /// <summary>
    /// When either side is not a Guid this falls back to a trimmed, case-insensitive text compare,
    /// unlike SameRequestId, which refuses such strings.
    /// </summary>
    private static bool SameJoinRequestId(string? left, string? right)
        => Guid.TryParse(left, out var parsedLeft) && Guid.TryParse(right, out var parsedRight)
            ? parsedLeft == parsedRight
            : string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>How recent the roster snapshot must be to filter by it.</summary>
    public static readonly TimeSpan RevokedRequesterRosterMaxAge = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Classify a pending join request against a roster snapshot. Device id
    /// alone decides nothing: the public key must match too, and only a
    /// bearer-bound request counts as a key request.
    /// </summary>
    public static RosterMatch ClassifyAgainstRoster(
        PendingJoinRequest request,
        IEnumerable<AccountDeviceInfo> roster)
    {
        var device = roster.FirstOrDefault(candidate =>
            !candidate.IsRevoked
            && string.Equals(candidate.DeviceId, request.JoiningDeviceId, StringComparison.Ordinal));
        // A revoked roster entry is skipped, so a device present only as revoked is NotOnRoster; a
        // missing key on either side is also NotOnRoster.
        if (device is null || string.IsNullOrWhiteSpace(device.E2ePublicKey)
            || string.IsNullOrWhiteSpace(request.JoiningE2ePublicKey))
            return RosterMatch.NotOnRoster;
        if (!string.Equals(device.E2ePublicKey.Trim(), request.JoiningE2ePublicKey.Trim(), StringComparison.Ordinal))
            return RosterMatch.SameDeviceOtherKey;
        // A matching key with BearerBound false or null is the existing device outside its
        // session, not a key request.
        if (request.BearerBound != true)
            return RosterMatch.ExistingDeviceNotItsSession;
        return RosterMatch.KeyRequest;
    }

    internal enum RosterMatch
    {
        NotOnRoster,
        KeyRequest,
        ExistingDeviceNotItsSession,
        SameDeviceOtherKey,
    }

    public sealed record ResumeOutcome(
        ResumeState State,
        string? SecurityCode,
        bool ConfirmationRecorded,
        string? ErrorCode);

    public enum ResumeState
    {
        Pending,
        ConfirmationRequired,
        Gone,
        Unavailable,
    }

    /// <summary>
    /// Outcome of a request-withdrawal attempt. <see cref="Withdrawn"/>
    /// and <see cref="NotPending"/> both mean the join request is no longer
    /// pending (the former by this call removing it, the latter because it is
    /// already absent).
    /// </summary>
    public enum WithdrawResult
    {
        Withdrawn,
        NotPending,
        DenyFailed,
        Unknown,
        /// <summary>The withdraw callers' names: the deny failed, or the outcome is not confirmed.</summary>
        Failed = DenyFailed,
        Unconfirmed = Unknown,
    }

    /// <summary>
    /// The requests a withdraw waits on: key requests still waiting for their claim. A request
    /// explicitly not bound to a bearer is the existing device outside its session, not one.
    /// </summary>
    internal static readonly Func<PendingJoinRequest, bool> FindWaitsForClaim =
        request => request.BearerBound != false;

    /// <summary>
    /// Whether the request <paramref name="joinRequestId"/> is still pending, counting only the
    /// listed requests <paramref name="knownActive"/> accepts (all when null).
    /// <paramref name="check"/> runs before and after the listing.
    /// </summary>
    internal static async Task<PendingCheck> FindAsync(
        InviteService invites,
        string accessToken,
        string? joinRequestId,
        CancellationToken cancellationToken,
        Func<PendingJoinRequest, bool>? knownActive = null,
        Action<CancellationToken>? check = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        check?.Invoke(cancellationToken);
        if (NormalizeRequestId(joinRequestId) is null)
            return new PendingCheck(false, false, "invalid_request");
        var pending = await invites.ListPendingJoinRequestsAsync(accessToken, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        check?.Invoke(cancellationToken);
        if (!pending.IsSuccess || pending.Value is null)
            return new PendingCheck(false, false, $"list_failed_{pending.FailureReason}");
        return new PendingCheck(true, pending.Value.Requests.Any(request =>
            SameRequestId(request.JoinRequestId, joinRequestId)
            && (knownActive?.Invoke(request) ?? true)), null);
    }

    /// <summary>
    /// The denial's binding: the device and key whose own request is being withdrawn. A denial is
    /// only sent for a listed request that still carries exactly this device and key.
    /// </summary>
    internal static string BuildDenialPayloadJson(string deviceId, string e2ePublicKeyBase64) =>
        System.Text.Json.JsonSerializer.Serialize(new DenialBinding(deviceId, e2ePublicKeyBase64));

    private sealed record DenialBinding(
        [property: System.Text.Json.Serialization.JsonPropertyName("deviceId")] string DeviceId,
        [property: System.Text.Json.Serialization.JsonPropertyName("e2ePublicKey")] string E2ePublicKey);

    /// <summary>
    /// Denies <paramref name="joinRequestId"/> when it is still listed as this device's own
    /// request for the key named in <paramref name="denialPayloadJson"/>; a request that is gone,
    /// or belongs to another device or key, is not denied.
    /// </summary>
    internal static async Task<InviteResult<bool>> TryDenyRequestAsync(
        InviteService invites,
        string accessToken,
        string? joinRequestId,
        string denialPayloadJson,
        CancellationToken cancellationToken)
    {
        DenialBinding? binding;
        try
        {
            binding = System.Text.Json.JsonSerializer.Deserialize<DenialBinding>(denialPayloadJson);
        }
        catch (System.Text.Json.JsonException)
        {
            binding = null;
        }
        if (binding is null || NormalizeRequestId(joinRequestId) is not { } id)
            return InviteResult<bool>.Fail(InviteFailureReason.UnexpectedError, "invalid denial");
        var pending = await invites.ListPendingJoinRequestsAsync(accessToken, cancellationToken);
        if (!pending.IsSuccess || pending.Value is null)
            return InviteResult<bool>.Fail(pending.FailureReason, pending.ErrorMessage);
        var own = pending.Value.Requests.FirstOrDefault(request =>
            SameRequestId(request.JoinRequestId, id)
            && string.Equals(request.JoiningDeviceId, binding.DeviceId, StringComparison.Ordinal)
            && string.Equals(request.JoiningE2ePublicKey?.Trim(), binding.E2ePublicKey?.Trim(), StringComparison.Ordinal));
        if (own is null)
            return InviteResult<bool>.Fail(InviteFailureReason.NotFound, "not this device's pending request");
        cancellationToken.ThrowIfCancellationRequested();
        return await invites.DenyJoinRequestAsync(own.JoinRequestId, accessToken, cancellationToken);
    }

    internal sealed record PendingCheck(bool Succeeded, bool StillPending, string? ErrorCode);

    /// <summary>
    /// Withdraw a still-pending request and close its code. Cancellation or a
    /// request that is no longer current at any step reports
    /// <see cref="WithdrawResult.Unknown"/>, as does a failed pending check; a
    /// failed deny reports <see cref="WithdrawResult.DenyFailed"/>. The code is
    /// closed only on success.
    /// </summary>
    internal static async Task<WithdrawResult> WithdrawAsync(
        Func<CancellationToken, Task<PendingCheck>> checkPending,
        Func<CancellationToken, Task<bool>> deny,
        OwnDeviceKeyApprovalGate gate,
        CancellationToken cancellationToken,
        Func<bool>? requestStillCurrent = null)
    {
        if (!RequestContinuityExists()) return WithdrawResult.Unknown;

        // Continuity is rechecked after each await, so a cancellation that arrives during the
        // check or the deny reports Unknown even when the server already acted.
        var pending = await checkPending(cancellationToken);
        if (!RequestContinuityExists()) return WithdrawResult.Unknown;
        // A failed check reports Unknown rather than DenyFailed because no deny was attempted.
        if (!pending.Succeeded) return WithdrawResult.Unknown;
        if (pending.StillPending)
        {
            if (!RequestContinuityExists()) return WithdrawResult.Unknown;
            var denied = await deny(cancellationToken);
            if (!RequestContinuityExists()) return WithdrawResult.Unknown;
            if (!denied) return WithdrawResult.DenyFailed;
        }

        if (!RequestContinuityExists()) return WithdrawResult.Unknown;
        // The code is closed both when this call denied the request and when it was already gone.
        gate.CloseCode();
        return pending.StillPending ? WithdrawResult.Withdrawn : WithdrawResult.NotPending;

        // With no requestStillCurrent callback only cancellation can break continuity.
        bool RequestContinuityExists() => !cancellationToken.IsCancellationRequested && (requestStillCurrent?.Invoke() ?? true);
    }
}
