/*
 * Maps the signed-in user's contact routes: a snapshot read, a presence-visibility switch, contact
 * removal, block and unblock, and block undo. Every route first calls requireBearerSession and
 * returns its error unchanged, and only then checks contactsV1Enabled, so an unauthenticated
 * caller sees the auth error even when contacts are off. Write routes open their own connection
 * from metadataDbPath for each request, while the snapshot read passes the path on to the store
 * code. The shared writeLock is held around the invitation claim on GET and around the
 * presence-visibility update. Block and unblock share the SetBlockedAsync local function, which
 * captures the same flag and path.
 */
using System.Data.Common;
using Microsoft.AspNetCore.Routing;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Transfers;
using VellaTor.Server.Membership;

namespace VellaTor.Server.Contacts;

/// <summary>
/// The Contacts endpoint surface (<c>/me/contacts/*</c>).
///
/// While contacts are disabled, every route returns an explicit
/// <c>contacts_unavailable</c> problem response.
/// </summary>
internal static class ContactsEndpoints
{
    /// <summary>
    /// Registers the routes on app and returns it so calls can be chained. touchPresence is
    /// optional, and when it is null GET never updates presence. The handlers assume
    /// requireBearerSession returns a non-null session whenever its error is null, which is why
    /// session is dereferenced with the ! operator.
    /// </summary>
    public static WebApplication MapContactsEndpoints(
        this WebApplication app,
        string metadataDbPath,
        Func<HttpRequest, Task<(AuthAccessValidation? Session, IResult? Error)>> requireBearerSession,
        bool contactsV1Enabled,
        Func<string, Task<bool>> monetizationEnabledForUser,
        VellaTor.Server.Concurrency.WriteLockManager writeLock,
        Func<string, string, Task>? touchPresence = null)
    {
        app.MapGet("/me/contacts", async (HttpRequest request, CancellationToken cancellationToken) =>
        {
            var (session, error) = await requireBearerSession(request);
            if (error is not null)
            {
                return error;
            }

            if (!contactsV1Enabled)
            {
                return ContactsUnavailable();
            }

            try
            {
                // A plain foreground GET is a manual view → foreground presence. A background
                // poll leaves presence untouched. The authenticated principal is the source.
                if (!RequestPresencePolicy.IsBackgroundPoll(request) && touchPresence is not null
                    && !string.IsNullOrWhiteSpace(session!.DeviceId))
                {
                    await touchPresence(session.DeviceId, session.UserId);
                }

                // One timestamp serves both the invitation claim and the snapshot, so both steps
                // see the same instant.
                var now = DateTimeOffset.UtcNow;

                // Claim pending email-addressed invitations for this account, inside the
                // write lock, before the snapshot is built.
                try
                {
                    // WaitAsync sits inside the outer try, so a failure to acquire the lock is
                    // also logged and skipped rather than failing the read. The inner finally, and
                    // so Release, only runs once the lock was obtained.
                    await writeLock.WaitAsync();
                    try
                    {
                        await EmailAddressedInvitations.MaterializeForUserAsync(
                            metadataDbPath, session!.UserId, monetizationEnabledForUser, now,
                            cancellationToken: cancellationToken);
                    }
                    finally
                    {
                        writeLock.Release();
                    }
                }
                catch (Exception claimError) when (claimError is not OperationCanceledException
                    || !cancellationToken.IsCancellationRequested)
                {
                    // The filter lets a cancellation caused by this request's own token propagate.
                    // Any other error, including a cancellation from another source, is logged
                    // here and the snapshot is still built, so a claim failure never costs the
                    // caller the contact list.
                    Telemetry.CaptureError(
                        "[contacts] claiming email-addressed invitations failed; an invitation "
                        + "sent to this account's address stays invisible until the next poll",
                        claimError);
                }

                var snapshot = await ContactStore.BuildSnapshotAsync(
                    metadataDbPath,
                    session!.UserId,
                    now,
                    cancellationToken,
                    monetizationEnabledForUser);
                return Results.Ok(snapshot);
            }
            catch (Exception snapshotError) when (snapshotError is not OperationCanceledException
                || !cancellationToken.IsCancellationRequested)
            {
                // This catch also covers the presence touch, so a failing touchPresence yields
                // this same 500 with reasonCode contacts_snapshot_failed. The same cancellation
                // filter applies, so a request cancelled by its own token is not reported as a
                // failure.
                Telemetry.CaptureError("[contacts] /me/contacts projection failed", snapshotError);
                return Results.Problem(
                    statusCode: StatusCodes.Status500InternalServerError,
                    title: "Contacts snapshot failed",
                    detail: "The contacts snapshot could not be built.",
                    extensions: new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "contacts_snapshot_failed"
                    });
            }
        });

