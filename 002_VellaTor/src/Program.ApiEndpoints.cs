/*
 * Wires the request pipeline, the tunnel and remote desktop brokers, and the helpers that the
 * upload, relay and presence endpoints call. Three middlewares run in registration order. The
 * first sets the body-size limit, labels the ambient write-lock holder, turns lock timeouts into
 * 503s and logs every request, with extra detail on 401s. The second blocks or flags clients below
 * the version or protocol floor, and the third counts in-flight requests and records their
 * duration. The remaining static helpers share process-wide state that callers pass in: concurrent
 * dictionaries, semaphores and StrongBox flags and counters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Storage;
using VellaTor.Core.Sync;
using VellaTor.Server;
using VellaTor.Server.ContactClipboard;
using VellaTor.Server.Diagnostics;
using VellaTor.Server.Transfers;

internal partial class Program
{
    /// <summary>
    /// Each app.Use wraps the ones registered after it. Logging and lock-timeout handling therefore
    /// see 426 responses from the compatibility gate, while the connection counter only sees
    /// requests that pass the gate.
    /// </summary>
    static void RegisterApiEndpoints(WebApplication app, ServerOptions options, ReleaseCatalog releaseCatalog,
        StrongBox<long> activeConnections)
    {
        // This outermost middleware runs its finally block for every request, including ones
        // rejected further down the pipeline.
        app.Use(async (context, next) =>
        {
            // The limit can only be changed while the feature is present and writable, which is
            // before the body has been read. The first non-null value wins: the clipboard route
            // limit, then the per-method public limit, then the configured MaxUploadBytes default.
            if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } uploadLimit)
            {
                uploadLimit.MaxRequestBodySize = ContactClipboardEndpoints.RequestBodyLimit(context.Request.Path)
                    ?? PublicRequestBodyLimits.For(context.Request.Method, context.Request.Path)
                    ?? options.MaxUploadBytes;
            }

            var stopwatch = Stopwatch.GetTimestamp();
            var authReject = AuthRejectDiagnostics.BeginRequest();
            // The ambient holder names the request, for example "POST /api/contacts" plus its
            // correlation id, so lock code further down can attribute who holds a write lock. If
            // no route endpoint is selected at this point, the label uses "<unmatched>".
            WriteLockManager.AmbientHolder.Value = new WriteLockHolder(
                context.Request.Method + " " + ((context.GetEndpoint() as RouteEndpoint)?.RoutePattern.RawText
                    ?? "<unmatched>"),
                context.Items["CorrelationId"]?.ToString());
            try
            {
                // The WriteLockBusyException filter applies only before the response has started.
                // If headers are already sent, the exception propagates, because the status can no
                // longer be changed.
                await next();
            }
            catch (WriteLockBusyException) when (!context.Response.HasStarted)
            {
                // A write lock not acquired in its window is a retryable 503 (WriteLockGate).
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await context.Response.WriteAsJsonAsync(new { error = "server_busy" });
            }
            finally
            {
                // The finally block runs after success, after a handled busy error and after an
                // unhandled exception, so every request produces exactly one HTTP log line.
                var elapsedMs = Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds;
                var correlationId = context.Items["CorrelationId"]?.ToString() ?? "none";
                var routePattern = context.GetEndpoint() is RouteEndpoint routeEndpoint
                    ? routeEndpoint.RoutePattern.RawText ?? "<matched>"
                    : "<unmatched>";
                // The clientVersion log field and the version observer both take the raw
                // X-VellaTor-Client-Version header. A missing or blank header becomes "unknown".
                var clientId = context.Request.Headers.TryGetValue("X-VellaTor-Client-Version", out var log) ? log.ToString() : "unknown";
                if (string.IsNullOrWhiteSpace(clientId)) clientId = "unknown";
                ClientVersionObserver.Shared.Observe(clientId);
                app.Logger.LogInformation(
                    "HTTP {Method} {Path} => {StatusCode} token={TokenPresent} clientVersion={ClientVersion} elapsedMs={ElapsedMs} correlationId={CorrelationId}",
                    context.Request.Method,
                    routePattern,
                    context.Response.StatusCode,
                    context.Request.Headers.ContainsKey("X-Api-Token"),
                    clientId,
                    Math.Round(elapsedMs, 2),
                    correlationId);
                // Emit a low-cardinality reason plus device and token tags so a
                // rejected bearer is diagnosable from the logs without logging any
                // of the bearer itself.
                if (context.Response.StatusCode == StatusCodes.Status401Unauthorized)
                {
                    // The bearer is read only to choose a fallback reason and to compute a tag.
                    // The log line carries the tag and never the bearer text.
                    var bearer = GetBearerToken(context.Request);
                    // The reason was stamped by whichever gate 401'd. Fall back to a
                    // guess only when no gate labelled it: no bearer at all is
                    // 'no_bearer'; a bearer that reached here un-labelled is 'unlabelled'.
                    var reason = authReject.Value
                        ?? (string.IsNullOrWhiteSpace(bearer) ? "no_bearer" : "unlabelled");
                    // The device id and the bearer pass through the same tagging helper, so the
                    // log gets comparable tags instead of raw identifiers.
                    var deviceTag = AuthRejectDiagnostics.Tag(context.Request.Headers["X-Device-Id"].ToString());
                    var tokenTag = AuthRejectDiagnostics.Tag(bearer);
                    app.Logger.LogInformation(
                        "AUTH 401 {Path} reason={Reason} device={DeviceTag} token={TokenTag} clientVersion={ClientVersion}",
                        routePattern, reason, deviceTag, tokenTag, clientId);

                    // At most one notice per reason within the notify window.
                    if (AuthRejectDiagnostics.ShouldNotify(reason, DateTimeOffset.UtcNow))
                    {
                        // Any failure while sending the notice is discarded, so it cannot escape
                        // the finally block and replace the request's own outcome. The notice text
                        // truncates the client string to at most 32 characters.
                        try
                        {
                            Telemetry.CaptureNotice(
                                $"Relay rejected a bearer: {reason} (first in 15 min: client {clientId[..Math.Min(clientId.Length, 32)]}, {routePattern}).",
                                category: "auth",
                                fingerprint: ["auth-401-" + reason]);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        });

        // ===================================================================
        // COMPATIBILITY GATE — blocks clients below the supported floor.
        //
        // Exempt paths pass straight through so an old client can still fetch
        // what it needs to update.
        //
        // Two independent checks, EITHER one blocks:
        //   1. version floor — X-VellaTor-Client-Version below the
        //      minimum supported client version;
        //   2. protocol floor — X-VellaTor-Protocol below the minimum protocol.
        //
        // The release catalog is consulted only when the gate is configured or
        // the client is below the recommended version.
        // ===================================================================
        app.Use(async (context, next) =>
        {
            // Exempt paths skip every check below, including the upgrade-recommended header, and
            // go straight to the next middleware.
            if (ServerHelpers.IsFloorExemptPath(context.Request.Path))
            {
                await next();
                return;
            }

            // Only the first value of each header is used. A header that is absent or has no
            // values yields null, and the gate helpers receive that null.
            var clientVersion = context.Request.Headers.TryGetValue(
                "X-VellaTor-Client-Version", out var cv) && cv.Count > 0 ? cv[0] : null;
            var clientProtocol = ServerHelpers.TryParseProtocol(
                context.Request.Headers.TryGetValue("X-VellaTor-Protocol", out var pr) && pr.Count > 0 ? pr[0] : null);
            var clientPlatform = context.Request.Headers.TryGetValue(
                "X-VellaTor-Platform", out var pl) && pl.Count > 0 ? pl[0] : null;

            ReleaseManifest? latest = null;
            // Reading the catalog is skipped when neither the floor gate is configured nor the
            // client is below the recommended version. In that case latest stays null for the
            // evaluation.
            var blockCandidate = ServerHelpers.IsCompatibilityGateEnabled(options.MinSupportedClientVersion, options.MinProtocol);
            if (blockCandidate || ServerHelpers.IsClientBelowFloor(clientVersion, options.RecommendedClientVersion))
            {
                releaseCatalog.TryGetLatest(out latest, out _);
            }
            // Version and protocol floors are evaluated separately, and either one alone blocks.
            // The platform header is passed along so the decision can depend on the client's
            // platform.
            var (versionBlocked, protocolBlocked) = ServerHelpers.EvaluateApprovedReleaseGate(
                clientVersion,
                clientProtocol,
                latest,
                options.MinSupportedClientVersion,
                options.MinProtocol,
                clientPlatform);

            if (versionBlocked || protocolBlocked)
            {
                app.Logger.LogWarning(
                    "client blocked (426 Upgrade Required): clientVersion={ClientVersion} floor={Floor} clientProtocol={ClientProtocol} minProtocol={MinProtocol} clientPlatform={ClientPlatform}",
                    clientVersion ?? "unknown", options.MinSupportedClientVersion,
                    clientProtocol?.ToString() ?? "unknown", options.MinProtocol,
                    string.IsNullOrWhiteSpace(clientPlatform) ? "unknown" : clientPlatform);

                // A blocked request ends here with 426. The next middleware is never called, so
                // the connection counter and the endpoint never see it.
                context.Response.StatusCode = StatusCodes.Status426UpgradeRequired;
                const string blockMessage =
                    "This version of VellaTor is no longer supported. Please update to keep syncing.";
                var blockDownloadUrl = ServerHelpers.ResolveClientBlockDownloadUrl(options.PublicUrl);
                // Clipboard routes get the same payload with status "upgrade_required" and
                // accepted=false added, so those callers can read a uniform accept/reject shape.
                if (ContactClipboardEndpoints.IsRoute(context.Request.Path))
                {
                    await context.Response.WriteAsJsonAsync(new
                    {
                        status = "upgrade_required",
                        accepted = false,
                        reason = "client_too_old",
                        minimumClientVersion = latest!.Compatibility.MinimumClientVersion,
                        minimumProtocol = latest.Compatibility.ProtocolMinimum,
                        protocolCurrent = 2,
                        downloadUrl = blockDownloadUrl,
                        message = blockMessage
                    });
                }
                else
                {
                    await context.Response.WriteAsJsonAsync(new
                    {
                        reason = "client_too_old",
                        minimumClientVersion = latest!.Compatibility.MinimumClientVersion,
                        minimumProtocol = latest.Compatibility.ProtocolMinimum,
                        protocolCurrent = 2,
                        downloadUrl = blockDownloadUrl,
                        message = blockMessage
                    });
                }
                return;
            }

            // Both conditions must hold: the helper judges the latest release worth announcing to
            // this client and platform, and the client is below the recommended version.
            if (ServerHelpers.IsUpdateWorthAnnouncing(clientVersion, latest, clientPlatform)
                && ServerHelpers.IsClientBelowFloor(clientVersion, options.RecommendedClientVersion))
            {
                // Below the recommended floor but not blocked: signal the upgrade
                // in a header set before the response starts.
                context.Response.OnStarting(static state =>
                {
                    // The static lambda receives the HttpContext as its state argument, so it
                    // captures nothing. The header is added only if nothing else set
                    // X-VellaTor-Upgrade first.
                    var ohttp = (HttpContext)state;
                    if (!ohttp.Response.Headers.ContainsKey("X-VellaTor-Upgrade"))
                        ohttp.Response.Headers["X-VellaTor-Upgrade"] = "recommended";
                    return Task.CompletedTask;
                }, context);
            }

            await next();
        });

        // This middleware is innermost of the three, so it measures only requests that passed the
        // compatibility gate, including time spent in the endpoint.
        app.Use(async (context, next) =>
        {
            var sw = Stopwatch.StartNew();
            // activeConnections is a StrongBox so that one shared long can be updated by ref with
            // Interlocked. The decrement in finally keeps the count balanced when the endpoint
            // throws.
            Interlocked.Increment(ref activeConnections.Value);
            try
            {
                await next();
            }
            finally
            {
                Interlocked.Decrement(ref activeConnections.Value);
                sw.Stop();
                ObserveHttpRequestDuration(sw.Elapsed.TotalSeconds);
            }
        });
    }

    /// <summary>
    /// Refreshes devices.last_seen_utc at most once per throttle window per device. Blank device or
    /// user ids are ignored.
    /// </summary>
    static async Task TouchClipboardPresenceAsync(
        ConcurrentDictionary<string, DateTimeOffset> clipboardPresenceTouched,
        TimeSpan clipboardPresenceThrottle,
        string metadataDbPath,
        string deviceId,
        string userId,
        WebApplication app)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(userId))
        {
            return;
        }

        var nowUtc = DateTimeOffset.UtcNow;
        // GetOrAdd seeds MinValue, so a device's first touch always passes the throttle. With a 60
        // s throttle, a touch 30 s after the last successful one returns early.
        var previous = clipboardPresenceTouched.GetOrAdd(deviceId, DateTimeOffset.MinValue);
        if (nowUtc - previous < clipboardPresenceThrottle)
        {
            return;
        }

        // TryUpdate acts as a compare-and-swap against the value read above. When two requests
        // race, only the one that still sees the old timestamp writes to the database.
        if (!clipboardPresenceTouched.TryUpdate(deviceId, nowUtc, previous))
        {
            return;
        }

        try
        {
            await using var conn = ServerDb.Create(metadataDbPath);
            await conn.OpenAsync();

            var touchCommand = conn.CreateCommand();
            touchCommand.CommandText = "UPDATE devices SET last_seen_utc = @now WHERE id = @id AND user_id = @user_id;";
            touchCommand.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
            touchCommand.AddParam("@id", deviceId);
            touchCommand.AddParam("@user_id", userId);
            await touchCommand.ExecuteNonQueryAsync();
        }
        catch (Exception touchEx)
        {
            // On failure the timestamp is reverted only if it still holds this attempt's nowUtc. A
            // newer touch from another request is not overwritten, and the next request can retry
            // at once.
            clipboardPresenceTouched.TryUpdate(deviceId, previous, nowUtc);
            app.Logger.LogWarning(touchEx, "clipboard presence touch failed for device {DeviceId}", deviceId);
            Telemetry.CaptureError($"clipboard presence touch failed for device {deviceId}", touchEx);
        }
    }

    /// <summary>
    /// The broker authenticates with the shared access-token validator and resolves device owners
    /// from the metadata database. IsCurrentAsync lets it re-check an established session's binding
    /// against the same database.
    /// </summary>
    static TunnelBroker CreateTunnelBroker(
        ServerOptions options,
        WebApplication app,
        string metadataDbPath)
    {
        var broker = new TunnelBroker(
            (token, nowUtc) => ValidateAccessTokenAsync(metadataDbPath, token, nowUtc),
            deviceId => GetDeviceOwnerAccountIdAsync(metadataDbPath, deviceId));
        broker.Log = line => app.Logger.LogInformation("Tunnel: {TunnelLog}", line);
        // Re-checks whether a live socket's binding is still current.
        broker.IsCurrentAsync = (identity, nowUtc, cancellationToken) =>
            TunnelSessionAuthorization.IsCurrentAsync(metadataDbPath, identity, nowUtc, cancellationToken);
        return broker;
    }

    /// <summary>
    /// Ends open tunnel sockets at process shutdown.
    /// </summary>
    static void WireTunnelBrokerShutdown(
        TunnelBroker broker,
        IHostApplicationLifetime lifetime,
        ILogger logger)
    {
        // The callback runs when the host begins stopping and logs how many sockets
        // AbortForShutdown reports it ended.
        lifetime.ApplicationStopping.Register(() =>
        {
            var aborted = broker.AbortForShutdown();
            logger.LogInformation("Shutdown: aborted {Aborted} remote tunnel socket(s)", aborted);
        });
    }

    /// <summary>
    /// Set up like the tunnel broker, except that devices are resolved through the remote desktop
    /// lookup. It shares the same session-currency check.
    /// </summary>
    static RemoteDesktopSessionBroker CreateRemoteDesktopBroker(
        WebApplication app,
        string metadataDbPath)
    {
        var broker = new RemoteDesktopSessionBroker(
            (token, nowUtc) => ValidateAccessTokenAsync(metadataDbPath, token, nowUtc),
            deviceId => GetRemoteDesktopDeviceAsync(metadataDbPath, deviceId));
        broker.Log = line => app.Logger.LogInformation("RemoteDesktop: {RemoteDesktopLog}", line);
        broker.IsCurrentAsync = (identity, nowUtc, cancellationToken) =>
            TunnelSessionAuthorization.IsCurrentAsync(metadataDbPath, identity, nowUtc, cancellationToken);
        return broker;
    }

    /// <summary>
    /// Ends open remote desktop sockets at process shutdown.
    /// </summary>
    static void WireRemoteDesktopBrokerShutdown(
        RemoteDesktopSessionBroker broker,
        IHostApplicationLifetime lifetime,
        ILogger logger)
    {
        lifetime.ApplicationStopping.Register(() =>
        {
            var aborted = broker.AbortForShutdown();
            logger.LogInformation("Shutdown: aborted {Aborted} managed remote desktop socket(s)", aborted);
        });
    }

    static void LogEmailLine(WebApplication app, string line)
        => app.Logger.LogInformation("{EmailLog}", line);

    /// <summary>
    /// Most users get only their own reservations. The "anonymous-relay" account also absorbs
    /// reservations recorded under the empty user id.
    /// </summary>
    static long GetReservedUploadBytes(QuotaReservationLedger uploadQuotaLedger, string userId)
    {
        var reserved = uploadQuotaLedger.ReservedBytes(userId);
        if (!string.Equals(userId, "anonymous-relay", StringComparison.Ordinal))
        {
            return reserved;
        }

        // The anonymous relay account also carries reservations made without a user.
        var unattributed = uploadQuotaLedger.ReservedBytes(string.Empty);
        // The sum saturates instead of wrapping. For example, reserved = long.MaxValue - 5 and
        // unattributed = 10 fail this test, so long.MaxValue is returned.
        if (reserved <= long.MaxValue - unattributed)
        {
            return reserved + unattributed;
        }

        return long.MaxValue;
    }

    static long GetStagedCapReservedBytes(StagedCapReservationLedger stagedCapLedger)
        => stagedCapLedger.ReservedBytes;

    /// <summary>
    /// Holds payload-receipt requests until a one-time reconciliation of abandoned preparations and
    /// unattributed deletions has succeeded. All other requests pass through untouched.
    /// </summary>
    static void RegisterPayloadReceiptAdmission(
        WebApplication app,
        string metadataDbPath,
        StrongBox<bool> payloadReceiptAdmissionReady,
        SemaphoreSlim payloadReceiptAdmissionGate,
        Func<DateTimeOffset, CancellationToken, Task<int>> reconcileAbandonedDirectPreparationsAsync,
        IBlobStorage stagedBlobStorage,
        DurableUploadReservationStore durableUploadReservationStore,
        SemaphoreSlim physicalSidecarInventorySweepGate)
    {
        app.Use(async (context, next) =>
        {
            // The fast path is a volatile read of the ready flag. Once it is true, receipts never
            // touch the semaphore again.
            if (!IsPayloadReceiptRequest(context.Request) || Volatile.Read(ref payloadReceiptAdmissionReady.Value))
            {
                await next();
                return;
            }

            // The semaphore serializes reconciliation. Waiting honours client abort, so a
            // cancelled caller never acquires it and never releases it.
            await payloadReceiptAdmissionGate.WaitAsync(context.RequestAborted);
            try
            {
                // Checked again under the gate because another request may have finished
                // reconciling while this one waited.
                if (!payloadReceiptAdmissionReady.Value)
                {
                    bool reconciled;
                    try
                    {
                        await reconcileAbandonedDirectPreparationsAsync(DateTimeOffset.UtcNow, context.RequestAborted);
                        reconciled = await RelayPayloadDeletionStore.ReconcileUnattributedPendingAsync(
                            metadataDbPath, stagedBlobStorage, context.RequestAborted, 16);
                        if (reconciled)
                        {
                            int swept;
                            do
                            {
                                // The sidecar sweep repeats until one pass removes nothing. It
                                // runs only when deletion reconciliation reported success.
                                swept = await SweepPhysicalSidecarInventoryAsync(
                                    metadataDbPath,
                                    stagedBlobStorage,
                                    durableUploadReservationStore,
                                    physicalSidecarInventorySweepGate,
                                    context.RequestAborted);
                            } while (swept > 0);
                        }
                    }
                    catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
                    {
                        // Cancellation caused by the client aborting is rethrown, not treated as a
                        // reconciliation failure. The flag stays false and no 503 body is written.
                        throw;
                    }
                    catch (Exception reconcileEx)
                    {
                        app.Logger.LogWarning(reconcileEx, "Legacy relay-payload deletion accounting could not be reconciled before admission");
                        reconciled = false;
                    }

                    // On failure the flag stays false, so the next receipt request runs
                    // reconciliation again. This caller gets a 503 with Retry-After of 2 seconds.
                    if (!reconciled)
                    {
                        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                        context.Response.Headers.RetryAfter = "2";
                        await context.Response.WriteAsJsonAsync(new
                        {
                            error = "relay_capacity_reconciliation_pending",
                            message = "The relay is finishing storage cleanup. Retry the upload shortly."
                        }, context.RequestAborted);
                        return;
                    }

                    // Set only after full success and still inside the gate. Later readers that
                    // see true can skip the whole block.
                    Volatile.Write(ref payloadReceiptAdmissionReady.Value, true);
                }
            }
            finally
            {
                payloadReceiptAdmissionGate.Release();
            }

            await next();
        });
    }

    /// <summary>
    /// Returns null when uploads are not sharded, so callers pass no shard folder. Otherwise the
    /// folder id itself is the shard key.
    /// </summary>
    static string? ResolveUploadShardFolderId(bool shardUploads, string folderId)
    {
        if (!shardUploads)
        {
            return null;
        }

        return folderId;
    }

    static Task<bool> StagedBlobExistsAsync(IBlobStorage stagedBlobStorage, FileRecord head, CancellationToken ct)
        => stagedBlobStorage.ExistsAsync(head.StoredFileName, ct);

    /// <summary>
    /// Returns true only when enforcement is on and the guard reports Conflict. Every other
    /// outcome, including when enforcement is off, lets the upload proceed. A rejection also sends
    /// a telemetry notice with the client base version and the head version.
    /// </summary>
    static bool IsRejectedConcurrentUpload(
        bool enforceUploadConcurrency,
        int? baseVersion,
        int headVersion,
        string incomingHash,
        string headHash,
        string relativePath)
    {
        if (!enforceUploadConcurrency)
        {
            return false;
        }

        if (UploadConcurrencyGuard.Evaluate(baseVersion, headVersion, incomingHash, headHash) != UploadConcurrencyOutcome.Conflict)
        {
            return false;
        }

        Telemetry.CaptureNotice(
            $"Upload rejected: concurrent edit on {relativePath} (client base v{baseVersion} behind head v{headVersion}).",
            category: "upload-conflict",
            fingerprint: ["upload-version-conflict"]);
        return true;
    }

    static void StartOrphanSweep(
        WebApplication app,
        SemaphoreSlim orphanSweepGate,
        string metadataDbPath,
        IBlobStorage stagedBlobStorage)
    {
        // Wait(0) tries without blocking, so at most one sweep runs. A call made while a sweep is
        // running returns immediately and starts nothing.
        if (!orphanSweepGate.Wait(0))
        {
            return;
        }

        // The gate is released by the background task, not by this method, so it stays held for
        // the whole sweep, including when the sweep throws.
        _ = Task.Run(async () =>
        {
            try
            {
                await SweepOrphanedBlobsAsync(metadataDbPath, stagedBlobStorage);
            }
            catch (Exception sweepEx)
            {
                app.Logger.LogError(sweepEx, "Background orphan sweep failed");
                Telemetry.CaptureError("Background orphan sweep failed", sweepEx);
            }
            finally
            {
                orphanSweepGate.Release();
            }
        });
    }

    static void StartOperationOutcomeMonitor(WebApplication app, OperationOutcomeMonitor operationOutcomeMonitor)
    {
        // Fire-and-forget. The monitor receives the stopping token and must end its own loop when
        // the application stops.
        _ = Task.Run(() => operationOutcomeMonitor.RunAsync(app.Lifetime.ApplicationStopping));
    }

    /// <summary>
    /// The pump starts itself and is tied to the same application-stopping token.
    /// </summary>
    static void StartLifecyclePostHogOutboxPump(WebApplication app, LifecyclePostHogOutboxPump lifecyclePostHogOutboxPump)
        => lifecyclePostHogOutboxPump.Start(app.Lifetime.ApplicationStopping);

    /// <summary>
    /// Drops in-memory relay state tied to a folder and returns the names of
    /// browse blobs that should be deleted.
    /// </summary>
    static List<string> InvalidateFolderRelayState(
        string folderId,
        ConcurrentDictionary<string, BrowseRelayRequest> browseRequests,
        ConcurrentDictionary<string, AgentCommandRequest> agentCommands,
        ConcurrentDictionary<string, SyncCheckRound> syncCheckRounds,
        ConcurrentDictionary<string, ConcurrentDictionary<string, DeviceSyncProgress>> folderSyncProgress)
    {
        // Browse requests for the folder are marked invalid and expired rather than removed. Only
        // those that hold a blob contribute a "browse_{Id}" name for the caller to delete.
        var blobNames = new List<string>();
        foreach (var browse in browseRequests)
        {
            if (string.Equals(browse.Value.FolderId, folderId, StringComparison.Ordinal))
            {
                // Each request is locked while its fields change, so other code that locks the
                // same object never sees it half-invalidated.
                lock (browse.Value)
                {
                    browse.Value.IsInvalidated = true;
                    browse.Value.ExpiresAtUtc = DateTimeOffset.MinValue;
                    if (browse.Value.HasBlob)
                    {
                        blobNames.Add("browse_" + browse.Value.Id);
                    }
                }
            }
        }

        foreach (var command in agentCommands)
        {
            // Only add-folder commands are inspected. The folder id is read from their JSON
            // payload.
            if (!string.Equals(command.Value.Type, "add-folder", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                using var payload = JsonDocument.Parse(command.Value.PayloadJson);
                if (payload.RootElement.TryGetProperty("folderId", out var commandFolderId)
                    && string.Equals(commandFolderId.GetString(), folderId, StringComparison.Ordinal))
                {
                    // ConcurrentDictionary allows removal while it is being enumerated. Payloads
                    // that are not valid JSON are skipped, not treated as matches.
                    agentCommands.TryRemove(command.Key, out _);
                }
            }
            catch (JsonException)
            {
            }
        }

        // A sync-check round is dropped if any of its folder ids equals this folder, even when it
        // covers other folders too.
        foreach (var round in syncCheckRounds)
        {
            if (round.Value.FolderIds.Any(id => string.Equals(id, folderId, StringComparison.Ordinal)))
            {
                syncCheckRounds.TryRemove(round.Key, out _);
            }
        }

        // All per-device progress for the folder goes at once, because it is keyed by folder
        // first.
        folderSyncProgress.TryRemove(folderId, out _);
        return blobNames;
    }

    static int CountDevicesWithPendingUploads(
        string folderId,
        DateTimeOffset nowUtc,
        IReadOnlySet<string> ownedDeviceIds,
        ConcurrentDictionary<string, ConcurrentDictionary<string, DeviceSyncProgress>> folderSyncProgress,
        TimeSpan syncProgressFreshness)
    {
        // The method returns 0 when the caller owns no devices or the folder has no progress
        // recorded.
        if (ownedDeviceIds.Count == 0 || !folderSyncProgress.TryGetValue(folderId, out var progressByDevice))
        {
            return 0;
        }

        // A device counts only if it is owned, its report is within the freshness window and it
        // still has uploads pending. For example, with a 2-minute window, a report 1 minute old
        // with 3 pending counts, while one 5 minutes old does not.
        var cutoff = nowUtc - syncProgressFreshness;
        return progressByDevice
            .Where(entry => ownedDeviceIds.Contains(entry.Key))
            .Count(entry => entry.Value.ReportedAtUtc >= cutoff && entry.Value.PendingUploads > 0);
    }

    static void NoteQuotaRefusal(
        ConcurrentDictionary<string, DateTimeOffset> lastQuotaRefusalNoticeByUser,
        TimeSpan quotaRefusalNoticeMinInterval,
        string endpoint,
        string userId,
        long quotaBytes,
        long stagedBytes,
        long requestedBytes,
        string relativePath)
    {
        // An empty user id is keyed as "anon", so all anonymous refusals share a single throttle
        // entry.
        var userKey = string.IsNullOrEmpty(userId) ? "anon" : userId;
        var nowUtc = DateTimeOffset.UtcNow;
        // The method sends at most one notice per user per minimum interval. Refusals inside the
        // window return without any telemetry.
        if (lastQuotaRefusalNoticeByUser.TryGetValue(userKey, out var lastNotice)
            && nowUtc - lastNotice < quotaRefusalNoticeMinInterval)
        {
            return;
        }

        // The timestamp is recorded before the notice is sent, so a notice that fails still starts
        // the quiet window.
        lastQuotaRefusalNoticeByUser[userKey] = nowUtc;
        Telemetry.CaptureNotice(
            $"Relay quota refused an upload: endpoint={endpoint} userId={userKey} quotaBytes={quotaBytes} " +
            $"stagedBytes={stagedBytes} requestedBytes={requestedBytes} path={relativePath}. Account is at/over its " +
            "relay quota — uploads are backpressured and its folders may look stuck.",
            category: "relay-storage",
            fingerprint: ["server-quota-refused-upload", userKey]);
    }
}
