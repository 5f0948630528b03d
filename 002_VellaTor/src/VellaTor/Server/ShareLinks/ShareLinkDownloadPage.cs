/*
 * Serves three anonymous GET routes for share links: a file download, a JSON status lookup and an
 * HTML receive page with Open Graph tags. Each route hashes the token from the URL and finds the
 * share_links row by that hash. The download route checks the link in a fixed order: revoked, then
 * expired, then the download quota unless the client already holds a grant. It then prepares the
 * staged file, records the event and counters, and returns the delivery. Database path, blob
 * storage and the event and grant callbacks all come from the Dependencies record given at mapping
 * time.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Http.Features;
using Serilog;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;
using VellaTor.Server.Transfers;

namespace VellaTor.Server.ShareLinks;

internal static class ShareLinkDownloadPage
{
    /// <summary>
    /// Writes one share event row; these routes call it with type "downloaded" from the download
    /// route and "viewed" from the receive page.
    /// </summary>
    internal delegate Task InsertShareEventAsyncHandler(
        string dbPath,
        string shareLinkId,
        string type,
        string? recipientEmail,
        string? ipHash,
        DateTimeOffset atUtc);

    /// <summary>
    /// Returns when this link last granted a download to the given IP hash, or null if it never
    /// did; the result is passed to ShareDownloadGrant.IsWithinExistingGrant.
    /// </summary>
    internal delegate Task<DateTimeOffset?> GetLastShareDownloadGrantAsyncHandler(
        string dbPath,
        string shareLinkId,
        string ipHash);

    /// <summary>
    /// RecordDownload receives the link's full size in bytes on every successful download,
    /// including downloads that reuse an existing grant.
    /// </summary>
    internal sealed record Dependencies(
        string metadataDbPath,
        IBlobStorage stagedBlobStorage,
        TestOnlyRequestBarrier? shareDownloadTestBarrier,
        InsertShareEventAsyncHandler InsertShareEventAsync,
        GetLastShareDownloadGrantAsyncHandler GetLastShareDownloadGrantAsync,
        Action<long> RecordDownload);

    /// <summary>
    /// Each request opens its own connection on the metadata database; no state is shared between
    /// requests here.
    /// </summary>
    internal static void MapShareLinkDownloadPage(this WebApplication app, Dependencies dependencies)
    {
        app.MapGet("/dl/{token}", async (HttpRequest request, string token) =>
        {
            // The response depends on a secret token, so browsers and proxies must not keep a copy
            // of it.
            request.HttpContext.Response.Headers.CacheControl = "no-store, private";

            // Rows store only the hash of the token, so the lookup compares hashes rather than the
            // raw token.
            var tokenHash = ServerHelpers.HashInviteSecret(token);

            await using var connection = ServerDb.Create(dependencies.metadataDbPath);
            await connection.OpenAsync();
            var cmd = connection.CreateCommand();
            cmd.CommandText = """
                SELECT id, original_file_name, stored_file_name, size_bytes, max_downloads, download_count, expires_at_utc, revoked_at_utc, recipient_email
                FROM share_links
                WHERE token_hash = @token_hash
                LIMIT 1;
                """;
            cmd.AddParam("@token_hash", tokenHash);

            // These are declared outside the reader block because the reader is disposed before
            // the checks below run, while the values are still needed.
            var linkId     = (string?)null;
            var origName   = (string?)null;
            var storedName = (string?)null;
            var sizeBytes  = 0L;
            var maxDl      = (int?)null;
            var dlCount    = 0;
            var expiresAt  = (string?)null;
            var revokedAt  = (string?)null;
            string? recipientEmail = null;

            // The reader is scoped to this block so it is closed before the same connection is
            // handed to ShareDownloadPreparation.PrepareAsync.
            await using (var reader = await cmd.ExecuteReaderAsync())
            {
                var found = await reader.ReadAsync();
                if (!found)
                {
                    return Results.NotFound(new { error = "share_link_not_found" });
                }

                linkId         = reader.GetString(0);
                origName       = reader.GetString(1);
                storedName     = reader.GetString(2);
                sizeBytes      = reader.GetI64(3);
                // A null max_downloads means there is no limit, so the quota check below is
                // skipped.
                maxDl          = reader.IsDBNull(4) ? null : reader.GetI32(4);
                dlCount        = reader.GetI32(5);
                expiresAt      = reader.GetString(6);
                revokedAt      = reader.IsDBNull(7) ? null : reader.GetString(7);
                recipientEmail = reader.IsDBNull(8) ? null : reader.GetString(8);
            }

            // Check revoked
            if (revokedAt is not null)
            {
                // Revocation is checked first, so a link that is both revoked and expired reports
                // share_link_revoked.
                return Results.Json(new { error = "share_link_revoked", linkId }, statusCode: StatusCodes.Status410Gone);
            }

            // Check expiry
            if (DateTime.TryParse(expiresAt, null, DateTimeStyles.RoundtripKind, out var expiry)
                && expiry < DateTime.UtcNow)
            {
                // This is reached only when expires_at_utc parses; a value that does not parse
                // leaves the link downloadable.
                return Results.Json(new { error = "share_link_expired", linkId }, statusCode: StatusCodes.Status410Gone);
            }

            // One timestamp is used for the grant check, the preparation and the event row, so all
            // three agree.
            var dlNowUtc = DateTimeOffset.UtcNow;
            // The same hash of link id and client address serves both the grant lookup and the
            // stored event.
            var dlIpHash = ServerHelpers.HashShareIp(linkId, RateLimitClientAddress.Resolve(request.HttpContext));
            var lastGrant = await dependencies.GetLastShareDownloadGrantAsync(
                dependencies.metadataDbPath,
                linkId,
                dlIpHash);
            // A recent grant for the same IP hash makes this request a continuation of that
            // download: it skips the quota and is not logged again. Example: with maxDl 3 and
            // dlCount 3, a returning client inside its grant window still gets the file, while a
            // new client gets 410.
            var reuseExistingGrant = ShareDownloadGrant.IsWithinExistingGrant(lastGrant, dlNowUtc);

            // Only block at the quota; the download is recorded after a successful start.
            if (!reuseExistingGrant && maxDl.HasValue && dlCount >= maxDl.Value)
            {
                return Results.Json(
                    new { error = "download_limit_reached", linkId, maxDownloads = maxDl.Value },
                    statusCode: StatusCodes.Status410Gone);
            }

            // The second-to-last argument is true only for a new grant. The last is true only when
            // the query parameter delivery is exactly "stream".
            var prepareResult = await ShareDownloadPreparation.PrepareAsync(
                connection,
                dependencies.stagedBlobStorage,
                linkId,
                storedName,
                origName,
                dlNowUtc,
                dependencies.shareDownloadTestBarrier,
                request.HttpContext.RequestAborted,
                null,
                !reuseExistingGrant,
                request.Query["delivery"] == "stream");

            // For any status other than Ready, no event is written and RecordDownload is not
            // called.
            if (prepareResult.Status != ShareDownloadPreparationStatus.Ready)
            {
                return ShareDownloadPreparationResponses.CreateFailure(linkId, storedName, prepareResult);
            }

            // Only log the download event after a confirmed successful start.
            if (!reuseExistingGrant)
            {
                await ShareDownloadPreparationResponses.RecordDownloadedEventAsync(
                    () => dependencies.InsertShareEventAsync(
                        dependencies.metadataDbPath,
                        linkId,
                        "downloaded",
                        recipientEmail,
                        dlIpHash,
                        dlNowUtc),
                    linkId);
            }

            // This runs for reused grants as well, so the byte counter can grow again for a client
            // that resumes a download.
            dependencies.RecordDownload(sizeBytes);
            Log.Information("Lifecycle: {Event} {LinkId} {Status} sizeBytes={SizeBytes}",
                "share_link_downloaded", linkId, "ok", sizeBytes);

            return ShareDownloadPreparationResponses.CreateDelivery(prepareResult, origName);
        });

        // This route is read-only: it writes no event and does not look at grants. Its status can
        // therefore show download_limit_reached for a client who could still resume.
        app.MapGet("/dl/{token}/info", async (HttpRequest request, string token) =>
        {
            request.HttpContext.Response.Headers.CacheControl = "no-store, private";

            var tokenHash = ServerHelpers.HashInviteSecret(token);

            await using var connection = ServerDb.Create(dependencies.metadataDbPath);
            await connection.OpenAsync();
            var cmd = connection.CreateCommand();
            // Column 10 is the note subquery; the ordinal reads below depend on this exact column
            // order.
            cmd.CommandText = "SELECT id, original_file_name, size_bytes, max_downloads, download_count, created_at_utc, expires_at_utc, revoked_at_utc, stored_file_name, encryption_version,\n       "
                + FileTransferNotes.ShareLinkTextSubquery
                + "\nFROM share_links\nWHERE token_hash = @token_hash\nLIMIT 1;";
            cmd.AddParam("@token_hash", tokenHash);

            // The reader stays open for the whole handler because the response object reads more
            // columns after the status is worked out.
            await using var reader = await cmd.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
            {
                return Results.NotFound(new { error = "share_link_not_found" });
            }

            var revokedAt = reader.IsDBNull(7) ? null : reader.GetString(7);
            var expiresAtStr = reader.GetString(6);
            var expired = DateTime.TryParse(expiresAtStr, null, DateTimeStyles.RoundtripKind, out var exp) && exp < DateTime.UtcNow;
            var dlCount = reader.GetI32(4);
            var maxDl = reader.IsDBNull(3) ? (int?)null : reader.GetI32(3);
            var quotaReached = maxDl.HasValue && dlCount >= maxDl.Value;
            var storedFileName = reader.GetString(8);
            var encryptionVersion = reader.GetI32(9);

            // The first matching case decides the status. Blob storage is queried only when the
            // link is not revoked, expired or over its quota, and a missing descriptor gives
            // file_unavailable.
            var status = revokedAt is not null ? "revoked"
                : expired ? "expired"
                : quotaReached ? "download_limit_reached"
                : await dependencies.stagedBlobStorage.GetDescriptorAsync(storedFileName, default) is null ? "file_unavailable"
                : "active";

            return Results.Ok(new
            {
                linkId = reader.GetString(0),
                originalFileName = reader.GetString(1),
                sizeBytes = reader.GetI64(2),
                maxDownloads = maxDl,
                downloadCount = dlCount,
                createdAt = reader.GetString(5),
                expiresAt = expiresAtStr,
                revokedAt,
                status,
                encryptionVersion,
                fullText = (encryptionVersion == 0 && status == "active" && !reader.IsDBNull(10)) ? reader.GetString(10) : null,
            });
        });

        // Dynamic page with Open Graph tags for social sharing
        app.MapGet("/s/{token}", async (string token, HttpContext ctx) =>
        {
            ctx.Response.Headers.CacheControl = "no-store, private";

            // The template is read from the application folder on every request; without it the
            // route returns 404 instead of a page.
            var templatePath = Path.Combine(AppContext.BaseDirectory, "web", "receive", "index.html");
            if (!File.Exists(templatePath))
            {
                return Results.NotFound(new { error = "receive_page_not_found" });
            }

            var html = await File.ReadAllTextAsync(templatePath);

            // Build OG metadata from the DB
            var ogTitle = "File shared via VellaTor";
            // These defaults stay when the token matches no row or the database step throws, so
            // the page still renders.
            var ogDescription = "Download this file securely";
            try
            {
                var tokenHash = ServerHelpers.HashInviteSecret(token);
                var viewedLinkId = (string?)null;
                var viewedRecipient = (string?)null;
                var linkActive = false;
                await using (var conn = ServerDb.Create(dependencies.metadataDbPath))
                {
                    await conn.OpenAsync();
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = """
                        SELECT id, original_file_name, size_bytes, expires_at_utc, revoked_at_utc, recipient_email, encryption_version
                        FROM share_links
                        WHERE token_hash = @token_hash
                        LIMIT 1;
                        """;
                    cmd.AddParam("@token_hash", tokenHash);
                    await using var reader = await cmd.ExecuteReaderAsync();
                    if (await reader.ReadAsync())
                    {
                        viewedLinkId = reader.GetString(0);
                        var originalFileName = reader.GetString(1);
                        var sizeBytes = reader.GetI64(2);
                        var expiresAt = reader.GetString(3);
                        var revokedAt = reader.IsDBNull(4) ? null : reader.GetString(4);
                        viewedRecipient = reader.IsDBNull(5) ? null : reader.GetString(5);
                        var encryptionVersion = reader.GetI32(6);
                        // For encryption version 1 the title leaves out the file name; every other
                        // version shows it.
                        ogTitle = encryptionVersion == 1
                            ? "Encrypted file — Shared via VellaTor"
                            : $"{originalFileName} — Shared via VellaTor";
                        ogDescription = $"Download a {ServerHelpers.FormatShareSize(sizeBytes)} file securely";

                        var expired = DateTime.TryParse(expiresAt, null, DateTimeStyles.RoundtripKind, out var exp) && exp < DateTime.UtcNow;
                        // Unlike the download route, being active here ignores the download quota,
                        // so a view is recorded even when the limit is reached.
                        linkActive = revokedAt is null && !expired;
                    }
                }

                if (linkActive && viewedLinkId is not null)
                {
                    var viewIpHash = ServerHelpers.HashShareIp(viewedLinkId, RateLimitClientAddress.Resolve(ctx));
                    // A view event is written on every load of an active link; this route does not
                    // remove duplicates.
                    await dependencies.InsertShareEventAsync(
                        dependencies.metadataDbPath,
                        viewedLinkId,
                        "viewed",
                        viewedRecipient,
                        viewIpHash,
                        DateTimeOffset.UtcNow);
                }
            }
            catch
            {
                // DB failure should not block the receive page load
            }

            // Escape OG values for safe HTML attribute interpolation
            var safeOgTitle = HtmlEncoder.Default.Encode(ogTitle);
            // The values are encoded before they go into the template, and string.Replace
            // substitutes every occurrence of each placeholder.
            var safeOgDescription = HtmlEncoder.Default.Encode(ogDescription);
            html = html.Replace("__OG_DESCRIPTION__", safeOgDescription, StringComparison.Ordinal)
                       .Replace("__OG_TITLE__", safeOgTitle, StringComparison.Ordinal);

            ctx.Response.ContentType = "text/html; charset=utf-8";
            return Results.Content(html, "text/html; charset=utf-8");
        });
    }
}
