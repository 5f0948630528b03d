using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using VellaTor.Core.Data;
using VellaTor.Server;

partial class Program
{
    /// <summary>
    /// Maps the launcher's calls whose handlers were built but mapped by nothing: the invite's
    /// sealed folder-key envelope (Program.InvitesAndJoinRequests), the outcome diagnostics (Program.RuntimeLoops), the
    /// joining device's poll of its join request (Program.InviteStatusAndForms's GetDeviceLinkStatusAsync, the poll
    /// token as its bearer) and its cancel by that device (HandleJoinCancel, its device id and poll
    /// token in the body), a targeted clipboard
    /// event's delivery to one device and the deletion of a clipboard event (Program.ClipboardApplies's store
    /// helpers); the owner's folder deletion for everyone, its reset and the deletion-impact
    /// preview (Program-Membership-Destructive.cs); a device's folder subscription and the folder's
    /// rename and default scope (Program-Membership-Transitions.cs); and the calls written here:
    /// the re-homed transfer recovery, the plan-change preview, the folder's peer state the agent
    /// polls and its upload-satisfied proof.
    /// </summary>
    static void MapClientCallRoutes(WebApplication app)
    {
        var invites = new ClientCallHandlers();
        var runtime = new ServerRuntime();
        app.MapPut("/invites/{inviteId}/envelope", invites.SetInviteEnvelopeAsync);
        app.MapPost("/diagnostics/outcomes", runtime.ReportOperationOutcomeAsync);
        app.MapGet("/diagnostics/outcomes/{episodeId}", runtime.GetOperationOutcomeAsync);
        app.MapGet("/device-join-requests/{id}", (HttpRequest request, string id) =>
            GetDeviceLinkStatusAsync(id, TryGetBearerToken(request), options, app, releaseCatalog, metadataDbPath, locker, storageRoot));
        app.MapPost("/device-join-requests/{id}/cancel", (HttpRequest request, string id, DeviceJoinCancelRequest payload) =>
            HandleJoinCancel(request, id, payload, options, app, releaseCatalog, metadataDbPath, locker, storageRoot));
        app.MapGet("/clipboard/{eventId:long}/delivery/{deviceId}", GetClipboardDeliveryAsync);
        app.MapDelete("/clipboard/{eventId:long}", DeleteClipboardEventRouteAsync);
        var folders = new RouteHandlers();
        app.MapGet("/folders/{folderId}/deletion-impact", folders.GetFolderDeletionImpactAsync);
        app.MapDelete("/folders/{folderId}", folders.DeleteFolderAsync);
        app.MapPost("/folders/{folderId}/reset", folders.ResetFolderAsync);
        app.MapPut("/folders/{folderId}/subscriptions/{deviceId}", folders.SetFolderSubscriptionAsync);
        app.MapPatch("/folders/{folderId}", folders.UpdateFolderAsync);
        app.MapPost("/manual-transfers/rehome-recovery", RecoverRehomedTransfersAsync);
        app.MapPost("/billing/subscription/change/preview", HandlePreviewPaddleSubscriptionChangeAsync);
        app.MapGet("/folders/{folderId}/peer-state", GetFolderPeerStateAsync);
        app.MapGet("/files/upload-satisfied", GetUploadSatisfiedAsync);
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

    /// <summary>
    /// Moves the caller's pending manual transfers still addressed to its account's earlier device
    /// ids to the calling device: transfers of its own account, and contact offers to it. An id
    /// that is now another account's device is left alone. Answers the ids whose transfers moved.
    /// </summary>
    static async Task<IResult> RecoverRehomedTransfersAsync(HttpRequest request, ManualTransferRehomeRecoveryRequest payload)
    {
        var (session, failure) = await RequireAccountAsync(request, metadataDbPath);
        if (failure is not null)
            return failure;
        var recovered = new List<string>();
        await using var connection = ServerDb.Create(metadataDbPath);
        await connection.OpenAsync();
        string deviceName;
        await using (var name = connection.CreateCommand())
        {
            name.CommandText = "SELECT name FROM devices WHERE id = @device;";
            name.AddParam("@device", session!.DeviceId);
            deviceName = await name.ExecuteScalarAsync() as string ?? session.DeviceId;
        }
        foreach (var previous in (payload?.PreviousDeviceIds ?? Array.Empty<string>())
                     .Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim())
                     .Where(id => id != session.DeviceId).Distinct(StringComparer.Ordinal))
        {
            await using var move = connection.CreateCommand();
            move.CommandText = """
                UPDATE manual_transfers SET receiver_device_id = @device, receiver_device_name = @name
                WHERE receiver_device_id = @previous AND status = 'pending' AND downloaded_at_utc IS NULL
                  AND (recipient_user_id = @user OR (recipient_user_id IS NULL AND user_id = @user))
                  AND NOT EXISTS (SELECT 1 FROM devices WHERE id = @previous AND user_id <> @user);
                """;
            move.AddParam("@device", session.DeviceId);
            move.AddParam("@name", deviceName);
            move.AddParam("@previous", previous);
            move.AddParam("@user", session.UserId);
            if (await move.ExecuteNonQueryAsync() > 0)
                recovered.Add(previous);
        }
        return Results.Ok(new ManualTransferRehomeRecoveryResponse(recovered));
    }

