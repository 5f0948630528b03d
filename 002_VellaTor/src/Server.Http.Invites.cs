/*
 * Registers the POST /invites/consume endpoint. It spends an invite, found either by id plus
 * secret or by a short code, and then does one of three things: links two accounts as contacts,
 * parks a device-join request for an account link, or admits a device into a folder, creating an
 * account for it when needed. Each request validates an optional bearer, then runs under locker
 * while it resolves the invite and works through refusal checks. Only after those checks does it
 * take a guarded claim through TryConsumeInviteAsync. The claim's timestamp sits in
 * heldConsumeClaim until SaveConsumedInviteAsync records the consume, and the finally block tries
 * to release any claim still held.
 */
using Sentry;
using VellaTor.Core.Auth;
using VellaTor.Core.Devices;
using VellaTor.Core.Diagnostics;
using VellaTor.Server;
using VellaTor.Server.Contacts;
using VellaTor.Server.Membership;

internal partial class Program
{
    /// <summary>
    /// Maps the single consume route onto app. All state a request needs lives in the lambda's
    /// locals, apart from class members such as metadataDbPath, locker, options and
    /// lifecycleLedger, which every request shares.
    /// </summary>
    private static void RegisterInviteEndpoints(WebApplication app)
    {
        // The body binds to ConsumeInviteRequest. HttpRequest supplies the Authorization header,
        // the abort token passed to several lookups, and the traffic marker and origin recorded
        // for new accounts and devices. Every exit returns an IResult rather than throwing, except
        // for exceptions from the storage calls themselves.
        app.MapPost("/invites/consume", async (HttpRequest request, ConsumeInviteRequest payload) =>
        {
            // A null id or secret becomes an empty string, so the blank checks below never see
            // null.
            var inviteId = (payload.InviteId ?? string.Empty).Trim();
            var inviteSecret = (payload.InviteSecret ?? string.Empty).Trim();
            var shortCode = ServerHelpers.NormalizeShortCode(payload.Code);
            // Both parts must be non-blank to use the id path. Suppose only an id is sent with a
            // code such as "ABC". The request then falls back to the short-code path, and the id
            // is replaced by whatever invite the code resolves to.
            var attestedWithId = !string.IsNullOrWhiteSpace(inviteId) && !string.IsNullOrWhiteSpace(inviteSecret);
            // A request with neither a full id and secret pair nor a non-empty normalized code is
            // refused before any database work or locking.
            if (!attestedWithId && shortCode.Length == 0)
                return Results.BadRequest("either (inviteId + inviteSecret) or code is required");

            // A bearer is optional: a first-time joiner has no session, but a presented one must be valid.
            AuthAccessValidation? consumeBearerSession = null;
            // The bearer is read and validated before locker is awaited, so a bad token is
            // answered without holding up other consumes.
            var bearerToken = ExtractBearerToken(request);
            if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                // The current UTC time is passed so that token expiry is judged at the moment of
                // the request.
                consumeBearerSession = await ValidateAccessTokenAsync(metadataDbPath, bearerToken, DateTimeOffset.UtcNow);
                if (consumeBearerSession is null)
                    return Results.Unauthorized();
                // A valid token from a revoked device gets the sinkhole response instead of 401,
                // and the consume goes no further.
                if (consumeBearerSession.DeviceRevoked)
                    return RevokedDeviceSinkhole(consumeBearerSession.DeviceId);
            }

            // Shared by ClaimInviteAsync, the success paths and the finally block. A non-null
            // value means this request holds a claim on heldConsumeClaimInviteId that has not yet
            // been saved.
            DateTimeOffset? heldConsumeClaim = null;
            var heldConsumeClaimInviteId = string.Empty;

            // Serialize consume to avoid concurrent double-consume races.
            await locker.WaitAsync();
            // Every return inside this try passes through the finally block. That block releases
            // any unsaved claim and then locker, in that order.
            try
            {
                // A block between the two accounts refuses a contact invite without spending it.
                IResult BlockedContactInviteResult()
                {
                    // A breadcrumb is used here rather than a captured notice, so a block refusal
                    // adds context without raising an event of its own.
                    Telemetry.AddBreadcrumb("/invites/consume refused a contact invite: a block exists between the two accounts.", "server-invite", BreadcrumbLevel.Info);
                    return Results.Conflict(new { status = "contact_unavailable", reason = "contact_unavailable", code = "contact_unavailable", inviteId });
                }

                // Resolution yields a status string plus the invite record. Only status "ok" with
                // a non-null invite goes on to the consume paths.
                InviteResolution resolution;
                if (attestedWithId)
                {
                    var invite = await GetInviteAsync(metadataDbPath, inviteId);
                    // The plaintext secret is checked against the stored invite by ResolveInvite,
                    // using the current time.
                    resolution = ResolveInvite(invite, inviteSecret, DateTimeOffset.UtcNow);
                }
                else
                {
                    // The lookup uses the hashed short code, so the code is matched by its hash
                    // rather than its plaintext.
                    var invite = await GetInviteByShortCodeHashAsync(metadataDbPath, ServerHelpers.HashInviteSecret(shortCode));
                    resolution = ResolveInviteByCode(invite, DateTimeOffset.UtcNow);
                    // When the code finds an invite, inviteId takes that invite's real id, so
                    // later logs and responses name it. When nothing is found, inviteId stays as
                    // the trimmed payload value, which may be empty.
                    inviteId = invite?.Id ?? inviteId;
                }

                // Failed resolutions may still get a 200 from one of the two replay paths.
                // Otherwise they end in a 409 whose status comes from MapInviteStatusToError.
                if (resolution.Status != "ok" || resolution.Invite is null)
                {
                    // A device that re-consumes a spent account link it never heard answered gets its
                    // parked join request back with a fresh poll secret.
                    if (resolution.Status == "already_used"
                        && resolution.Invite is not null
                        && !string.IsNullOrWhiteSpace(resolution.Invite.AccountUserId)
                        && payload.HasJoiningDeviceFields()
                        && !DeviceAuthContracts.IsPlaceholderDeviceId(payload.JoiningDeviceId)
                        && DeviceAuthContracts.IsValidDeviceId(payload.JoiningDeviceId))
                    {
                        // The null-forgiving access is covered by HasJoiningDeviceFields and the
                        // device-id checks in the condition above.
                        var replayDeviceId = payload.JoiningDeviceId!.Trim();
                        // The parked request is looked up by invite id, device id and the trimmed
                        // end-to-end key, so a different key for the same device may not find it.
                        var joinRequest = await FindDeviceJoinRequestAsync(
                            metadataDbPath, resolution.Invite.Id, replayDeviceId, payload.JoiningE2ePublicKey?.Trim());
                        // A request is replayable only while it is pending or approved and has no
                        // poll delivery ciphertext stored yet. Its key must also match ordinally,
                        // with null treated as empty. Example: a stored null key and a payload key
                        // of spaces both reduce to "" and match.
                        var replayable = joinRequest is { Status: "pending" or "approved" }
                            && string.IsNullOrWhiteSpace(joinRequest.PollDeliveryCiphertext)
                            && string.Equals(
                                joinRequest.JoiningE2ePublicKey ?? string.Empty,
                                payload.JoiningE2ePublicKey?.Trim() ?? string.Empty,
                                StringComparison.Ordinal);
                        // True only when the caller's session belongs to the invite's account and
                        // to the very device being replayed.
                        var replayBearerBound = consumeBearerSession is not null
                            && string.Equals(consumeBearerSession.UserId, resolution.Invite.AccountUserId, StringComparison.Ordinal)
                            && string.Equals(consumeBearerSession.DeviceId, replayDeviceId, StringComparison.Ordinal);
                        // A request first made by the device's own bound session can be replayed
                        // only by that same bound session. Any other caller is refused and falls
                        // through to the conflict answers below.
                        if (replayable && joinRequest!.BearerBound && !replayBearerBound)
                        {
                            Serilog.Log.Warning(
                                "Lifecycle: {Event} {InviteId} {Status} joinRequestId={JoinRequestId} joiningDeviceId={JoiningDeviceId}",
                                "device_join_request_replayed", resolution.Invite.Id, "refused_unbound_replay", joinRequest.Id, replayDeviceId);
                            Telemetry.CaptureNotice(
                                "/invites/consume refused a replay of a device-join request made by the device's own session: the replay did not carry that session.",
                                "server-invite",
                                new[] { "invites-consume-join-replay-unbound" });
                            // Clearing replayable lets control continue to the contact replay
                            // check and then the generic conflict, instead of returning here.
                            replayable = false;
                        }
                        if (replayable)
                        {
                            // A fresh secret is generated, and only its hash is passed to storage.
                            // The plaintext leaves the server only in this response.
                            var replayPollSecret = ServerHelpers.GenerateInviteSecret();
                            await RotateJoinRequestPollSecretAsync(
                                metadataDbPath, joinRequest!.Id, ServerHelpers.HashInviteSecret(replayPollSecret));
                            Serilog.Log.Information(
                                "Lifecycle: {Event} {InviteId} {Status} joinRequestId={JoinRequestId} joiningDeviceId={JoiningDeviceId} requestStatus={RequestStatus}",
                                "device_join_request_replayed", resolution.Invite.Id, "pending_approval", joinRequest.Id, replayDeviceId, joinRequest.Status);
                            Telemetry.CaptureNotice(
                                "/invites/consume replayed a parked device-join request: the same device re-consumed a spent account link, which means it never received the original answer.",
                                "server-invite",
                                new[] { "invites-consume-join-replayed" });
                            // The body has the same shape as the first pending_approval answer for
                            // an account link, so the client polls the parked request the same way
                            // in both cases.
                            return Results.Ok(new
                            {
                                status = "pending_approval",
                                inviteId = resolution.Invite.Id,
                                folderId = resolution.Invite.FolderId,
                                joinRequestId = joinRequest.Id,
                                pollSecret = replayPollSecret
                            });
                        }
                    }

                    // The same account re-sending a consumed contact invite gets the consumed answer again.
                    if (resolution.Status == "already_used"
                        && resolution.Invite is not null
                        && string.Equals(resolution.Invite.Scope, "contact", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(payload.ExpectScope?.Trim(), "contact", StringComparison.OrdinalIgnoreCase)
                        && consumeBearerSession is not null
                        && !string.IsNullOrWhiteSpace(resolution.Invite.CreatedByUserId)
                        && !string.Equals(resolution.Invite.CreatedByUserId, consumeBearerSession.UserId, StringComparison.Ordinal)
                        && payload.HasJoiningDeviceFields()
                        && string.Equals(payload.JoiningUserId, consumeBearerSession.UserId, StringComparison.Ordinal)
                        && string.Equals(payload.JoiningDeviceId, consumeBearerSession.DeviceId, StringComparison.Ordinal))
                    {
                        // The caller's contact list is checked for the issuer. The replay answer
                        // is sent only if the contact link from the original consume is already on
                        // record for the caller.
                        var contacts = await ListContactsAsync(metadataDbPath, consumeBearerSession.UserId);
                        var issuerUserId = resolution.Invite.CreatedByUserId;
                        bool IsIssuerContact(ContactRecord c) => string.Equals(c.ContactUserId, issuerUserId, StringComparison.Ordinal);
                        // If the issuer is not among the caller's contacts, the original consume
                        // did not complete for this caller, and control falls through to the
                        // generic already-used conflict.
                        if (contacts.Any(IsIssuerContact))
                        {
                            Telemetry.CaptureNotice(
                                "/invites/consume replayed a consumed contact invite: the same account re-sent a consume it never heard answered.",
                                "server-invite",
                                new[] { "invites-consume-contact-replayed" });
                            // replayed=true separates this answer from a first-time consume.
                            // consumedAtUtc is the stored time of the original consume.
                            return Results.Ok(new
                            {
                                status = "consumed",
                                replayed = true,
                                inviteId = resolution.Invite.Id,
                                folderId = resolution.Invite.FolderId,
                                consumedAtUtc = resolution.Invite.ConsumedAtUtc,
                                device = (DeviceRegistrationResponse?)null,
                                scope = "contact"
                            });
                        }
                    }

                    // This check applies only to spent account links. The payload's device id,
                    // which may be null here, is passed as it stands, and the decline lookup is
                    // only awaited when the first two conditions hold.
                    var deniedForDevice = resolution.Status == "already_used"
                        && resolution.Invite?.AccountUserId is { Length: > 0 }
                        && await DeferredDeviceLinkClaim.WasDeclinedForDeviceAsync(
                            metadataDbPath, resolution.Invite.Id, payload.JoiningDeviceId, request.HttpContext.RequestAborted);
                    // The extra code request_denied lets a client tell a declined device apart
                    // from a link that was simply used.
                    if (deniedForDevice)
                        return Results.Conflict(new
                        {
                            status = MapInviteStatusToError(resolution.Status),
                            reason = resolution.Status,
                            code = "request_denied",
                            inviteId
                        });
                    // This is the default refusal for every other resolution failure. reason
                    // carries the raw status and status carries its mapped error form.
                    return Results.Conflict(new
                    {
                        status = MapInviteStatusToError(resolution.Status),
                        reason = resolution.Status,
                        inviteId
                    });
                }

                // This check covers folder invites only, meaning invites with no account user and
                // not of contact scope. Account links and contact invites skip it. The refusal
                // comes before any claim, so nothing needs releasing.
                var folderUnavailable = string.IsNullOrWhiteSpace(resolution.Invite.AccountUserId)
                    && !string.Equals(resolution.Invite.Scope, "contact", StringComparison.OrdinalIgnoreCase)
                    && !await FolderHasActiveOwnerAsync(metadataDbPath, resolution.Invite.FolderId);
                if (folderUnavailable)
                {
                    Serilog.Log.Information("Lifecycle: {Event} {InviteId} {Status} folderId={FolderId}",
                        "invite_consume", inviteId, "folder_unavailable", resolution.Invite.FolderId);
                    Telemetry.CaptureNotice(
                        "/invites/consume refused an invite because its folder has no active owner row (deleted or ownerless).",
                        "server-membership",
                        new[] { "invite-folder-unavailable" });
                    return Results.NotFound(new
                    {
                        status = "folder_not_found",
                        reason = "folder_not_found",
                        inviteId,
                        folderId = resolution.Invite.FolderId
                    });
                }

                // A folder invite is only honoured while its issuer still owns the folder.
                var issuerLostOwnership = string.IsNullOrWhiteSpace(resolution.Invite.AccountUserId)
                    && !string.Equals(resolution.Invite.Scope, "contact", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(resolution.Invite.CreatedByUserId)
                    && (!await IsFolderMemberAsync(metadataDbPath, resolution.Invite.CreatedByUserId, resolution.Invite.FolderId, false)
                        || !string.Equals(
                            await GetFolderRoleAsync(metadataDbPath, resolution.Invite.CreatedByUserId, resolution.Invite.FolderId),
                            "owner",
                            StringComparison.OrdinalIgnoreCase));
                // The folder-owner check short-circuits. An issuer who is no longer a member is
                // never asked for a role, while a member whose role is anything other than
                // "owner", compared case-insensitively, also counts as having lost ownership.
                if (issuerLostOwnership)
                {
                    // The invite and its linked pending state are revoked before the refusal is
                    // sent. A later attempt then resolves as revoked instead of repeating these
                    // checks.
                    await EmailAddressedInvitations.RevokeInviteAndLinkedPendingAsync(
                        metadataDbPath, resolution.Invite.Id, DateTimeOffset.UtcNow, request.HttpContext.RequestAborted);
                    Telemetry.CaptureNotice(
                        "/invites/consume refused an invite whose issuer is no longer an active folder owner.",
                        "server-membership",
                        new[] { "invite-issuer-no-longer-owner" });
                    return Results.Conflict(new { status = "invite_revoked", reason = "invite_revoked", inviteId });
                }

                // expectScope is optional at this point. A caller who leaves it out passes here,
                // but a contact invite still demands it further down.
                var expectScope = payload.ExpectScope?.Trim();
                var inviteScope = InviteScope(resolution.Invite);
                // The comparison ignores case, so "Contact" matches an invite whose scope is
                // "contact".
                if (!string.IsNullOrEmpty(expectScope) && !string.Equals(expectScope, inviteScope, StringComparison.OrdinalIgnoreCase))
                {
                    Telemetry.CaptureNotice(
                        $"/invites/consume refused a {inviteScope} invite: caller declared a different expectScope.",
                        "server-invite",
                        new[] { "invite-consume-scope-mismatch" });
                    return Results.Conflict(new
                    {
                        status = "invite_scope_mismatch",
                        reason = "invite_scope_mismatch",
                        inviteScope,
                        inviteId
                    });
                }

                // These device-field checks come after the invite checks, so a bad invite is
                // answered with its conflict before any field error is reported.
                if (payload.HasPartialJoiningDeviceFields())
                    return Results.BadRequest("joiningDeviceId, joiningDeviceName, joiningPlatform and joiningPublicKey must be provided together");
                if (payload.HasJoiningDeviceFields() && DeviceAuthContracts.IsPlaceholderDeviceId(payload.JoiningDeviceId))
                    return Results.BadRequest("joiningDeviceId is a reserved placeholder");
                if (payload.HasJoiningDeviceFields() && !DeviceAuthContracts.IsValidDeviceId(payload.JoiningDeviceId))
                    return Results.BadRequest("joiningDeviceId contains unsupported characters or is too long");

                // This applies only to email-addressed invites. If the folder or its owner is
                // missing, or either email fails normalization, the comparison is skipped and the
                // consume continues.
                if (!string.IsNullOrWhiteSpace(resolution.Invite.Email))
                {
                    var invitedFolder = await GetFolderAsync(metadataDbPath, resolution.Invite.FolderId);
                    var invitedFolderOwner = invitedFolder is null ? null : await GetUserAsync(metadataDbPath, invitedFolder.UserId);
                    var invitedEmail = EmailAuthValidation.NormalizeEmail(resolution.Invite.Email);
                    var ownerEmail = EmailAuthValidation.NormalizeEmail(invitedFolderOwner?.Email);
                    if (invitedEmail is not null && ownerEmail is not null && string.Equals(invitedEmail, ownerEmail, StringComparison.Ordinal))
                        return Results.Problem(
                            "This folder is already part of the recipient's account. Use device linking instead.",
                            statusCode: 409,
                            title: "Recipient is the folder owner",
                            extensions: new Dictionary<string, object?> { ["code"] = "invite_recipient_is_owner" });
                }

                // A copy of the invite with a single consume timestamp. The same value is used as
                // the claim key, as the contact timestamps and in the saved record. The finally
                // block's release matches on this value.
                var consumed = resolution.Invite with { ConsumedAtUtc = DateTimeOffset.UtcNow };

                // Takes the guarded claim: null when this request won it (the claim is then held
                // until the save), otherwise the 409 to send back as is.
                async Task<IResult?> ClaimInviteAsync()
                {
                    // On success the shared claim fields are set, so every later return that does
                    // not save leaves a claim for the finally block to release.
                    if (await TryConsumeInviteAsync(metadataDbPath, consumed.Id, consumed.ConsumedAtUtc!.Value))
                    {
                        heldConsumeClaim = consumed.ConsumedAtUtc.Value;
                        heldConsumeClaimInviteId = consumed.Id;
                        return null;
                    }
                    // The invite is re-read only to choose the right conflict: spent by another
                    // request, or revoked or missing.
                    var current = await GetInviteAsync(metadataDbPath, consumed.Id);
                    Telemetry.CaptureNotice("/invites/consume lost its guarded claim: the invite was revoked or consumed after validation.", "server-membership", new[] { "invite-consume-claim-lost" });
                    // A still-live invite that lost the claim was consumed by another request.
                    if (current is not null && !current.RevokedAtUtc.HasValue)
                        return Results.Conflict(new { status = MapInviteStatusToError("already_used"), reason = "already_used", inviteId });
                    // This covers both a revoked invite and one that has disappeared, since a null
                    // re-read also lands here.
                    return Results.Conflict(new { status = "invite_revoked", reason = "invite_revoked", inviteId });
                }

                // The contact path never creates devices or folder membership. It writes contact
                // rows for both accounts and saves the consume.
                if (string.Equals(consumed.Scope, "contact", StringComparison.OrdinalIgnoreCase))
                {
                    // This is stricter than the earlier scope check, which only enforced a match
                    // when expectScope was supplied.
                    if (!string.Equals(payload.ExpectScope?.Trim(), "contact", StringComparison.OrdinalIgnoreCase))
                    {
                        Telemetry.AddBreadcrumb(
                            "/invites/consume refused a contact invite: caller did not declare expectScope=contact.",
                            "server-invite",
                            BreadcrumbLevel.Info);
                        return Results.Conflict(new
                        {
                            status = "invite_scope_mismatch",
                            reason = "invite_scope_mismatch",
                            inviteScope = "contact",
                            inviteId
                        });
                    }
                    // A contact link needs a known account on each side, so an anonymous consume
                    // is refused here even though the bearer was optional earlier.
                    if (consumeBearerSession is null)
                        return Results.Unauthorized();
                    if (!payload.HasJoiningDeviceFields())
                        return Results.BadRequest("contact invites require the complete joining device tuple");
                    // Both the joining user and the joining device must be those of the presenting
                    // session, compared ordinally.
                    if (!string.Equals(payload.JoiningUserId, consumeBearerSession.UserId, StringComparison.Ordinal))
                        return Results.Problem(
                            "A contact invite must be accepted by the authenticated account.",
                            statusCode: 403,
                            title: "Join not permitted",
                            extensions: new Dictionary<string, object?> { ["code"] = "ownership_required" });
                    if (!string.Equals(payload.JoiningDeviceId, consumeBearerSession.DeviceId, StringComparison.Ordinal))
                        return Results.Problem(
                            "A contact invite must be accepted by the authenticated device.",
                            statusCode: 403,
                            title: "Join not permitted",
                            extensions: new Dictionary<string, object?> { ["code"] = "device_principal_mismatch" });
                    // An invite with no recorded issuer is refused with the same answer as a
                    // self-invite, because there would be no second account to link.
                    if (string.IsNullOrWhiteSpace(consumed.CreatedByUserId)
                        || string.Equals(consumed.CreatedByUserId, consumeBearerSession.UserId, StringComparison.Ordinal))
                        return Results.Conflict(new { status = "cannot_invite_yourself", reason = "cannot_invite_yourself", inviteId });

                    // The block check runs before the claim, so a blocked pair leaves the invite
                    // unspent without needing any release.
                    if (await ContactWrites.IsBlockedEitherWayAsync(
                            metadataDbPath, consumed.CreatedByUserId, consumeBearerSession.UserId, default))
                        return BlockedContactInviteResult();

                    var contactClaimFailure = await ClaimInviteAsync();
                    if (contactClaimFailure is not null)
                        return contactClaimFailure;

                    // If either account is missing, the claim is still held, and the finally block
                    // releases it after this conflict is returned.
                    var issuer = await GetUserAsync(metadataDbPath, consumed.CreatedByUserId);
                    var acceptor = await GetUserAsync(metadataDbPath, consumeBearerSession.UserId);
                    if (issuer is null || acceptor is null)
                        return Results.Conflict(new { status = "contact_not_found", reason = "contact_not_found", inviteId });

                    // Both directions are written with the consume timestamp. Either write can
                    // report RefusedBlocked, for example if a block appeared after the earlier
                    // check.
                    var issuerSide = await ContactWrites.UpsertAsync(
                        metadataDbPath, issuer.UserId, acceptor.UserId, acceptor.DisplayName, acceptor.Email,
                        consumed.ConsumedAtUtc!.Value, default);
                    var acceptorSide = await ContactWrites.UpsertAsync(
                        metadataDbPath, acceptor.UserId, issuer.UserId, issuer.DisplayName, issuer.Email,
                        consumed.ConsumedAtUtc!.Value, default);
                    if (issuerSide == ContactUpsertOutcome.RefusedBlocked || acceptorSide == ContactUpsertOutcome.RefusedBlocked)
                        return BlockedContactInviteResult();

                    // The save comes before heldConsumeClaim is cleared. If the save throws, the
                    // finally block still tries to release the claim.
                    await SaveConsumedInviteAsync(metadataDbPath, consumed);
                    heldConsumeClaim = null;
                    return Results.Ok(new
                    {
                        status = "consumed",
                        inviteId,
                        folderId = consumed.FolderId,
                        consumedAtUtc = consumed.ConsumedAtUtc,
                        device = (DeviceRegistrationResponse?)null,
                        scope = "contact"
                    });
                }

                // These defaults are what the final response reports for a consume that carries no
                // device fields: membershipStatus "active", role null and roleKept false.
                DeviceRegistrationResponse? deviceResponse = null;
                var membershipStatus = "active";
                string? role = null;
                var roleKept = false;

                if (payload.HasJoiningDeviceFields())
                {
                    // The folder is read again here because its owner row is needed for the device
                    // paths. A missing folder gets a 404 whose body uses an error key instead of
                    // status.
                    var folder = await GetFolderAsync(metadataDbPath, consumed.FolderId);
                    if (folder is null)
                        return Results.NotFound(new { error = "folder_not_found", folderId = consumed.FolderId });

                    var now = DateTimeOffset.UtcNow;
                    var accountLink = !string.IsNullOrWhiteSpace(consumed.AccountUserId);
                    var joiningDeviceId = payload.JoiningDeviceId!.Trim();
                    // This holds the account that already owns the joining device, or null for a
                    // device the server has never registered.
                    var deviceOwnerUserId = await GetDeviceOwnerUserIdAsync(metadataDbPath, joiningDeviceId);

                    if (accountLink)
                    {
                        // An account link parks a join request that the account's devices approve.
                        var targetUserId = consumed.AccountUserId!.Trim();
                        // An account link may name a new device or one already owned by the target
                        // account, but never a device owned by any other account.
                        if (deviceOwnerUserId is not null && !string.Equals(deviceOwnerUserId, targetUserId, StringComparison.Ordinal))
                        {
                            Serilog.Log.Warning(
                                "Lifecycle: {Event} {InviteId} {Status} joiningDeviceId={JoiningDeviceId} owner={Owner} targetUser={TargetUser}",
                                "invite_consume", inviteId, "refused_device_owned_by_other_account", joiningDeviceId, deviceOwnerUserId, targetUserId);
                            Telemetry.CaptureNotice(
                                "/invites/consume refused: an account-link invite named a device owned by another account.",
                                "server-auth",
                                new[] { "invites-consume-device-owned-by-other-account" });
                            return Results.Problem(
                                "This device already belongs to another account.",
                                statusCode: 403,
                                title: "Join not permitted",
                                extensions: new Dictionary<string, object?> { ["code"] = "device_owned_by_other_account" });
                        }

                        // Bound means the request is made by the target account's session on the
                        // joining device itself. That decides how the link is held, whether the
                        // claim is deferred, and whether the device's earlier bound requests are
                        // withdrawn in the insert transaction.
                        var bearerBound = consumeBearerSession is not null
                            && string.Equals(consumeBearerSession.UserId, targetUserId, StringComparison.Ordinal)
                            && string.Equals(consumeBearerSession.DeviceId, joiningDeviceId, StringComparison.Ordinal);
                        // This only logs. A device already owned by the target account goes
                        // through the same join-request flow as a new one.
                        if (string.Equals(deviceOwnerUserId, targetUserId, StringComparison.Ordinal))
                            Serilog.Log.Information(
                                "Lifecycle: {Event} {InviteId} {Status} joiningDeviceId={JoiningDeviceId} targetUser={TargetUser} bearerBound={BearerBound}",
                                "invite_consume", inviteId, "existing_device_request", joiningDeviceId, targetUserId, bearerBound);

                        // The hold reflects join requests already waiting on this link. A blank
                        // end-to-end key is passed as null so that blank and missing keys are
                        // treated alike.
                        var linkHold = await DeferredDeviceLinkClaim.ReadHoldAsync(
                            metadataDbPath,
                            consumed.Id,
                            joiningDeviceId,
                            string.IsNullOrWhiteSpace(payload.JoiningE2ePublicKey) ? null : payload.JoiningE2ePublicKey.Trim(),
                            bearerBound,
                            request.HttpContext.RequestAborted);
                        // These three hold states refuse outright. Any other state, such as None,
                        // continues to the claim decision.
                        if (linkHold is DeferredDeviceLinkClaim.LinkHold.HeldByWaitingRequest
                            or DeferredDeviceLinkClaim.LinkHold.Full
                            or DeferredDeviceLinkClaim.LinkHold.Denied)
                        {
                            // The discard arm covers HeldByWaitingRequest, the only state left
                            // among the three that reach this switch.
                            var (holdStatus, holdNotice, holdTag) = linkHold switch
                            {
                                DeferredDeviceLinkClaim.LinkHold.Full => (
                                    "refused_link_waiting_requests_full",
                                    "/invites/consume refused: the device link already has the most requests waiting for a decision.",
                                    "invites-consume-deferred-link-full"),
                                DeferredDeviceLinkClaim.LinkHold.Denied => (
                                    "refused_denied_request_refiled",
                                    "/invites/consume refused: this device and key were already denied on this device link.",
                                    "invites-consume-deferred-link-denied-refile"),
                                _ => (
                                    "refused_link_held_by_waiting_request",
                                    "/invites/consume refused: another device's request is waiting for a decision on this device link.",
                                    "invites-consume-deferred-link-held")
                            };
                            Serilog.Log.Warning(
                                "Lifecycle: {Event} {InviteId} {Status} joiningDeviceId={JoiningDeviceId} targetUser={TargetUser}",
                                "invite_consume", inviteId, holdStatus, joiningDeviceId, targetUserId);
                            Telemetry.CaptureNotice(holdNotice, "server-invite", new[] { holdTag });
                            // Only a refiled denied request carries code request_denied. A full or
                            // held link gets the plain already-used conflict.
                            if (linkHold == DeferredDeviceLinkClaim.LinkHold.Denied)
                                return Results.Conflict(new
                                {
                                    status = MapInviteStatusToError("already_used"),
                                    reason = "already_used",
                                    code = "request_denied",
                                    inviteId
                                });
                            return Results.Conflict(new
                            {
                                status = MapInviteStatusToError("already_used"),
                                reason = "already_used",
                                inviteId
                            });
                        }

                        // An unbound request defers whenever any hold exists. Otherwise
                        // ShouldDeferAsync decides, and it is not called when the first operand is
                        // already true. A deferred request does not claim the invite now, and the
                        // flag is stored on the join request.
                        var claimDeferred = (linkHold != DeferredDeviceLinkClaim.LinkHold.None && !bearerBound)
                            || await DeferredDeviceLinkClaim.ShouldDeferAsync(
                                metadataDbPath, targetUserId, joiningDeviceId, bearerBound, request.HttpContext.RequestAborted);
                        if (!claimDeferred)
                        {
                            var linkClaimFailure = await ClaimInviteAsync();
                            if (linkClaimFailure is not null)
                                return linkClaimFailure;
                        }

                        // The plaintext poll secret goes only to the caller, while the record
                        // stores its hash. The id uses the "N" format, which gives 32 hex digits
                        // with no hyphens.
                        var pollSecret = ServerHelpers.GenerateInviteSecret();
                        var joinRequestId = Guid.NewGuid().ToString("N");
                        // These barriers are awaited only when they are set. The first pair
                        // applies to bound requests, and the third applies to deferred requests
                        // that met a hold.
                        if (bearerBound && consumeBeforeInsertTestBarrier is not null)
                        {
                            await consumeBeforeInsertTestBarrier.SignalAndWaitAsync(request.HttpContext.RequestAborted);
                            await consumeAfterRevokeTestBarrier.SignalAndWaitAsync(request.HttpContext.RequestAborted);
                        }
                        if (claimDeferred && linkHold != DeferredDeviceLinkClaim.LinkHold.None && deferredConsumeRaceTestBarrier is not null)
                            await deferredConsumeRaceTestBarrier.SignalAndWaitAsync(request.HttpContext.RequestAborted);

                        // The insert returns null on success or an invite status string on
                        // failure. For bound requests it is given
                        // RevokeBoundDeviceInTransactionAsync to run inside the insert's
                        // transaction.
                        var insertFailure = await CreateDeviceJoinRequestAsync(
                            metadataDbPath,
                            new DeviceJoinRequestRecord(
                                joinRequestId,
                                inviteId,
                                targetUserId,
                                joiningDeviceId,
                                payload.JoiningDeviceName!.Trim(),
                                payload.JoiningPlatform!.Trim(),
                                payload.JoiningPublicKey?.Trim(),
                                ServerHelpers.HashInviteSecret(pollSecret),
                                "pending",
                                now,
                                null,
                                null,
                                string.IsNullOrWhiteSpace(payload.JoiningE2ePublicKey) ? null : payload.JoiningE2ePublicKey.Trim(),
                                null,
                                null,
                                bearerBound,
                                claimDeferred),
                            bearerBound ? RevokeBoundDeviceInTransactionAsync : null);
                        // Reaching this point means the link was spent, revoked or expired before
                        // the insert. If this request had claimed the invite, the finally block
                        // releases that claim.
                        if (insertFailure is not null)
                        {
                            Serilog.Log.Warning(
                                "Lifecycle: {Event} {InviteId} {Status} joiningDeviceId={JoiningDeviceId} targetUser={TargetUser}",
                                "invite_consume", inviteId, "refused_deferred_link_gone_before_insert", joiningDeviceId, targetUserId);
                            Telemetry.CaptureNotice(
                                "/invites/consume refused: the device link was spent, revoked or expired before the deferred request was stored.",
                                "server-invite",
                                new[] { "invites-consume-deferred-link-gone-before-insert" });
                            return Results.Conflict(new
                            {
                                status = MapInviteStatusToError(insertFailure),
                                reason = insertFailure,
                                inviteId
                            });
                        }

                        // Only a non-deferred request holds a claim to save. For a deferred
                        // request heldConsumeClaim is already null, and clearing it again does no
                        // harm.
                        if (!claimDeferred)
                            await SaveConsumedInviteAsync(metadataDbPath, consumed);
                        heldConsumeClaim = null;
                        Serilog.Log.Information(
                            "Lifecycle: {Event} {InviteId} {Status} accountUserId={AccountUserId} joiningDeviceId={JoiningDeviceId} inviteClaimDeferred={InviteClaimDeferred}",
                            "device_join_request_created", inviteId, "pending_approval", consumed.AccountUserId, payload.JoiningDeviceId, claimDeferred);
                        return Results.Ok(new
                        {
                            status = "pending_approval",
                            inviteId,
                            folderId = consumed.FolderId,
                            joinRequestId,
                            pollSecret
                        });
                    }

                    // The binding compares the bearer's user with the payload's joiningUserId. Its
                    // outcome is OwnershipRequired, BearerBound or another outcome whose
                    // EffectiveUserId may be blank.
                    var binding = InviteConsumeBinding.Decide(consumeBearerSession?.UserId, payload.JoiningUserId);
                    if (binding.Outcome == InviteConsumeBinding.Outcome.OwnershipRequired)
                    {
                        Serilog.Log.Warning(
                            "Lifecycle: {Event} {InviteId} {Status} bearerUser={BearerUser} joiningUserId={JoiningUserId}",
                            "invite_consume", inviteId, "refused_ownership_required",
                            consumeBearerSession?.UserId ?? "(none)", payload.JoiningUserId ?? "(none)");
                        Telemetry.CaptureNotice(
                            "/invites/consume refused: a caller named an existing account in joiningUserId without a bearer proving ownership of it (account-takeover attempt).",
                            "server-auth",
                            new[] { "invites-consume-ownership-required" });
                        return Results.Problem(
                            "Attaching a shared folder to an existing account requires that account to be signed in on this device.",
                            statusCode: 403,
                            title: "Join not permitted",
                            extensions: new Dictionary<string, object?> { ["code"] = "ownership_required" });
                    }

                    // A blank EffectiveUserId means an anonymous joiner, who gets a new account
                    // further down.
                    var joiningUserId = binding.EffectiveUserId;
                    var registeredDeviceId = joiningDeviceId;
                    // A signed-in folder join must name the session's own device. That device id
                    // is then what gets registered.
                    if (binding.Outcome == InviteConsumeBinding.Outcome.BearerBound)
                    {
                        if (consumeBearerSession is null
                            || !string.Equals(joiningDeviceId, consumeBearerSession.DeviceId, StringComparison.Ordinal))
                        {
                            Serilog.Log.Warning(
                                "Lifecycle: {Event} {InviteId} {Status} joiningDeviceId={JoiningDeviceId} sessionDeviceId={SessionDeviceId}",
                                "invite_consume", inviteId, "refused_device_principal_mismatch",
                                joiningDeviceId, consumeBearerSession?.DeviceId ?? "(none)");
                            Telemetry.CaptureNotice(
                                "/invites/consume refused: a signed-in folder join named a device other than its bearer session device.",
                                "server-auth",
                                new[] { "invites-consume-device-principal-mismatch" });
                            return Results.Problem(
                                "A signed-in folder join must use the authenticated session device.",
                                statusCode: 403,
                                title: "Join not permitted",
                                extensions: new Dictionary<string, object?> { ["code"] = "device_principal_mismatch" });
                        }
                        registeredDeviceId = consumeBearerSession.DeviceId;
                        // Even with a matching session device, the device must not already belong
                        // to a different account than the one joining. This refusal is logged but
                        // raises no telemetry notice.
                        if (deviceOwnerUserId is not null && !string.Equals(deviceOwnerUserId, joiningUserId, StringComparison.Ordinal))
                        {
                            Serilog.Log.Warning(
                                "Lifecycle: {Event} {InviteId} {Status} joiningDeviceId={JoiningDeviceId} owner={Owner} targetUser={TargetUser}",
                                "invite_consume", inviteId, "refused_device_owned_by_other_account",
                                registeredDeviceId, deviceOwnerUserId, joiningUserId);
                            return Results.Problem(
                                "The authenticated device belongs to another account.",
                                statusCode: 403,
                                title: "Join not permitted",
                                extensions: new Dictionary<string, object?> { ["code"] = "device_owned_by_other_account" });
                        }
                    }
                    else if (deviceOwnerUserId is not null)
                    {
                        Serilog.Log.Warning(
                            "Lifecycle: {Event} {InviteId} {Status} joiningDeviceId={JoiningDeviceId} owner={Owner}",
                            "invite_consume", inviteId, "refused_device_owned_by_other_account", joiningDeviceId, deviceOwnerUserId);
                        Telemetry.CaptureNotice(
                            "/invites/consume refused: an anonymous folder join named an already-registered device.",
                            "server-auth",
                            new[] { "invites-consume-device-owned-by-other-account" });
                        return Results.Problem(
                            "This device is already registered. Sign in as its account before joining.",
                            statusCode: 403,
                            title: "Join not permitted",
                            extensions: new Dictionary<string, object?> { ["code"] = "device_owned_by_other_account" });
                    }

                    // An anonymous joiner gets a fresh account.
                    var createsAccount = string.IsNullOrWhiteSpace(joiningUserId);
                    // A new account id in "N" form has 32 characters, so the eight-character
                    // prefix taken for its display name always exists.
                    if (createsAccount)
                        joiningUserId = Guid.NewGuid().ToString("N");
                    // From here on joiningUserId must be non-blank. A failure would throw rather
                    // than return an IResult.
                    ArgumentException.ThrowIfNullOrWhiteSpace(joiningUserId, "joiningUserId");

                    // An unrecognized or missing invite role falls back to "member".
                    var offeredRole = FolderRoleVocabulary.NormalizeGrantableStorageRole(consumed.Role) ?? "member";
                    // A brand-new account has no current role, so the lookup is skipped for it.
                    var activeRole = createsAccount
                        ? null
                        : await InviteConsumeMembership.ActiveRoleAsync(
                            metadataDbPath, consumed.FolderId, joiningUserId, request.HttpContext.RequestAborted);
                    // The decision sets the role and roleKept values reported so far, and it says
                    // whether collaborator capacity must be checked.
                    var membershipDecision = InviteConsumeMembership.Decide(activeRole, offeredRole);
                    role = membershipDecision.Role;
                    roleKept = membershipDecision.RoleKept;

                    var folderOwner = await GetUserAsync(metadataDbPath, folder.UserId);
                    // Capacity is checked only when the decision asks for it and the folder owner
                    // has a paid account.
                    if (membershipDecision.NeedsCapacityCheck && IsPaidAccount(folderOwner))
                    {
                        var capacity = await CollaboratorCapacity.CheckAsync(
                            metadataDbPath, folder.UserId, joiningUserId, offeredRole, request.HttpContext.RequestAborted);
                        // This refusal comes before the claim and before any account or device is
                        // written, so the invite stays usable and the client is told the attempt
                        // can be resumed.
                        if (!capacity.Allowed)
                        {
                            Telemetry.CaptureNotice(
                                "Folder invite admission refused before changing the joining identity.",
                                "server-invite",
                                new[] { "invite-collaborator-capacity-refused" });
                            return Results.Problem(
                                "The invitation is still valid. Ask the owner to upgrade, then retry it.",
                                statusCode: 409,
                                title: "The folder owner needs more collaborator capacity",
                                extensions: new Dictionary<string, object?>
                                {
                                    ["reasonCode"] = "collaborator_limit_reached",
                                    ["usage"] = capacity.Usage,
                                    ["limit"] = capacity.Limit,
                                    ["recommendedPlan"] = capacity.RecommendedPlan,
                                    ["draftResumable"] = true
                                });
                        }
                    }

                    // The claim is taken only after every refusal check has passed and before the
                    // first write for this join.
                    var joinClaimFailure = await ClaimInviteAsync();
                    if (joinClaimFailure is not null)
                        return joinClaimFailure;

                    // The new account has an empty email and a display name of "user-" plus the
                    // first eight characters of its id. For example, an id starting "3f2a9c10"
                    // gives "user-3f2a9c10".
                    if (createsAccount)
                        await CreateUserAsync(
                            metadataDbPath,
                            joiningUserId,
                            string.Empty,
                            $"user-{joiningUserId.Substring(0, 8)}",
                            "free",
                            0L,
                            now,
                            TrafficMarker(request, options.TrafficMarkerToken),
                            "anonymous",
                            lifecycleLedger,
                            payload.JoiningPlatform!.Trim(),
                            RequestOrigin(request));

                    // The device is registered under registeredDeviceId, which for a bound join is
                    // the session's device. Several of the end-to-end arguments depend on whether
                    // a joining key was sent.
                    var device = await RegisterDeviceAsync(
                        metadataDbPath,
                        registeredDeviceId,
                        joiningUserId,
                        payload.JoiningDeviceName!.Trim(),
                        payload.JoiningPlatform!.Trim(),
                        payload.JoiningPublicKey!.Trim(),
                        now,
                        true,
                        string.IsNullOrWhiteSpace(payload.JoiningE2ePublicKey) ? null : true,
                        payload.JoiningE2ePublicKey?.Trim(),
                        !string.IsNullOrWhiteSpace(payload.JoiningE2ePublicKey),
                        null,
                        null,
                        TrafficMarker(request, options.TrafficMarkerToken),
                        lifecycleLedger,
                        RequestOrigin(request),
                        null);

                    // Both branches issue a 60-minute access token and a 30-day refresh token. The
                    // bound branch passes an extra false argument to the session call.
                    var tokens = binding.Outcome == InviteConsumeBinding.Outcome.BearerBound
                        ? await CreateOrReplaceDeviceSessionAsync(
                            metadataDbPath, device.DeviceId, device.UserId, now,
                            TimeSpan.FromMinutes(60), TimeSpan.FromDays(30), false)
                        : await CreateOrReplaceDeviceSessionAsync(
                            metadataDbPath, device.DeviceId, device.UserId, now,
                            TimeSpan.FromMinutes(60), TimeSpan.FromDays(30));
                    // Timestamps are converted to UTC and written in the "O" round-trip format.
                    deviceResponse = new DeviceRegistrationResponse(
                        device.DeviceId,
                        device.UserId,
                        device.DeviceName,
                        device.Platform,
                        device.RegisteredAtUtc.UtcDateTime.ToString("O"),
                        device.LastSeenAtUtc.UtcDateTime.ToString("O"),
                        device.RevokedAtUtc.HasValue,
                        tokens.AccessToken,
                        tokens.AccessTokenExpiresAtUtc.UtcDateTime.ToString("O"),
                        tokens.RefreshToken,
                        tokens.RefreshTokenExpiresAtUtc.UtcDateTime.ToString("O"));

                    // Another account's membership waits for the owner; the owner's own stays active.
                    var relationship = string.Equals(joiningUserId, folder.UserId, StringComparison.Ordinal)
                        ? "same_account"
                        : "other_account";
                    // The owner joining their own folder becomes active at once. Any other account
                    // is recorded as pending.
                    membershipStatus = string.Equals(relationship, "other_account", StringComparison.Ordinal) ? "pending" : "active";
                    // The upsert returns the role already on record, or null when none existed.
                    var existingRole = await UpsertFolderMembershipAsync(
                        metadataDbPath,
                        consumed.FolderId,
                        joiningUserId,
                        offeredRole,
                        folder.UserId,
                        now,
                        relationship,
                        membershipStatus,
                        IsPaidAccount(folderOwner),
                        consumed.CreatedByUserId,
                        false,
                        null);
                    // An existing role overrides the decision. Example: existing "editor" with
                    // offered "member" reports editor with roleKept true, while an existing
                    // "owner" reports owner with roleKept false.
                    if (existingRole is not null)
                    {
                        role = existingRole;
                        roleKept = !string.Equals(existingRole, offeredRole, StringComparison.Ordinal)
                            && !string.Equals(existingRole, "owner", StringComparison.Ordinal);
                    }

                    // Only an active membership subscribes the new device to the folder, so a
                    // pending member's device is not subscribed at this point.
                    if (string.Equals(membershipStatus, "active", StringComparison.Ordinal))
                    {
                        await SetFolderSubscriptionAsync(metadataDbPath, consumed.FolderId, device.DeviceId, true, now);
                        Serilog.Log.Information("Lifecycle: {Event} {FolderId} {DeviceId} {Status}",
                            "folder_subscription_set", consumed.FolderId, device.DeviceId, "enabled (invite consume)");
                    }

                    // A cross-account join writes contact rows in both directions, but only when
                    // both user records can be read.
                    if (!string.Equals(joiningUserId, folder.UserId, StringComparison.Ordinal))
                    {
                        var ownerUser = await GetUserAsync(metadataDbPath, folder.UserId);
                        var joiningUser = await GetUserAsync(metadataDbPath, joiningUserId);
                        if (ownerUser is not null && joiningUser is not null)
                        {
                            await UpsertContactAsync(
                                metadataDbPath, ownerUser.UserId, joiningUser.UserId, joiningUser.DisplayName, joiningUser.Email, now);
                            await UpsertContactAsync(
                                metadataDbPath, joiningUser.UserId, ownerUser.UserId, ownerUser.DisplayName, ownerUser.Email, now);
                        }
                    }
                }
                else
                {
                    // A consume with no device fields records the invite as spent and does nothing
                    // else.
                    var claimFailure = await ClaimInviteAsync();
                    if (claimFailure is not null)
                        return claimFailure;
                }

                // The save happens before heldConsumeClaim is cleared. If the save throws, the
                // finally block tries to release the claim.
                await SaveConsumedInviteAsync(metadataDbPath, consumed);
                heldConsumeClaim = null;
                Serilog.Log.Information(
                    "Lifecycle: {Event} {InviteId} {Status} folderId={FolderId} joiningDeviceId={JoiningDeviceId}",
                    "invite_consumed", inviteId, "ok", consumed.FolderId,
                    deviceResponse?.DeviceId ?? payload.JoiningDeviceId ?? string.Empty);

                // The role is returned in presentation form and is null when no membership was
                // decided. The folder key ciphertext and nonce are copied from the invite record.
                return Results.Ok(new
                {
                    status = "consumed",
                    inviteId,
                    folderId = consumed.FolderId,
                    consumedAtUtc = consumed.ConsumedAtUtc,
                    device = deviceResponse,
                    membershipStatus,
                    role = role is null ? null : FolderRoleVocabulary.ToPresentationRole(role),
                    roleKept,
                    e2eFolderKeyCiphertext = consumed.E2eFolderKeyCiphertext,
                    e2eFolderKeyNonce = consumed.E2eFolderKeyNonce
                });
            }
            finally
            {
                // A claim still held here belongs to a consume that did not complete.
                if (heldConsumeClaim is { } claimedAt)
                {
                    // The release is keyed by the invite id and the exact claim timestamp. A
                    // failed release is caught, so locker is still released.
                    try
                    {
                        await ReleaseInviteClaimAsync(metadataDbPath, heldConsumeClaimInviteId, claimedAt);
                    }
                    catch (Exception ex)
                    {
                        // Only the exception's type name goes into the notice, and the invite
                        // stays spent.
                        Telemetry.CaptureNotice(
                            "/invites/consume could not release its claim after a failed consume; the invite stays spent. " + ex.GetType().Name,
                            "server-membership",
                            new[] { "invite-consume-claim-release-failed" });
                    }
                }
                // locker is released last, so any claim release finishes before the next consume
                // can resolve an invite.
                locker.Release();
            }
        });
    }
}
