/*
 * Holds authorization checks shared by endpoints: a session test for contact projection, and
 * ordinal folder-id matching against the bearer's folder. It also holds the device check for
 * change acknowledgements, whose three outcomes are carried by ChangeAckAuthorization.
 */
namespace VellaTor.Server;

internal static partial class EndpointSecurityPolicy
{
    public static bool IsContactProjectionAuthorized(AuthAccessValidation? session)
    {
        return session is not null &&
               !session.DeviceRevoked &&
               !string.IsNullOrWhiteSpace(session.UserId);
    }

    public static bool IsRequestedFolderAuthorized(string? requestedFolderId, string bearerFolderId)
    {
        // A null or blank requested id is refused even when the bearer folder id is also blank;
        // "A1" and "a1" differ.
        return !string.IsNullOrWhiteSpace(requestedFolderId) &&
               requestedFolderId.Equals(bearerFolderId, StringComparison.Ordinal);
    }

    public static bool IsRecordVisible(string? recordFolderId, string bearerFolderId)
    {
        return !string.IsNullOrWhiteSpace(recordFolderId) &&
               recordFolderId.Equals(bearerFolderId, StringComparison.Ordinal);
    }

    public static ChangeAckAuthorization AuthorizeChangeAcknowledgement(
        AuthAccessValidation? session,
        string? payloadDeviceId)
    {
        if (session is null)
        {
            return ChangeAckAuthorization.Unauthenticated;
        }

        string? trimmedPayloadDeviceId = payloadDeviceId?.Trim();
        // A missing or blank payload device id is not a mismatch and falls through to Allowed with
        // the session's own device. Only the trimmed value is compared, so " dev1 " matches
        // session "dev1".
        if (!string.IsNullOrWhiteSpace(trimmedPayloadDeviceId) &&
            !trimmedPayloadDeviceId.Equals(session.DeviceId, StringComparison.Ordinal))
        {
            // Carries the requested id, not the session's.
            return ChangeAckAuthorization.Forbidden(trimmedPayloadDeviceId);
        }

        return ChangeAckAuthorization.Allowed(session.DeviceId);
    }
}

internal sealed record ChangeAckAuthorization(
    bool Authenticated,
    bool Authorized,
    string? DeviceId)
{
    public static ChangeAckAuthorization Unauthenticated { get; } =
        new(Authenticated: false, Authorized: false, DeviceId: null);

    public static ChangeAckAuthorization Forbidden(string requestedDeviceId) =>
        new(Authenticated: true, Authorized: false, requestedDeviceId);

    public static ChangeAckAuthorization Allowed(string deviceId) =>
        new(Authenticated: true, Authorized: true, deviceId);
}