    /// <summary>
    /// What a plan change would do, changing nothing: the checks of the change itself
    /// (<see cref="HandleChangePaddleSubscriptionAsync"/>), then a downgrade answers the period end it
    /// would be deferred to, and any other change the provider's preview.
    /// </summary>
    static async Task<IResult> HandlePreviewPaddleSubscriptionChangeAsync(
        HttpRequest request, PaddleSubscriptionChangeRequest payload, CancellationToken cancellationToken)
    {
        var (session, authFailure) = await RequireSignedInUserAsync(request, metadataDbPath);
        if (authFailure != null)
            return authFailure;
        if (!PaymentsModeConfiguration.AllowsExternalMutations(options.PaymentsMode))
            return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, title: "Paddle subscription changes are disabled",
                extensions: new Dictionary<string, object?> { ["reasonCode"] = "payments_disabled" });
        if (string.IsNullOrWhiteSpace(paddleEnvironment) || string.IsNullOrWhiteSpace(paddleApiKey))
            return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, title: "Paddle subscription management is not configured");
        var plan = (payload.Plan ?? string.Empty).Trim().ToLowerInvariant();
        var billingPeriod = (payload.BillingPeriod ?? string.Empty).Trim().ToLowerInvariant();
        if (plan.StartsWith("team_", StringComparison.Ordinal))
            return Results.Conflict(new { error = "team_checkout_required" });
        var price = paddleCatalog!.Resolve(plan, billingPeriod);
        if (price is null || plan is not ("pro" or "team_10" or "team_20" or "team_30") || billingPeriod is not ("monthly" or "annual"))
            return Results.BadRequest(new { error = "unsupported_subscription_change" });
        var billing = new PaddleBillingStore(metadataDbPath, paddleCatalog, options.FounderLifetimeCap, null);
        var subscription = await billing.ResolveActiveSubscriptionForUserAsync(session!.UserId);
        if (subscription?.PlanId is null)
            return Results.NotFound(new { error = "active_subscription_not_found" });
        if (subscription.PlanId.StartsWith("team_", StringComparison.Ordinal))
            return Results.Conflict(new { error = "team_checkout_required" });
        if (subscription.PlanId == plan && subscription.BillingPeriod == billingPeriod)
            return Results.Conflict(new { error = "subscription_change_is_noop" });
        var team = await LoadTeamWorkspaceSummaryAsync(metadataDbPath, session.UserId, paddleCatalog, options.FounderLifetimeCap, cancellationToken, false);
        var participants = team is null
            ? 1 + await VellaTor.Server.Contacts.CollaboratorCapacity.CountAsync(metadataDbPath, session.UserId, cancellationToken)
            : team.Usage + team.Reserved;
        var capacity = PaddleSubscriptionChangePolicy.ParticipantCapacity(plan);
        if (participants > capacity)
            return Results.Conflict(new { error = "team_capacity_exceeded", participants, capacity });
        if (PaddleSubscriptionChangePolicy.IsDowngrade(subscription.PlanId, subscription.BillingPeriod, plan, billingPeriod))
        {
            if (!DateTimeOffset.TryParse(subscription.PeriodEndsAt, out var periodEndsAt)
                || periodEndsAt - DateTimeOffset.UtcNow < PaddlePlanChangeStore.InitialAttemptLeadTime)
                return Results.Conflict(new { error = "subscription_period_end_too_close" });
            return Results.Ok(new { status = "downgrade_preview", deferred = true, effectiveAt = periodEndsAt.UtcDateTime.ToString("O"), plan, billingPeriod });
        }

        try
        {
            var preview = await new PaddleApiClient(paddleHttpClient, paddleEnvironment, paddleApiKey)
                .PreviewSubscriptionChangeAsync(subscription.SubscriptionId, price.PriceId, "prorated_immediately", cancellationToken);
            return Results.Ok(new { status = "change_preview", deferred = false, plan, billingPeriod, subscription = preview });
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or System.Text.Json.JsonException)
        {
            app.Logger.LogWarning(ex, "Paddle subscription change preview failed for user {UserId}", session.UserId);
            return Results.Problem(statusCode: StatusCodes.Status502BadGateway, title: "Could not preview subscription change");
        }
    }

    /// <summary>
    /// Whether the folder has a device besides the caller's own that syncs it: a non-revoked device
    /// of the owner or an active member that keeps full folders and that the folder's scope and
    /// the device's own choice enable.
    /// </summary>
    static async Task<IResult> GetFolderPeerStateAsync(HttpRequest request, string folderId)
    {
        if (await AuthorizeSyncRequestAsync(request, options.Token, metadataDbPath) is { } rejected)
            return rejected;
        var fid = (folderId ?? string.Empty).Trim();
        var scoped = GetFolderId(request);
        if (scoped.Length > 0 && scoped != fid)
            return EndpointSecurityResponses.FolderScopeMismatch(fid);
        var folder = await GetFolderAsync(metadataDbPath, fid);
        if (folder is null)
            return Results.NotFound(new { error = "folder_not_found" });
        var callerDeviceId = request.Headers["X-Device-Id"].FirstOrDefault()?.Trim()
            ?? (request.HttpContext.Items[SyncSessionItem] as AuthAccessValidation)?.DeviceId;
        var subscriptions = await GetFolderDeviceSubscriptionsAsync(metadataDbPath, fid);
        var peers = 0;
        await using (var connection = ServerDb.Create(metadataDbPath))
        {
            await connection.OpenAsync();
            await using var devices = connection.CreateCommand();
            devices.CommandText = """
                SELECT d.id FROM devices d
                WHERE d.revoked_at_utc IS NULL AND d.full_folder_sync_supported = 1
                  AND (d.user_id = @owner OR d.user_id IN (
                      SELECT user_id FROM folder_members
                      WHERE folder_id = @folder AND removed_at_utc IS NULL AND status = 'active'));
                """;
            devices.AddParam("@owner", folder.UserId);
            devices.AddParam("@folder", fid);
            await using var reader = await devices.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var deviceId = reader.GetString(0);
                if (deviceId != callerDeviceId
                    && VellaTor.Core.Folders.FolderScope.IsDeviceEnabled(folder.DefaultScope, subscriptions.TryGetValue(deviceId, out var enabled) ? enabled : null))
                    peers++;
            }
        }
        return Results.Ok(new { hasEnabledPeers = peers > 0, enabledPeerCount = peers });
    }

    /// <summary>
    /// Whether an upload is satisfied by the folder's head of its path: the record named must be
    /// that head at that version; its payload present answers satisfied, its payload gone from
    /// storage answers 409 restage_required; both carry the head. Anything else is 404.
    /// </summary>
    static async Task<IResult> GetUploadSatisfiedAsync(HttpRequest request, string? recordId, string? relativePath, int? version)
    {
        if (await AuthorizeSyncRequestAsync(request, options.Token, metadataDbPath) is { } rejected)
            return rejected;
        var fid = GetFolderId(request);
        if (fid.Length == 0 || string.IsNullOrWhiteSpace(recordId) || string.IsNullOrWhiteSpace(relativePath) || version is null)
            return Results.BadRequest("X-Folder-Id, recordId, relativePath and version are required");
        var head = await LoadUploadHeadRecordAsync(metadataDbPath, fid, relativePath.Trim());
        if (head is null || head.IsDeleted || head.Id != recordId.Trim() || head.Version != version)
            return Results.NotFound(new { status = "not_head" });
        return await stagedBlobStorage.ExistsAsync(head.StoredFileName)
            ? Results.Ok(new { status = "satisfied", head })
            : Results.Conflict(new { status = "restage_required", head });
    }
}
