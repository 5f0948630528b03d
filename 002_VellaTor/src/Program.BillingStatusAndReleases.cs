/*
 * Serves the billing, readiness, monitoring and release endpoints of the server as static handlers
 * on the partial Program class. They share static state such as metadataDbPath, options,
 * storageRoot and releaseCatalog. The billing handlers check configuration, then the caller or
 * sender, before any Paddle API call or billing store write. The webhook runs these gates in
 * order: secret configured, sender address, body size, signature, then parse and apply. Readiness
 * and the monitoring routes read staged-blob figures from the metadata database, and the release
 * handlers render HTML or JSON from the release catalog, answering 503 when it has nothing to
 * show.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
using FastRsync.Core;
using FastRsync.Hash;
using FastRsync.Signature;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Npgsql;
using VellaTor.Core.Auth;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Quota;
using VellaTor.Core.Storage;
using VellaTor.Server;
using VellaTor.Server.ErrorTracking;

internal partial class Program {
    /// <summary>
    /// Returns a JSON body with a Paddle customer portal url for the signed-in billing session.
    /// Guards run in a fixed order: session, account deletion, Paddle credentials, linked customer.
    /// Only then is the Paddle API called, so none of the early refusals makes an outbound request.
    /// </summary>
    private static async Task<IResult> PaddleCustomerPortal(HttpRequest request, CancellationToken cancellationToken) {
        var (session, deny) = await RequireBillingSession(request, metadataDbPath);
        if (deny != null) return deny;

        // A pending account deletion answers 409 before any customer lookup, so no portal session
        // is opened for an account that is being removed.
        var deletionJobs = new VellaTor.Server.AccountDeletionJobStore(metadataDbPath);
        if (await deletionJobs.IsActiveAsync(session.UserId))
            return Results.Conflict(new { status = "account_deletion_in_progress" });

        // Both the environment and the API key must be non-blank. The later null-forgiving uses of
        // both values rely on this check.
        if (string.IsNullOrWhiteSpace(paddleEnvironment) || string.IsNullOrWhiteSpace(paddleApiKey)) {
            Telemetry.CaptureNotice("Customer portal requested but Paddle API credentials are not configured",
                "billing", "paddle.portal.unconfigured");
            return Results.Problem(statusCode: 503, title: "Paddle customer portal is not configured");
        }

        // The catalog argument is null here, while the webhook passes paddleCatalog. This handler
        // uses the store only to resolve the customer id.
        var store = new PaddleBillingStore(metadataDbPath, null);
        var customerId = await store.ResolveCustomerIdForUserAsync(session.UserId);
        if (string.IsNullOrWhiteSpace(customerId)) {
            Telemetry.CaptureNotice("Customer portal requested by a user with no linked Paddle customer",
                "billing", "paddle.portal.customer_not_found");
            return Results.NotFound(new { status = "paddle_customer_not_found" });
        }

        // The exception filter lets a Cancelled classification propagate uncaught, so an aborted
        // request is not logged or reported as a portal failure. Every other classification is
        // handled below.
        try {
            var api = new PaddleApiClient(paddleHttpClient, paddleEnvironment!, paddleApiKey!);
            var portalUrl = await api.CreateCustomerPortalSessionAsync(customerId, cancellationToken);
            return Results.Ok(new { url = portalUrl.ToString() });
        }
        catch (Exception defect) when (PaddleApiClient.ClassifyPortalFailure(defect, cancellationToken)
                                       != PaddlePortalFailureKind.Cancelled) {
            app.Logger.LogError(defect, "Failed to create Paddle customer portal session for user {UserId}",
                session.UserId);
            // The classification is computed again because the filter's result is not kept. Both
            // calls receive the same exception and token.
            var failure = PaddleApiClient.ClassifyPortalFailure(defect, cancellationToken);
            // A Forbidden failure adds a hint about the key's permissions to the notice and
            // switches the event key to paddle.portal.api_forbidden. TimedOut only changes the
            // message text.
            var permissionDenied = failure == PaddlePortalFailureKind.Forbidden;

            if (failure == PaddlePortalFailureKind.Defect)
                // A genuine code bug (serialization, null ref…). Keep the stack — it is the clue.
                Telemetry.CaptureError("Paddle customer portal session could not be created", defect);
            else
                Telemetry.CaptureNotice(
                    (failure == PaddlePortalFailureKind.TimedOut
                         ? "Paddle customer portal session could not be created: Paddle did not answer before the request timeout"
                         : "Paddle customer portal session could not be created: " + defect.Message)
                    + (permissionDenied ? " — the Paddle API key is rejected or lacks the customer-portal-session write permission" : string.Empty),
                    "billing", permissionDenied ? "paddle.portal.api_forbidden" : "paddle.portal.session_failed");

            // The client gets the same 502 with reasonCode portal_unavailable for every failure
            // kind. The kind affects only logging and telemetry.
            return Results.Problem(statusCode: 502, title: "Could not open Paddle customer portal",
                extensions: new Dictionary<string, object?> { ["reasonCode"] = "portal_unavailable" });
        }
    }

    /// <summary>
    /// Accepts a Paddle lifecycle webhook and applies it to the billing store. A missing secret
    /// gives 503 and a sender the source check does not accept gives 403. A body over 1 MiB gives
    /// 413, a failed signature 401, and a signed but unreadable body 400. A processed event,
    /// duplicate or not, gives 200.
    /// </summary>
    private static async Task<IResult> PaddleWebhook(HttpRequest request) {
        if (string.IsNullOrWhiteSpace(paddleWebhookSecret)) {
            Telemetry.CaptureNotice("Paddle webhook received but VELLATOR_PADDLE_WEBHOOK_SECRET is not configured — entitlement will not be granted",
                "billing", "paddle.webhook.unconfigured");
            return Results.Problem(statusCode: 503, title: "Paddle webhook is not configured");
        }

        // The sender is the proxy-resolved client address, so the source check sees the caller
        // rather than a fronting proxy.
        var senderIp = RateLimitClientAddress.ResolveProxiedAddress(request.HttpContext);
        // The decision has three outcomes handled in turn: Unavailable, Rejected, and anything
        // else, which continues to the size and signature checks.
        var senderDecision = await paddleWebhookSources.CheckAsync(senderIp, request.HttpContext.RequestAborted);

        if (senderDecision == PaddleWebhookSourceDecision.Unavailable) {
            // No usable Paddle address source yet (nothing bundled on this deployment
            // and Paddle not reachable just now). 503 makes Paddle retry. An incomplete
            // source is never treated as "protection on, sender unknown" and never as
            // "allow".
            return Results.Problem(statusCode: 503, title: "Paddle webhook sender list is unavailable");
        }

        if (senderDecision == PaddleWebhookSourceDecision.Rejected) {
            // Which trust test failed is carried as the event key rather than in the
            // message, so the message stays parameterless and the two cases stay
            // distinguishable.
            //
            // "signed_sender_rejected" is the security-relevant one: the signature is
            // valid, so someone already holds the signing secret — or Paddle's keys —
            // and the only thing standing between them and an entitlement is the
            // address list. It says go look, not that it happened.
            var rejectedSignature = request.Headers["Paddle-Signature"].FirstOrDefault();
            // For a rejected sender the signature is checked only to choose the telemetry event;
            // the response is 403 whatever the outcome.
            var signatureLooksValid = false;
            // ContentLength is a nullable long. With no Content-Length header, null > 65_536 is
            // false, so the body is still read and the bounded reader enforces the 64 KiB cap
            // itself. A declared 70,000 bytes skips the read and the signature stays unverified.
            if (PaddleWebhookVerifier.IsWellFormedHeader(rejectedSignature, DateTimeOffset.UtcNow)
                && !(request.ContentLength > 65_536))
            {
                var rejectedBody = await BoundedRequestBodyReader.ReadAsync(
                    request.Body, 65_536, request.HttpContext.RequestAborted);
                signatureLooksValid =
                    rejectedBody != null
                    && PaddleWebhookVerifier.Verify(rejectedBody, rejectedSignature,
                        paddleWebhookSecret, DateTimeOffset.UtcNow);
            }

            if (signatureLooksValid) {
                app.Logger.LogWarning(
                    "Rejected a validly SIGNED Paddle webhook from {Sender}: not in the published Paddle address list",
                    senderIp);
                Telemetry.CaptureNotice(
                    "Paddle webhook with a valid signature was refused: its sender is not in our copy of Paddle's address list — entitlement is not being granted",
                    "billing", "paddle.webhook.signed_sender_rejected");
            } else {
                app.Logger.LogWarning("Rejected Paddle webhook from {Sender}: not a published Paddle address", senderIp);
                Telemetry.CaptureNotice("Paddle webhook rejected: sender is not one of Paddle's published webhook addresses",
                    "billing", "paddle.webhook.sender_rejected");
            }
            // Both rejection branches end here with a bare 403 and no body.
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }

        // A declared length above 1,048,576 bytes is refused before reading. A body without a
        // declared length is capped by the reader, whose null result is also treated as 413.
        if (request.ContentLength > 1_048_576)
            return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);

        var bodyBytes = await BoundedRequestBodyReader.ReadAsync(
            request.Body, 1_048_576, request.HttpContext.RequestAborted);
        if (bodyBytes == null) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);

        var signature = request.Headers["Paddle-Signature"].FirstOrDefault();
        // Verification takes the raw bytes and the current UTC time. A good secret can therefore
        // still fail on time, which the notice text lists as clock skew.
        if (!PaddleWebhookVerifier.Verify(bodyBytes, signature, paddleWebhookSecret, DateTimeOffset.UtcNow)) {
            Telemetry.CaptureNotice("Paddle webhook signature verification failed (wrong secret, clock skew, or forged request)",
                "billing", "paddle.webhook.signature_rejected");
            return Results.Unauthorized();
        }

        try {
            // Parsing and ProcessAsync share the try, so malformed JSON and data the store rejects
            // with InvalidDataException or FormatException both become 400. Other exceptions are
            // not caught here.
            using var document = JsonDocument.Parse(bodyBytes);
            var store = new PaddleBillingStore(metadataDbPath, paddleCatalog);
            var result = await store.ProcessAsync(document, DateTimeOffset.UtcNow);
            app.Logger.LogInformation(
                "Paddle lifecycle event applied EventType={EventType} Duplicate={Duplicate} PreviousPlan={PreviousPlan} CurrentPlan={CurrentPlan} ActivationLatencySeconds={ActivationLatencySeconds}",
                result.EventType, result.Duplicate, result.PreviousPlan, result.CurrentPlan, result.ActivationLatencySeconds);
            // The pattern never matches a null latency. With latency 75 a notice is raised; with
            // exactly 60 it is not, because the test is strictly greater.
            if (result.ActivationLatencySeconds is > 60)
                Telemetry.CaptureNotice("Paddle entitlement activation exceeded 60 seconds", "billing",
                    "paddle.activation_latency_exceeded");
            // A duplicate event still returns 200, with duplicate set to true in the body.
            return Results.Ok(new { received = true, duplicate = result.Duplicate, eventId = result.EventId, eventType = result.EventType });
        }
        catch (Exception defect) when (defect is JsonException or InvalidDataException or FormatException) {
            app.Logger.LogWarning(defect, "Rejected malformed Paddle webhook");
            // A SIGNED webhook that we cannot read is the quiet failure that costs money:
            // Paddle keeps the account free while certain it has been notified. This is
            // the single place where that would otherwise be lost without a trace.
            Telemetry.CaptureError("Signed Paddle webhook could not be parsed or applied — entitlement not granted", defect);
            return Results.BadRequest(new { status = "invalid_paddle_webhook" });
        }
    }

    /// <summary>
    /// Checks, in order, a writable storage root, a reachable metadata database, reachable blob
    /// storage and the absence of a write-lock storm. The first failing check returns 503 with its
    /// own reasonCode. Passing all of them returns ready with the backend name and the storage
    /// status.
    /// </summary>
    private static async Task<IResult> Ready() {
        // ── 1. Storage root writable ─────────────────────────────────────────
        if (!TryProbeWritable(storageRoot, out var writeError)) {
            return Results.Problem(writeError, statusCode: 503, title: "Storage is not writable",
                extensions: new Dictionary<string, object?> { ["reasonCode"] = "storage_not_writable" });
        }

        // ── 2. Metadata store reachable ───────────────────────────────────────
        if (!TryProbeSqlite(metadataDbPath, out var dbError)) {
            return Results.Problem(dbError, statusCode: 503, title: "Metadata database is unavailable",
                extensions: new Dictionary<string, object?> { ["reasonCode"] = "metadata_db_unavailable" });
        }

        // ── 3. Blob storage reachable (opens container on object store) ──────
        var (blobReady, blobError) = await ValidateBlobStorageAccessAsync(stagedBlobStorage);
        // blobError comes from the same validation call and becomes the problem detail.
        if (!blobReady) {
            return Results.Problem(blobError, statusCode: 503, title: "Blob storage is unavailable",
                extensions: new Dictionary<string, object?> { ["reasonCode"] = "blob_storage_unavailable" });
        }

        // ── 4. Write-lock storm (sustained lock timeouts) ────────────────────
        // 0008: ready iff we can write. A storm of recent busy timeouts means our
        // writes are failing — report 503 so the write load balancer drains us and
        // stops routing new writes here until the storm passes. sqld / direct-SQLite
        // contention is the same failure mode regardless of backend. 0 disables.
        if (readyMaxBusyTimeouts > 0) {
            // 0010 §5.3: in sharded mode count only recent GLOBAL timeouts — a global
            // timeout means writes are genuinely failing fleet-wide, which is the
            // drain signal; a single-shard timeout is contained and must not flap
            // readiness fleet-wide.
            var recentBusy = locker.IsSharded
                ? locker.RecentGlobalBusyTimeouts(readyBusyWindowSeconds)
                : locker.RecentBusyTimeouts(readyBusyWindowSeconds);
            // With readyMaxBusyTimeouts 5, five timeouts inside the window make the instance not
            // ready and four do not. A threshold of 0 skips the whole check.
            if (recentBusy >= readyMaxBusyTimeouts) {
                Serilog.Log.Warning(
                    "Readiness NOT-ready: {RecentBusy} write-lock busy timeouts in the last {Window}s (>= {Threshold}); reporting 503 so writes are drained off this instance.",
                    recentBusy, readyBusyWindowSeconds, readyMaxBusyTimeouts);
                return Results.Problem(
                    detail: $"Write lock is storming: {recentBusy} busy timeouts in the last {readyBusyWindowSeconds}s (threshold {readyMaxBusyTimeouts}). Writes are failing; drain this instance.",
                    statusCode: 503,
                    title: "Write lock is storming",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "write_lock_storm" });
            }
        }

        // Ready: we are able to serve writes. Quota saturation (staged_bytes near
        // RELAY_QUOTA_BYTES) is reported as an `unhealthy` storage *status* but is
        // deliberately NOT non-ready — a full relay still serves downloads and
        // mailbox work; gating writes on quota would wedge a backed-up but otherwise
        // healthy instance. (0008 §4: quota saturation must not, by itself, fail
        // readiness.) The shape still carries the storage status for observability.
        var staged = GetStagedBlobStats(metadataDbPath);
        // Storage status is computed only for the response body. Passing 0 as the control-plane
        // quota leaves the relay quota as the only limit in the snapshot.
        var storage = RelayStorageHealthSnapshot.Create(options.RelayQuotaBytes, staged.StagedBytes, controlPlaneQuotaBytes: 0);
        return Results.Ok(new {
            status = "ready",
            backend = ServerDb.Backend.ToString().ToLowerInvariant(),
            storage = storage.Status.ToString().ToLowerInvariant(),
            observedAtUtc = DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Returns occupancy, backlog, session and sweep figures as JSON to callers with the main or
    /// monitor token. Figures come from the metadata database and from process-wide counters
    /// updated elsewhere.
    /// </summary>
    private static async Task<IResult> Stats(HttpRequest request) {
        if (!HasMonitorAuth(request, options.Token, options.MonitorToken))
            return Results.Unauthorized();

        var stagedStats = GetStagedBlobStats(metadataDbPath);
        var uploadSessionStats = GetUploadSessionStats(metadataDbPath);
        long usedBytes = stagedStats.StagedBytes;
        long maxBytes = options.RelayQuotaBytes;
        // With usedBytes 800 and maxBytes 1,000 this gives 80.0. A quota of 0 or less gives 0
        // instead of dividing by zero.
        double occupancyPercent = maxBytes > 0 ? Math.Round((double)usedBytes / maxBytes * 100.0, 2) : 0.0;

        // Compute age of the oldest pending staged blob (0 if none).
        double oldestPendingSeconds = 0.0;
        // Any failure opening or querying the database leaves the age at 0 while the rest of the
        // stats are still returned.
        try {
            await using var conn = ServerDb.Create(metadataDbPath);
            await conn.OpenAsync();
            await using var oldestCmd = conn.CreateCommand();
            // With no staged rows, MIN returns NULL, which is not a string, so the age stays 0.
            // Only a string that parses as a timestamp updates it.
            oldestCmd.CommandText = "SELECT MIN(staged_at_utc) FROM staged_blobs WHERE status = 'staged' LIMIT 1;";
            if (await oldestCmd.ExecuteScalarAsync() is string oldestTs &&
                DateTimeOffset.TryParse(oldestTs, out var oldest)) {
                // The clamp keeps a staged time later than the server clock from producing a
                // negative age.
                oldestPendingSeconds = Math.Max(0.0, (DateTimeOffset.UtcNow - oldest).TotalSeconds);
            }
        } catch { /* best-effort */ }

        // 0008 §4 storage-health model. Storage health = occupancy vs the relay quota,
        // labelled healthy/degraded/unhealthy.
        double storageRatio = maxBytes > 0 ? (double)usedBytes / maxBytes : 0.0;
        string storageHealth;
        // A ratio of 0.96 is unhealthy. A ratio of 0.85, or any ratio under 0.80 when the last
        // sweep had errors, is degraded. Sweep errors cannot make the status unhealthy.
        if (storageRatio >= 0.95d) storageHealth = "unhealthy";
        else if (storageRatio >= 0.80d || lastSweepErrors > 0) storageHealth = "degraded";
        else storageHealth = "healthy";

        // Uptime is measured from serverStartTime and truncated to whole seconds in the response.
        double uptimeSeconds = (DateTime.UtcNow - serverStartTime).TotalSeconds;

        var stats = new {
            storage = storageHealth,
            uptimeSeconds = (long)uptimeSeconds,
            // The quota the relay is actually enforcing as a ceiling.
            storageOccupancy = new {
                usedPercent = occupancyPercent,
                usedBytes,
                maxBytes,
                stagedCount = (long)stagedStats.StagedCount
            },
            blobBacklog = new {
                stagedCount = stagedStats.StagedCount,
                stagedBytes = stagedStats.StagedBytes,
                oldestPendingAgeSeconds = (long)oldestPendingSeconds
            },
            sessions = new {
                open = uploadSessionStats.OpenCount,
                activeConnections = Interlocked.Read(ref activeConnections.Value)
            },
            sweeps = new {
                lastSweepUtc = lastSweepUtc?.ToString("O"),
                lastEvicted = lastSweepEvicted,
                lastErrors = lastSweepErrors
            }
        };

        return Results.Json(stats);
    }

    // SSL-3 compatibility route: lifecycle + health + error aggregates shaped for monitoring tools.
    private static async Task<IResult> LifecycleMetrics(HttpRequest request) {
        // Uses the same monitor authorization as Stats. The response combines ledger aggregates,
        // one page of recent events, storage health and error-tracker counts.
        if (!HasMonitorAuth(request, options.Token, options.MonitorToken))
            return Results.Unauthorized();

        var lifecycle = await ReadLifecycleAggregateAsync(metadataDbPath);
        // The page and page size come from the query with defaults 1 and 50 and bounds 1 to 100.
        // They are passed to the ledger read as the last two arguments, page last.
        var recentLimit = GetQueryInt(request, "page", defaultValue: 1, minValue: 1, maxValue: 100);
        var recentPageSize = GetQueryInt(request, "pageSize", defaultValue: 50, minValue: 1, maxValue: 100);
        var recentSnapshot = await lifecycleLedger.ReadRecentEventsAsync(metadataDbPath, DateTimeOffset.UtcNow, recentPageSize, recentLimit);
        var stagedStats = GetStagedBlobStats(metadataDbPath);
        var storage = RelayStorageHealthSnapshot.Create(options.RelayQuotaBytes, stagedStats.StagedBytes, controlPlaneQuotaBytes: 0);
        var errorStats = ErrorTracker.GetStats();

        // server is always reported healthy by this handler. lifecycleLedger turns unavailable
        // when the aggregate read reports the ledger as not available.
        return Results.Json(new {
            generatedAtUtc = DateTimeOffset.UtcNow,
            freshness = new {
                state = lifecycle.Freshness,
                ledgerAvailable = lifecycle.Available,
                coverageStartUtc = lifecycle.CoverageStartUtc,
                coverageStatus = lifecycle.CoverageStatus
            },
            health = new {
                server = "healthy",
                lifecycleLedger = lifecycle.Available ? "healthy" : "unavailable",
                storage = storage.Status.ToString().ToLowerInvariant()
            },
            lifecycle = new {
                totals = ToProductLifecycleProjection(lifecycle),
                recentEvents = recentSnapshot
            },
            storage = new {
                currentBytes = stagedStats.StagedBytes,
                quotaBytes = options.RelayQuotaBytes,
                utilizationPercent = storage.UtilizationPercent
            },
            errors = new {
                totalErrors = errorStats.TotalErrors,
                errorsLastHour = errorStats.ErrorsLastHour
            }
        });
    }

    // Static download/install page.
    private static IResult Release(string platform, string localeCode) {
        // Without a latest release the page is not rendered, and the catalog's error text becomes
        // the 503 detail.
        if (!releaseCatalog.TryGetLatest(out var release, out var releaseError)) {
            return Results.Problem(releaseError, statusCode: 503);
        }

        // VELLATOR_DOWNLOADS_DIR takes precedence. When it is unset or blank, downloads live under
        // the storage root.
        var downloadsDir = Environment.GetEnvironmentVariable("VELLATOR_DOWNLOADS_DIR")?.Trim();
        // The variable is trimmed first, so a value of only spaces falls back to the downloads
        // folder under the storage root.
        if (string.IsNullOrWhiteSpace(downloadsDir))
            downloadsDir = Path.Combine(storageRoot, "downloads");

        var html = ServerHtml.GetInstallPage(platform, downloadsDir, release, localeCode, SiteLocales.Catalog);
        return Results.Content(html, "text/html; charset=utf-8");
    }

    /// <summary>
    /// Renders the same install page in the catalog's default locale.
    /// </summary>
    private static IResult ReleaseSimple(string platform) =>
        Release(platform, SiteLocales.Catalog.Default.Code);

    // High-level app install pages (intent-based, our VellaTor brand)
    private static IResult InstallApp(string file, HttpContext ctx) {
        // Resolves the downloads folder the same way as Release, so both routes serve from one
        // directory.
        var downloadsDir = Environment.GetEnvironmentVariable("VELLATOR_DOWNLOADS_DIR")?.Trim();
        if (string.IsNullOrWhiteSpace(downloadsDir))
            downloadsDir = Path.Combine(storageRoot, "downloads");

        // Any path part in the requested name makes GetFileName differ from the input. For
        // example, "../x.zip" yields "x.zip", which is not equal, so the request gets 404.
        var safeFileName = Path.GetFileName(file);
        if (string.IsNullOrEmpty(safeFileName) || safeFileName != file)
            return Results.NotFound("File not found.");

        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "install.sh", "install.ps1",
            "vellator-agent-linux-x64.tar.gz", "vellator-agent-linux-x64.tar.gz.sha256",
            "vellator-agent-linux-arm64.tar.gz", "vellator-agent-linux-arm64.tar.gz.sha256",
            "vellator-agent-win-x64.zip", "vellator-agent-win-x64.zip.sha256",
            "vellator-agent-win-arm64.zip", "vellator-agent-win-arm64.zip.sha256"
        };

        // Also allow files with common desktop installer extensions
        var allowedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".exe", ".dmg", ".AppImage", ".zip", ".msi", ".apk", ".gz", ".deb"
        };

        // A name passes if it is on the fixed list or has one of the listed extensions.
        // "setup.exe" passes by extension and "notes.txt" does not. For a .tar.gz name
        // GetExtension returns ".gz", which is also listed.
        bool isInstaller = allowed.Contains(safeFileName) ||
                           allowedExtensions.Contains(Path.GetExtension(safeFileName));

        if (!isInstaller)
            return Results.NotFound("File not found.");

        var filePath = Path.GetFullPath(Path.Combine(downloadsDir, safeFileName));

        // Extra safety against path traversal
        var downloadsFullPath = Path.GetFullPath(downloadsDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!filePath.StartsWith(downloadsFullPath, StringComparison.OrdinalIgnoreCase))
            return Results.NotFound("File not found.");

        // Every refusal in this method returns the same 404 text, so a caller cannot tell a
        // refused name from a missing file.
        if (!File.Exists(filePath))
            return Results.NotFound("File not found.");

        // Send the browser to the download mirror when the request qualifies for it.
        if (ServerHelpers.ShouldRedirectDownloadToMirror(ctx))
        {
            // The existence check runs before this, so only files present locally are redirected.
            // permanent false with preserveMethod true gives a 307.
            return Results.Redirect(ServerHelpers.ResolveDownloadMirrorUrl(safeFileName), permanent: false, preserveMethod: true);
        }

        // Set content disposition so browser downloads the file with the correct name.
        var stream = File.OpenRead(filePath);
        // The header names the file after its checked file name. Results.File is handed the open
        // stream and writes it as application/octet-stream.
        ctx.Response.Headers["Content-Disposition"] = $"attachment; filename=\"{safeFileName}\"";
        return Results.File(stream, "application/octet-stream", safeFileName);
    }

    /// <summary>
    /// Renders the legacy release page from the latest release, or 503 with the catalog's error
    /// when there is none.
    /// </summary>
    private static IResult ReleasesLegacy() {
        if (!releaseCatalog.TryGetLatest(out var release, out var releaseError)) {
            return Results.Problem(releaseError, statusCode: 503);
        }
        return Results.Content(ReleaseHtml.GetLegacyReleasePage(release), "text/html; charset=utf-8");
    }

    /// <summary>
    /// Returns the latest release as JSON: version, tag, a download entry for each catalog
    /// platform, notes and fixed system requirements.
    /// </summary>
    private static IResult LatestReleaseApi() {
        if (!releaseCatalog.TryGetLatest(out var release, out var releaseError)) {
            return Results.Problem(releaseError, statusCode: 503);
        }
        var currentVersion = release.Version;
        // Maps catalog platform ids to the display names used in the downloads list.
        var platformNames = new Dictionary<string, string> {
        {"win-x64", "Windows"},
        {"osx-arm64", "macOS (Apple Silicon)"},
        {"osx-x64", "macOS (Intel)"},
        {"linux-x64", "Linux (x64)"},
        {"linux-arm64", "Linux (arm64)"},
        {"android", "Android"},
        {"ios", "iOS"}
      };
        // tag prefixes the version with v, so version 2.3.1 becomes v2.3.1. url is null for a
        // platform without an artifact.
        return Results.Ok(new {
            version = currentVersion,
            publishedAt = release.DatePublished,
            tag = "v" + currentVersion,
            downloads = release.Platforms.Select(platform => new {
                name = platformNames[platform.Id],
                platformId = platform.Id,
                url = platform.Artifact?.Url
            }),
            downloadPage = "https://www.product.example/download",
            changelog = "https://www.product.example/changelog",
            releaseNotes = release.ReleaseNotes,
            systemRequirements = new {
                windows = "Windows 10 version 1903 or later",
                macos = "macOS 12 Monterey or later",
                linux = "Ubuntu 20.04 / Debian 11 or equivalent (glibc 2.31+)",
                android = "Android 8.0 (API 26) or later"
            }
        });
    }

    /// <summary>
    /// Renders the HTML list of published releases. A request for exactly "/releases", matched
    /// case-sensitively, gets a 301 to "/releases/".
    /// </summary>
    private static IResult ReleaseIndex(HttpRequest request) {
        // A trailing slash is the canonical address and carries the HTML directory;
        // the bare path is served for clients that do not follow the redirect.
        if (string.Equals(request.Path.Value, "/releases", StringComparison.Ordinal))
            return Results.Redirect("/releases/", permanent: true);

        var releases = releaseCatalog.GetPublishedHistory();
        // An empty published history is treated as unavailable data rather than an empty page.
        if (releases.Count == 0) {
            return Results.Problem("Release information is temporarily unavailable.", statusCode: 503);
        }
        return Results.Content(ReleaseHtml.GetReleaseIndex(releases), "text/html; charset=utf-8");
    }

    private static IResult ReleasePageApi(string version) {
        // An unknown version, or a lookup that succeeds with a null release, gives 404.
        if (!releaseCatalog.TryGetVersion(version, out var release) || release is null) {
            return Results.NotFound();
        }

        // The page is canonical when no latest release is known or when its version matches the
        // latest one exactly.
        var isCanonical = !releaseCatalog.TryGetLatest(out var latest, out _) || latest is null
                          || string.Equals(latest.Version, release.Version, StringComparison.Ordinal);
        return Results.Content(ReleaseHtml.GetReleasePage(release, isCanonical), "text/html; charset=utf-8");
    }

    private static IResult SitemapXml() {
        var releases = releaseCatalog.GetPublishedHistory();
        if (releases.Count == 0) {
            return Results.Problem("Release information is temporarily unavailable.", statusCode: 503);
        }
        // Builds the sitemap from the full history and passes the latest version, or null when the
        // catalog has no latest release.
        return Results.Content(ReleaseHtml.GetSitemap(releases, releaseCatalog.TryGetLatest(out var latest, out _) ? latest?.Version : null), "application/xml; charset=utf-8");
    }
}
