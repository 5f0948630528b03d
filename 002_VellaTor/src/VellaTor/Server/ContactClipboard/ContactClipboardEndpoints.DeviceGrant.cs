using System.Data.Common;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardEndpoints
{
    /// <summary>
    /// PUT /contact-clipboard/v1/me/device-grants/{joinRequestId}: a custody-holding device seals
    /// the account's key set to a joining device after the user compared the join code. Answers the
    /// stored grant (200), 400 for a malformed or unconfirmed grant, 401 when the caller holds no
    /// custody, 404 when no pending join request matches, 409 when another grant already stands.
    /// </summary>
    internal static async Task<IResult> PutDeviceGrantAsync(
        HttpRequest request,
        AuthAccessValidation session,
        string joinRequestId,
        ContactClipboardDeviceGrantPutRequest? payload,
        Dependencies dependencies,
        CancellationToken cancellationToken)
    {
        if (!TryParseJoinRequestId(joinRequestId, out var parsedJoinRequestId))
            return Error(404, "not_found");
        if (payload is null || !payload.ComparedCodeConfirmed ||
            !TryParseGrant(payload.Grant, dependencies.RelayDomain, parsedJoinRequestId, out var envelope) ||
            !string.Equals(envelope!.Transcript.GrantingDeviceId, session.DeviceId, StringComparison.Ordinal))
        {
            return Error(400, "invalid_request");
        }
        try
        {
            var (mutation, grant) = await ContactClipboardKeysetStore.PutDeviceGrantAsync(
                dependencies.MetadataDbPath,
                new ContactClipboardGrantCommand(session.UserId, session.DeviceId, payload.ExpectedDirectoryRevision, envelope, true),
                DateTimeOffset.UtcNow,
                cancellationToken);
            return mutation switch
            {
                ContactClipboardDirectoryMutation.Created or ContactClipboardDirectoryMutation.Unchanged when grant is not null
                    => Results.Json(ProjectGrant(grant)),
                ContactClipboardDirectoryMutation.Unauthorized => await UnauthorizedOrApprovalRequiredAsync(
                    dependencies.MetadataDbPath, dependencies.RelayDomain, session, cancellationToken, keyManagement: true),
                ContactClipboardDirectoryMutation.NotFound => Error(404, "not_found"),
                ContactClipboardDirectoryMutation.Unavailable => Error(400, "invalid_request"),
                _ => Error(409, "state_conflict"),
            };
        }
        catch (DbException ex)
        {
            Telemetry.CaptureError(
                "[contact-clipboard] storing a device grant failed; a sanitized retry status was returned",
                ex);
            return Error(503, "temporarily_unavailable", transient: true);
        }
    }
}