        // The signed-in user's own "let contacts see when I'm here" switch,
        // scoped to the session's account.
        app.MapPut("/me/contacts/presence-visibility", async (
            HttpRequest request,
            SetPresenceVisibilityRequest payload,
            CancellationToken cancellationToken) =>
        {
            var (session, error) = await requireBearerSession(request);
            if (error is not null)
            {
                return error;
            }

            if (!contactsV1Enabled)
            {
                return ContactsUnavailable();
            }

            // The pattern binds sharePresence only when both the payload and its SharePresence
            // value are present. A null body or a null field fails the pattern and gets a 400, so
            // an omitted value never quietly becomes false.
            if (payload?.SharePresence is not bool sharePresence)
            {
                return Results.BadRequest("sharePresence is required");
            }

            // The connection is opened before the lock is taken, so only the update itself is
            // serialized.
            await using var connection = ServerDb.Create(metadataDbPath);
            await connection.OpenAsync(cancellationToken);

            await writeLock.WaitAsync();
            try
            {
                var updated = await ContactWrites.SetPresenceVisibilityAsync(
                    connection, session!.UserId, sharePresence, cancellationToken);
                // A false result from SetPresenceVisibilityAsync is reported as a missing user,
                // not a missing contact.
                return updated
                    ? Results.Ok(new { sharePresence })
                    : Results.NotFound(new { error = "user_not_found" });
            }
            finally
            {
                writeLock.Release();
            }
        });

        app.MapDelete("/me/contacts/{contactUserId}", async (
            HttpRequest request, string contactUserId, CancellationToken cancellationToken) =>
        {
            var (session, error) = await requireBearerSession(request);
            if (error is not null)
            {
                return error;
            }

            if (!contactsV1Enabled)
            {
                return ContactsUnavailable();
            }

            // Trimming means " u42 " targets u42, and a blank or whitespace-only id is rejected
            // here. The self check below compares the trimmed value ordinally, so an id that
            // differs from the caller's only in case is not treated as self.
            var target = (contactUserId ?? string.Empty).Trim();
            if (target.Length == 0)
            {
                return Results.BadRequest("contactUserId is required");
            }

            if (string.Equals(target, session!.UserId, StringComparison.Ordinal))
            {
                return Results.BadRequest("cannot remove yourself");
            }

            await using var connection = ServerDb.Create(metadataDbPath);
            await connection.OpenAsync(cancellationToken);

            bool removed;
            try
            {
                // A thrown pair-lock refusal and a false result both map to the same
                // contact_not_found body, so callers cannot tell an unknown account from an
                // account that is simply not a contact.
                removed = await ContactWrites.RemoveByContactUserIdAsync(
                    connection,
                    session.UserId,
                    target,
                    DateTimeOffset.UtcNow,
                    cancellationToken);
            }
            catch (ManualTransferE2eException)
            {
                // The pair lock refuses a contact id that names no account.
                return Results.NotFound(new { error = "contact_not_found" });
            }
            return removed
                ? Results.Ok(new { status = "removed" })
                : Results.NotFound(new { error = "contact_not_found" });
        });

        app.MapPost("/me/contacts/{contactUserId}/block", async (
            HttpRequest request, string contactUserId, CancellationToken cancellationToken) =>
        {
            // Recipient-side block.
            var (session, error) = await requireBearerSession(request);
            if (error is not null)
            {
                return error;
            }

            // Block and unblock differ only in the blocked flag passed to SetBlockedAsync, which
            // runs the feature-flag and target checks after authentication.
            return await SetBlockedAsync(request, session!, contactUserId, blocked: true, cancellationToken);
        });

        app.MapDelete("/me/contacts/{contactUserId}/block", async (
            HttpRequest request, string contactUserId, CancellationToken cancellationToken) =>
        {
            var (session, error) = await requireBearerSession(request);
            if (error is not null)
            {
                return error;
            }

            return await SetBlockedAsync(request, session!, contactUserId, blocked: false, cancellationToken);
        });

