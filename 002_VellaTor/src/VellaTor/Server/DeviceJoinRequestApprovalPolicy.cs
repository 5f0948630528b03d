/*
 * Builds the response shape for a pending device join request, decides whether a join counts as a
 * server agent, and turns an approved request into the capability flags stored for the new device.
 */
namespace VellaTor.Server;

internal static class DeviceJoinRequestApprovalPolicy
{
    internal static object ToPendingResponse(DeviceJoinRequestRecord r) =>
        new
        {
            requestId = r.Id,
            joiningDeviceId = r.JoiningDeviceId,
            joiningDeviceName = r.JoiningDeviceName,
            joiningPlatform = r.JoiningPlatform,
            createdAtUtc = r.CreatedAtUtc,
            joiningE2ePublicKey = r.JoiningE2ePublicKey,
            bearerBound = r.BearerBound,
            inviteId = r.InviteId,
            isServerAgent = r.IsServerAgent
        };

    /// <summary>
    /// Both conditions must hold: a joiner claim of null or false never makes it a server agent,
    /// even on an agent-enrollment invite.
    /// </summary>
    internal static bool JoinIsServerAgent(InviteRecord invite, bool? joinerClaimsServerAgent)
        => invite.ServerAgentEnroll && joinerClaimsServerAgent == true;

    internal static ApprovedDeviceCapabilities ResolveApprovedDeviceCapabilities(
        DeviceJoinRequestRecord joinRequest)
    {
        // A whitespace-only key counts as absent. Example: a server agent with no key gets
        // E2eSupported true, ClipboardE2eSupported false and the raw key passed through; a plain
        // device without a key gets null, not false, for both nullable flags.
        var hasReal = !string.IsNullOrWhiteSpace(joinRequest.JoiningE2ePublicKey);
        return new ApprovedDeviceCapabilities(
            hasReal || joinRequest.IsServerAgent ? true : null,
            joinRequest.JoiningE2ePublicKey,
            hasReal,
            joinRequest.IsServerAgent ? true : null);
    }

    internal sealed record ApprovedDeviceCapabilities(
        bool? E2eSupported,
        string? E2ePublicKey,
        bool ClipboardE2eSupported,
        bool? IsServerAgent);
}
