using System.Text.Json;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The invite exchanges the main window's join, approve and presence flows call: the folder-key
/// envelope of an invite (<c>PUT /invites/{id}/envelope</c>), the poll of a join request waiting for
/// another device's approval (<c>GET /device-join-requests/{id}</c>) and its cancel, a folder's device list
/// (<c>GET /folders/{id}/devices</c>), and the verdicts and messages the flows read from their replies.
/// </summary>
public sealed partial class InviteService
{
    /// <summary>The relay address this service was made for, as given (trimmed, no trailing slash).</summary>
    public string ServerUrl { get; }

    /// <summary>
    /// Uploads the invite's folder key, wrapped for the link's wrap secret. The secret itself never
    /// goes to the relay: only the ciphertext and its nonce.
    /// </summary>
    public async Task<InviteResult<bool>> SetInviteEnvelopeAsync(
        string inviteId, string ciphertextBase64, string nonceBase64, string? accessToken,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inviteId))
            return InviteResult<bool>.Fail(InviteFailureReason.InviteNotFound, "an invite id is required");
        if (string.IsNullOrWhiteSpace(ciphertextBase64) || string.IsNullOrWhiteSpace(nonceBase64))
            return InviteResult<bool>.Fail(InviteFailureReason.UnexpectedError, "an envelope needs its ciphertext and nonce");
        var result = await SendAsync<JsonElement>(
            HttpMethod.Put, $"/invites/{Uri.EscapeDataString(inviteId.Trim())}/envelope",
            new SetInviteEnvelopeRequest(ciphertextBase64.Trim(), nonceBase64.Trim()),
            accessToken, "set invite envelope", cancellationToken).ConfigureAwait(false);
        return result.IsSuccess
            ? InviteResult<bool>.Ok(true)
            : InviteResult<bool>.Fail(result.FailureReason, result.ErrorMessage);
    }

    /// <summary>
    /// The state of this device's join request that waits for another device's approval; once
    /// approved it carries the registered device and its session.
    /// </summary>
    public Task<InviteResult<JoinApprovalPollResponse>> PollJoinRequestAsync(
        string joinRequestId, string? accessToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(joinRequestId))
            return Task.FromResult(InviteResult<JoinApprovalPollResponse>.Fail(InviteFailureReason.NotFound, "a join request id is required"));
        return SendAsync<JoinApprovalPollResponse>(
            HttpMethod.Get, $"/device-join-requests/{Uri.EscapeDataString(joinRequestId.Trim())}",
            null, accessToken, "poll join request", cancellationToken);
    }

    /// <summary>
    /// Withdraws this device's join request while it still waits
    /// (<c>POST /device-join-requests/{id}/cancel</c> with the joining device's id and the poll token),
    /// so no other device can approve it any more.
    /// </summary>
    public Task<InviteResult<JsonElement>> CancelJoinRequestAsync(
        string joinRequestId, string deviceId, string pollToken, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(
            HttpMethod.Post, $"/device-join-requests/{Uri.EscapeDataString(joinRequestId.Trim())}/cancel",
            new { device_id = deviceId, poll_token = pollToken }, null, "cancel join request", cancellationToken);

    /// <summary>
    /// An "already_used" resolve whose reason is the relay's "request_denied": this device's request
    /// on an account link was declined on another device, not spent by someone else.
    /// </summary>
    public static bool IsDeclinedResolve(ResolveInviteResponse? resolve)
        => resolve is not null
           && string.Equals(resolve.ReasonCode?.Trim(), "request_denied", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A membership the consume left "pending" (an invitation still to accept): the join does not
    /// wait for the folder's device list to show this device before it stores anything locally.
    /// </summary>
    public static bool NeedsImmediateMembershipAccept(string? membershipStatus)
        => string.Equals(membershipStatus?.Trim(), "pending", StringComparison.OrdinalIgnoreCase);

    /// <summary>An approve refused because the link the request came by was used, revoked, expired or is gone.</summary>
    public static bool IsLinkGoneApproveRefusal(InviteFailureReason reason) => reason is
        InviteFailureReason.InviteAlreadyConsumed
        or InviteFailureReason.InviteConsumed
        or InviteFailureReason.InviteRevoked
        or InviteFailureReason.InviteExpired
        or InviteFailureReason.InviteNotFound;

    /// <summary>The approver's line when an approve or deny of a join request failed.</summary>
    public static string JoinDecisionFailureMessage(InviteFailureReason reason, bool approve, string? joiningDeviceName)
    {
        var name = DeviceNameOrDefault(joiningDeviceName);
        return reason switch
        {
            InviteFailureReason.RequestDenied => Loc.T("Main_JoinRequestDenied"),
            InviteFailureReason.JoinAlreadyDecided => Loc.T("Main_JoinAlreadyHandled"),
            InviteFailureReason.Expired => Loc.T("Main_RequestExpired"),
            InviteFailureReason.AuthRejected => Loc.T("Main_SessionExpiredSignInAgain"),
            InviteFailureReason.NotFound => LinkGoneMessage(name),
            _ when IsLinkGoneApproveRefusal(reason) => reason == InviteFailureReason.InviteExpired
                ? LinkExpiredMessage(name)
                : LinkGoneMessage(name),
            _ => Loc.TF("Main_JoinFailedDetail", (approve ? Loc.T("Main_ApproveFailed") : Loc.T("Main_Denying")) + " (" + reason + ")"),
        };
    }

    /// <summary>The toast when a join request's link was used or revoked before it was approved.</summary>
    public static string LinkGoneMessage(string? joiningDeviceName)
        => Loc.T("Main_JoinLinkRevokedElsewhere") + ": " + DeviceNameOrDefault(joiningDeviceName);

    /// <summary>The toast when a join request's link expired before it was approved.</summary>
    public static string LinkExpiredMessage(string? joiningDeviceName)
        => Loc.T("Main_RequestExpired") + ": " + DeviceNameOrDefault(joiningDeviceName);

    /// <summary>The toast when the requesting device was removed from the account before its request was approved.</summary>
    public static string RequesterRevokedMessage(string? joiningDeviceName)
        => Loc.TF("Main_DeviceRevoked", DeviceNameOrDefault(joiningDeviceName));

    /// <summary>The approver's line when the relay refuses the approve because the device is still active on the account.</summary>
    public static string DeviceStillActiveMessage(string? joiningDeviceName)
        => Loc.T("Main_ApproveJoinExistingDevice") + ": " + DeviceNameOrDefault(joiningDeviceName);

    private static string DeviceNameOrDefault(string? joiningDeviceName)
        => string.IsNullOrWhiteSpace(joiningDeviceName) ? Loc.T("Main_JoinPreviewFromUnknown") : joiningDeviceName.Trim();

    /// <summary>How often a folder-device read retries a transient failure when asked to.</summary>
    private const int FolderDevicesRetryAttempts = 3;

    private static readonly TimeSpan FolderDevicesRetryDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The devices of a folder as the relay lists them, with the relay's clock offset (its Date
    /// header against this machine's clock) when it sent one. A <paramref name="background"/> read
    /// (the presence poll) is named as such in the failure log; with <paramref name="retryTransient"/>
    /// a busy, slow or unreachable relay is asked again a few times before the failure is answered
    /// (a join that just landed must not fail on one dropped reply).
    /// </summary>
    public async Task<InviteResult<FolderDevicesResponse>> GetFolderDevicesAsync(
        string folderId, string? accessToken, CancellationToken cancellationToken = default,
        bool background = false, bool retryTransient = false)
    {
        if (string.IsNullOrWhiteSpace(folderId))
            return InviteResult<FolderDevicesResponse>.Fail(InviteFailureReason.FolderNotFound, "a folder id is required");
        var path = $"/folders/{Uri.EscapeDataString(folderId.Trim())}/devices";
        var attempts = retryTransient ? FolderDevicesRetryAttempts : 1;
        var result = InviteResult<FolderDevicesResponse>.Fail(InviteFailureReason.UnexpectedError);
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            TimeSpan? clockOffset = null;
            result = await SendAsync<FolderDevicesResponse>(
                HttpMethod.Get, path, null, accessToken, background ? "folder devices (background)" : "folder devices",
                cancellationToken,
                response => clockOffset = response.Headers.Date is { } serverNow ? serverNow - DateTimeOffset.UtcNow : null)
                .ConfigureAwait(false);
            if (result is { IsSuccess: true, Value: { } value })
                return InviteResult<FolderDevicesResponse>.Ok(value with
                {
                    Devices = value.Devices ?? Array.Empty<AccountDeviceInfo>(),
                    ServerClockOffset = clockOffset,
                });
            if (!IsTransient(result.FailureReason) || attempt == attempts)
                break;
            await Task.Delay(FolderDevicesRetryDelay, cancellationToken).ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>The folder's device list was read and shows this device, not revoked: the join landed on the relay.</summary>
    public static bool JoinLandedServerSide(InviteResult<FolderDevicesResponse>? folderDevices, string? deviceId)
        => folderDevices is { IsSuccess: true, Value: { } value }
           && !string.IsNullOrWhiteSpace(deviceId)
           && value.Devices is { } devices
           && devices.Any(d => !d.IsRevoked && string.Equals(d.DeviceId, deviceId.Trim(), StringComparison.OrdinalIgnoreCase));

    private static bool IsTransient(InviteFailureReason reason) => reason is
        InviteFailureReason.ServerBusy
        or InviteFailureReason.ServerTimeout
        or InviteFailureReason.ServerUnreachable
        or InviteFailureReason.ConnectionError
        or InviteFailureReason.RateLimited;
}