        app.MapPost("/me/contacts/{contactUserId}/block/undo", async (
            HttpRequest request, string contactUserId, CancellationToken cancellationToken) =>
        {
            var (session, error) = await requireBearerSession(request);
            if (error is not null)
            {
                return error;
            }

            if (!contactsV1Enabled)
            {
                return ContactsUnavailable();
            }

            var target = (contactUserId ?? string.Empty).Trim();
            if (target.Length == 0)
            {
                return Results.BadRequest("contactUserId is required");
            }

            if (string.Equals(target, session!.UserId, StringComparison.Ordinal))
            {
                return Results.BadRequest("cannot undo a block on yourself");
            }

            // blockedAt must be given as a query value and is forwarded unparsed as
            // expectedBlockedAt. A Mismatch outcome from UndoBlockAsync becomes a 409
            // block_undo_mismatch.
            var expectedBlockedAt = request.Query["blockedAt"].ToString();
            if (string.IsNullOrWhiteSpace(expectedBlockedAt))
            {
                return Results.BadRequest("blockedAt is required");
            }

            // Unlike in the other write routes, connection setup sits inside the try, so a failure
            // to open is also logged and answered with the block_undo_failed problem.
            try
            {
                await using var connection = ServerDb.Create(metadataDbPath);
                await connection.OpenAsync(cancellationToken);
                // undoWindow is passed as null, leaving the undo window to UndoBlockAsync.
                var undo = await ContactWrites.UndoBlockAsync(
                    connection,
                    session!.UserId,
                    target,
                    DateTimeOffset.UtcNow,
                    undoWindow: null,
                    cancellationToken: cancellationToken,
                    expectedBlockedAt: expectedBlockedAt);
                // Restored returns the status that UndoBlockAsync reports, and Expired and
                // Mismatch become distinct 409 error codes. Every other outcome is answered as an
                // unknown contact.
                return undo.Outcome switch
                {
                    ContactBlockUndoOutcome.Restored => Results.Ok(new { status = undo.Status }),
                    ContactBlockUndoOutcome.Expired => Results.Conflict(new { error = "block_undo_expired" }),
                    ContactBlockUndoOutcome.Mismatch => Results.Conflict(new { error = "block_undo_mismatch" }),
                    _ => Results.NotFound(new { error = "contact_not_found" })
                };
            }
            catch (Exception logicError) when (logicError is not OperationCanceledException and not WriteLockBusyException)
            {
                // The filter lets every OperationCanceledException and WriteLockBusyException
                // propagate unlogged. All other errors are recorded with the request path and the
                // CorrelationId item, which is null when that item is absent.
                Telemetry.CaptureServerError(logicError, request.Path.Value, request.HttpContext.Items["CorrelationId"]?.ToString());
                return Results.Problem(
                    statusCode: StatusCodes.Status500InternalServerError,
                    title: "Block undo failed",
                    detail: "The block could not be undone.",
                    extensions: new Dictionary<string, object?>
                    {
                        ["reasonCode"] = "block_undo_failed"
                    });
            }
        });

        return app;

        // Shared by the block POST and block DELETE routes. It captures contactsV1Enabled and
        // metadataDbPath from the enclosing method and expects a session that has already been
        // validated.
        async Task<IResult> SetBlockedAsync(
            HttpRequest request,
            AuthAccessValidation session,
            string contactUserId,
            bool blocked,
            CancellationToken cancellationToken)
        {
            if (!contactsV1Enabled)
            {
                return ContactsUnavailable();
            }

            var target = (contactUserId ?? string.Empty).Trim();
            if (target.Length == 0)
            {
                return Results.BadRequest("contactUserId is required");
            }

            if (string.Equals(target, session.UserId, StringComparison.Ordinal))
            {
                return Results.BadRequest("cannot block yourself");
            }

            await using var connection = ServerDb.Create(metadataDbPath);
            await connection.OpenAsync(cancellationToken);

            var (updated, blockedAt) = await ContactWrites.SetBlockedWithStampAsync(
                connection,
                session.UserId,
                target,
                blocked,
                DateTimeOffset.UtcNow,
                cancellationToken);
            // The blockedAt stamp from SetBlockedWithStampAsync is echoed next to status. An
            // unblock reports status removed, the same word the contact deletion route uses.
            return updated
                ? Results.Ok(new { status = blocked ? "blocked" : "removed", blockedAt })
                : Results.NotFound(new { error = "contact_not_found" });
        }
    }

    /// <summary>
    /// The feature-off answer shared by every route is a 404 problem carrying reasonCode
    /// contacts_unavailable. Clients can tell it apart from a missing contact, whose 404 bodies
    /// carry an error field instead.
    /// </summary>
    internal static IResult ContactsUnavailable() =>
        Results.Problem(
            statusCode: StatusCodes.Status404NotFound,
            title: "Contacts unavailable",
            detail: "Contacts is not enabled on this server.",
            extensions: new Dictionary<string, object?> { ["reasonCode"] = "contacts_unavailable" });
}
