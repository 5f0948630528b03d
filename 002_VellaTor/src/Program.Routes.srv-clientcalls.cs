using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

partial class Program
{
    /// <summary>
    /// Maps the launcher's calls whose handlers were built but mapped by nothing: the invite's
    /// sealed folder-key envelope (Program.39), the outcome diagnostics (Program.45), the
    /// maintenance restage listing (Program.38), the joining device's poll of its join request
    /// (Program.40's GetDeviceLinkStatusAsync, the poll token as its bearer), a targeted clipboard
    /// event's delivery to one device and the deletion of a clipboard event (Program.7's store
    /// helpers); and the owner's folder deletion for everyone, its reset and the deletion-impact
    /// preview (Program-Membership-Destructive.cs).
    /// </summary>
    static void MapClientCallRoutes(WebApplication app)
    {
        var invites = new wt();
        var runtime = new ServerRuntime();
        app.MapPut("/invites/{inviteId}/envelope", invites.SetInviteEnvelopeAsync);
        app.MapPost("/diagnostics/outcomes", runtime.ReportOperationOutcomeAsync);
        app.MapGet("/diagnostics/outcomes/{episodeId}", runtime.GetOperationOutcomeAsync);
        app.MapGet("/api/transfers/restage-needed", (HttpRequest request) =>
            RestageNeeded(request, options, metadataDbPath, stagedBlobStorage, app));
        app.MapGet("/device-join-requests/{id}", (HttpRequest request, string id) =>
            GetDeviceLinkStatusAsync(id, TryGetBearerToken(request), options, app, releaseCatalog, metadataDbPath, locker, storageRoot));
        app.MapGet("/clipboard/{eventId:long}/delivery/{deviceId}", GetClipboardDeliveryAsync);
        app.MapDelete("/clipboard/{eventId:long}", DeleteClipboardEventRouteAsync);
        var folders = new RouteHandlers();
        app.MapGet("/folders/{folderId}/deletion-impact", folders.GetFolderDeletionImpactAsync);
        app.MapDelete("/folders/{folderId}", folders.DeleteFolderAsync);
        app.MapPost("/folders/{folderId}/reset", folders.ResetFolderAsync);
    }

    /// <summary>
    /// The delivery of the caller's targeted clipboard event to one recipient device: applied
    /// (with the format it applied), skipped, or still deliverable until the addressed delivery
    /// window closes. 404 when the event is not the caller device's or does not name that device.
    /// </summary>
    static async Task<IResult> GetClipboardDeliveryAsync(HttpRequest request, long eventId, string deviceId)
    {
        var (session, failure) = await RequireAccountAsync(request, metadataDbPath);
        if (failure is not null)
            return failure;
        var status = await GetTargetedClipboardDeliveryStatusAsync(
            metadataDbPath, session!.UserId, session.DeviceId, eventId, (deviceId ?? string.Empty).Trim());
        if (status is null)
            return Results.NotFound(new { error = "delivery_not_found" });
        // The store's third field carries the event's creation time; delivery stays open for the
        // addressed window after it.
        var deliverableUntilUtc = status.DeliverableUntilUtc?.AddSeconds(AddressedClipboardDeliveryWindowSecondsValue());
        var applied = status.AppliedAtUtc is not null;
        var skipped = status.SkippedAtUtc is not null;
        return Results.Ok(new
        {
            applied,
            appliedAtUtc = status.AppliedAtUtc,
            appliedFormat = status.AppliedFormat,
            skipped,
            skippedAtUtc = status.SkippedAtUtc,
            expired = !applied && !skipped && deliverableUntilUtc <= DateTimeOffset.UtcNow,
            deliverableUntilUtc,
        });
    }

    /// <summary>Deletes one of the caller's clipboard events with its applies and skips; 404 when it isn't the caller's.</summary>
    static async Task<IResult> DeleteClipboardEventRouteAsync(HttpRequest request, long eventId)
    {
        var (session, failure) = await RequireAccountAsync(request, metadataDbPath);
        if (failure is not null)
            return failure;
        return await DeleteClipboardEventAsync(metadataDbPath, eventId, session!.UserId)
            ? Results.Ok(new { eventId, deleted = true })
            : Results.NotFound(new { error = "clipboard_event_not_found" });
    }
}
