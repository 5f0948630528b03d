/*
 * Device-authenticated HTTP handlers and background loops on the server runtime: targeted agent
 * commands, per-device diagnostic consent, operation-outcome reports, and cross-device sync-check
 * rounds. Every handler first calls ValidateDeviceAccessAsync and returns its error result
 * unchanged if it produced one. Otherwise it uses the validated user id and device id to scope
 * every lookup and write. The shared in-memory maps agentCommands and syncCheckRounds are pruned
 * of expired entries before reads. Consent columns on the devices row decide whether outcome
 * reports and automatic sync-check rounds are allowed. The two loops run on the
 * application-stopping token and end quietly at shutdown.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.DataProtection;
using Npgsql;
using Serilog;
using Serilog.Sinks.Grafana.Loki;
using VellaTor.Core.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Web;
using VellaTor.Server.Diagnostics;

internal partial class Program
{
    private sealed partial class ServerRuntime {

        /// <summary>
        /// Lets the device a command was sent to record its final result. The order matters: the
        /// existence check, then the target-device check, then status validation, and only then the
        /// mutation. A rejected request therefore never changes the command. This method does not
        /// prune expired commands before the lookup, unlike GetAgentCommandAsync.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> AckAgentCommandAsync(Microsoft.AspNetCore.Http.HttpRequest request, string commandId, AgentCommandAckRequest payload) {
            System.ValueTuple<AuthAccessValidation, Microsoft.AspNetCore.Http.IResult> auth = await ValidateDeviceAccessAsync(request, metadataDbPath);
            if (auth.Item2 != null)
            {
                return auth.Item2;
            }

            AuthAccessValidation session = auth.Item1;
            // A null id is treated as an empty string, and the id is trimmed before the lookup.
            // For example, " abc " finds the command stored under "abc".
            if (!agentCommands.TryGetValue((commandId ?? string.Empty).Trim(), out AgentCommandRequest command))
            {
                return Microsoft.AspNetCore.Http.Results.NotFound(new { error = "agent_command_not_found", commandId });
            }

            // Ordinal comparison, so device ids must match exactly in case. Only the target may
            // ack here, while only the requester may read the result in GetAgentCommandAsync.
            if (!command.TargetDeviceId.Equals(session.DeviceId, System.StringComparison.Ordinal))
            {
                return Microsoft.AspNetCore.Http.Results.Problem("Only the target device may ack a command.", default, new System.Nullable<int>(403), "Device mismatch", default, (System.Collections.Generic.IDictionary<string, object>)new System.Collections.Generic.Dictionary<string, object>{["reasonCode"] = "device_mismatch"});
            }

            // Normalised before the check, so " Completed " is accepted as "completed". Empty,
            // null or any other word is rejected with 400 before the command is touched.
            string status = (payload.Status ?? string.Empty).Trim().ToLowerInvariant();
            if (status != "completed" && status != "failed")
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest<string>("status must be 'completed' or 'failed'");
            }

            // Locks on the command instance, the same lock GetAgentCommandAsync holds while
            // reading. A reader therefore never sees the status from one ack paired with error
            // fields from another. Nothing checks the current status, so a later ack overwrites an
            // earlier one. Whitespace-only error fields are stored as null.
            lock (command)
            {
                command.Status = status;
                command.ErrorCode = string.IsNullOrWhiteSpace(payload.ErrorCode) ? null : payload.ErrorCode.Trim();
                command.ErrorMessage = string.IsNullOrWhiteSpace(payload.Error) ? null : payload.Error.Trim();
            }

            // Logs the already trimmed or nulled ErrorCode, not the raw payload value.
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(app.Logger, "Lifecycle: agent_command_acked {CommandId} status={Status} errorCode={ErrorCode}", new object[]
            {
                command.Id,
                status,
                command.ErrorCode
            });
            return Microsoft.AspNetCore.Http.Results.Ok(new { id = command.Id, status = command.Status });
        }

        /// <summary>
        /// Returns a command's status to the device that requested it. Expired commands are pruned
        /// first, so after expiry this yields 404 rather than stale data.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> GetAgentCommandAsync(Microsoft.AspNetCore.Http.HttpRequest request, string commandId) {
            System.ValueTuple<AuthAccessValidation, Microsoft.AspNetCore.Http.IResult> auth = await ValidateDeviceAccessAsync(request, metadataDbPath);
            if (auth.Item2 != null)
            {
                return auth.Item2;
            }

            AuthAccessValidation session = auth.Item1;
            PruneExpiredAgentCommands(agentCommands);
            if (!agentCommands.TryGetValue((commandId ?? string.Empty).Trim(), out AgentCommandRequest command))
            {
                return Microsoft.AspNetCore.Http.Results.NotFound(new { error = "agent_command_not_found", commandId });
            }

            if (!command.RequesterDeviceId.Equals(session.DeviceId, System.StringComparison.Ordinal))
            {
                return Microsoft.AspNetCore.Http.Results.Problem("Only the requesting device may read a command.", default, new System.Nullable<int>(403), "Device mismatch", default, (System.Collections.Generic.IDictionary<string, object>)new System.Collections.Generic.Dictionary<string, object>{["reasonCode"] = "device_mismatch"});
            }

            // The anonymous object is built inside the lock, so the returned fields form one
            // consistent snapshot against concurrent acks.
            lock (command)
            {
                return Microsoft.AspNetCore.Http.Results.Json(new
                {
                    id = command.Id,
                    type = command.Type,
                    status = command.Status,
                    errorCode = command.ErrorCode,
                    errorMessage = command.ErrorMessage
                });
            }
        }

        /// <summary>
        /// Grants or revokes diagnostic consent for the calling device. The scope must be exactly
        /// "outcome-diagnostics-v1" even when revoking; any other scope is rejected before the
        /// database is opened.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> SetDiagnosticConsentAsync(Microsoft.AspNetCore.Http.HttpRequest request, DiagnosticConsentRequest payload) {
            System.ValueTuple<AuthAccessValidation, Microsoft.AspNetCore.Http.IResult> auth = await ValidateDeviceAccessAsync(request, metadataDbPath);
            if (auth.Item2 != null)
            {
                return auth.Item2;
            }

            string scope = (payload.Scope ?? string.Empty).Trim();
            if (!scope.Equals("outcome-diagnostics-v1", System.StringComparison.Ordinal))
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = "unsupported_consent_scope" });
            }

            // Capability cleanup: trim each entry, drop empty ones and ones over 64 chars, remove
            // ordinal duplicates, then keep the first 32. For example, [" a ", "a", "", null]
            // becomes ["a"].
            var capabilities = (payload.Capabilities ?? System.Array.Empty<string>()).Select(c => (c ?? string.Empty).Trim()).Where(c => c.Length > 0 && c.Length <= 64).Distinct(System.StringComparer.Ordinal).Take(32).ToArray();
            using var db = VellaTor.Core.Data.ServerDb.Create(metadataDbPath);
            await db.OpenAsync();
            await using var command = db.CreateCommand();
            // Only updates the caller's own device, owned by the caller's user, and only if not
            // revoked. A revoked or foreign device affects zero rows and gets 404.
            command.CommandText = "UPDATE devices SET diagnostic_consent_scope=@scope, diagnostic_consent_granted_at_utc=@granted_at, diagnostic_capabilities=@capabilities WHERE id=@device_id AND user_id=@user_id AND revoked_at_utc IS NULL;";
            // On revoke, scope and grant time are written as null, but the cleaned capability list
            // is still serialized and stored in both cases.
            command.AddParam("@scope", payload.Granted ? scope : null);
            command.AddParam("@granted_at", payload.Granted ? System.DateTimeOffset.UtcNow.UtcDateTime.ToString("O") : null);
            command.AddParam("@capabilities", JsonSerializer.Serialize(capabilities));
            command.AddParam("@device_id", auth.Item1.DeviceId);
            command.AddParam("@user_id", auth.Item1.UserId);
            var updated = await command.ExecuteNonQueryAsync();
            if (updated == 0)
            {
                return Microsoft.AspNetCore.Http.Results.NotFound(new { error = "device_not_found" });
            }

            // Revocation goes beyond this device's row. It deletes every diagnostic report of the
            // user and marks all of the user's episodes summary-only with detector code
            // consent_revoked. It also drops that account's open automatic sync-check rounds.
            if (!payload.Granted)
            {
                await using var deleteCommand = db.CreateCommand();
                deleteCommand.CommandText = "DELETE FROM diagnostic_reports WHERE user_id=@user_id; UPDATE diagnostic_episodes SET summary_only=1, detector_code='consent_revoked', updated_at_utc=@now WHERE user_id=@user_id;";
                deleteCommand.AddParam("@user_id", auth.Item1.UserId);
                deleteCommand.AddParam("@now", System.DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
                await deleteCommand.ExecuteNonQueryAsync();
                // Only rounds with purpose "diagnostic-auto" for this account are removed.
                // User-started rounds stay open.
                foreach (var round in syncCheckRounds)
                {
                    if (round.Value.AccountId.Equals(auth.Item1.UserId, System.StringComparison.Ordinal) && round.Value.Purpose == "diagnostic-auto")
                    {
                        syncCheckRounds.TryRemove(round.Key, out _);
                    }
                }
            }

            return TypedResults.Ok(new
            {
                scope = payload.Granted ? scope : null,
                granted = payload.Granted,
                capabilities
            });
        }

        /// <summary>
        /// Accepts an operation outcome only when it claims EvidenceOrigin.System0 and the device
        /// has outcome consent. Only then is the outcome passed to the monitor. The consent
        /// connection is disposed by the using block before the monitor runs.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ReportOperationOutcomeAsync(Microsoft.AspNetCore.Http.HttpRequest request, VellaTor.Core.Diagnostics.OperationOutcome outcome) {
            System.ValueTuple<AuthAccessValidation, Microsoft.AspNetCore.Http.IResult> auth = await ValidateDeviceAccessAsync(request, metadataDbPath);
            if (auth.Item2 != null)
            {
                return auth.Item2;
            }

            if (outcome.EvidenceOrigin != VellaTor.Core.Diagnostics.EvidenceOrigin.System0)
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = "invalid_evidence_origin" });
            }

            using (var consentDb = VellaTor.Core.Data.ServerDb.Create(metadataDbPath))
            {
                await consentDb.OpenAsync(request.HttpContext.RequestAborted);
                await using var consentCommand = consentDb.CreateCommand();
                consentCommand.CommandText = "SELECT diagnostic_consent_scope, diagnostic_capabilities FROM devices WHERE id=@id AND user_id=@user_id AND revoked_at_utc IS NULL;";
                consentCommand.AddParam("@id", auth.Item1.DeviceId);
                consentCommand.AddParam("@user_id", auth.Item1.UserId);
                await using var reader = await consentCommand.ExecuteReaderAsync(request.HttpContext.RequestAborted);
                var found = await reader.ReadAsync(request.HttpContext.RequestAborted);
                // Short-circuiting keeps GetString from running on a missing row or NULL column.
                // Both the scope string and the "outcome-diagnostics-v1" capability, as read by
                // CapabilitiesInclude, must be present.
                var enabled = found && !reader.IsDBNull(0) && string.Equals(reader.GetString(0), "outcome-diagnostics-v1", System.StringComparison.Ordinal) && !reader.IsDBNull(1) && Program.CapabilitiesInclude(reader.GetString(1), "outcome-diagnostics-v1");
                if (!enabled)
                {
                    return Microsoft.AspNetCore.Http.Results.Problem("Outcome diagnostics require per-device outcome-diagnostics-v1 consent.", default, new System.Nullable<int>(403), "Diagnostic consent required", default, (System.Collections.Generic.IDictionary<string, object>)new System.Collections.Generic.Dictionary<string, object>{["reasonCode"] = "diagnostic_consent_required"});
                }
            }

            // Item4 carries a validation error, which becomes 400. Item1 is the created episode,
            // if any. Item2 false is reported as a duplicate. Item3 supplies the code.
            var observed = await operationOutcomeMonitor.ObserveAsync(auth.Item1.UserId, auth.Item1.DeviceId, outcome, request.HttpContext.RequestAborted);
            if (observed.Item4 != null)
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = observed.Item4 });
            }

            return TypedResults.Ok(new
            {
                created = observed.Item1 != null,
                duplicate = !observed.Item2,
                episodeId = observed.Item1?.EpisodeId,
                code = observed.Item3?.Code
            });
        }

        /// <summary>
        /// The episode lookup is scoped by user id only, so any device of the same user can read
        /// it. A null id is looked up as an empty string, and a missing summary returns 404.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> GetOperationOutcomeAsync(Microsoft.AspNetCore.Http.HttpRequest request, string episodeId) {
            System.ValueTuple<AuthAccessValidation, Microsoft.AspNetCore.Http.IResult> auth = await ValidateDeviceAccessAsync(request, metadataDbPath);
            if (auth.Item2 != null)
            {
                return auth.Item2;
            }

            VellaTor.Core.Diagnostics.OperationOutcomeSummary summary = await operationOutcomeStore.GetAsync(auth.Item1.UserId, (episodeId ?? string.Empty).Trim(), request.HttpContext.RequestAborted);
            return summary is null ? Microsoft.AspNetCore.Http.Results.NotFound(new { error = "episode_not_found" }) : Microsoft.AspNetCore.Http.Results.Ok(summary);
        }

        /// <summary>
        /// Opens a sync-check round that the account's other devices discover through
        /// ListPendingSyncChecksAsync.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> StartSyncCheckAsync(Microsoft.AspNetCore.Http.HttpRequest request, SyncCheckStartRequest payload) {
            System.ValueTuple<AuthAccessValidation, Microsoft.AspNetCore.Http.IResult> auth = await ValidateDeviceAccessAsync(request, metadataDbPath);
            if (auth.Item2 != null)
            {
                return auth.Item2;
            }

            AuthAccessValidation session = auth.Item1;
            // Only a trimmed, case-insensitive "diagnostic-auto" selects the automatic purpose.
            // Anything else, including null, becomes "user".
            string purpose = string.Equals(payload.Purpose?.Trim(), "diagnostic-auto", System.StringComparison.OrdinalIgnoreCase) ? "diagnostic-auto" : "user";
            // Automatic rounds need both the outcome-diagnostics-v1 scope and the
            // auto-sync-check-v1 capability on this device. User rounds skip the check.
            if (purpose == "diagnostic-auto")
            {
                using var consentDb = VellaTor.Core.Data.ServerDb.Create(metadataDbPath);
                await consentDb.OpenAsync();
                await using var consentCommand = consentDb.CreateCommand();
                consentCommand.CommandText = "SELECT diagnostic_consent_scope, diagnostic_capabilities FROM devices WHERE id=@id AND user_id=@user_id AND revoked_at_utc IS NULL;";
                consentCommand.AddParam("@id", session.DeviceId);
                consentCommand.AddParam("@user_id", session.UserId);
                await using var consentReader = await consentCommand.ExecuteReaderAsync();
                var consentFound = await consentReader.ReadAsync();
                var consentEnabled = consentFound && !consentReader.IsDBNull(0) && string.Equals(consentReader.GetString(0), "outcome-diagnostics-v1", System.StringComparison.Ordinal) && !consentReader.IsDBNull(1) && Program.CapabilitiesInclude(consentReader.GetString(1), "auto-sync-check-v1");
                if (!consentEnabled)
                {
                    return Microsoft.AspNetCore.Http.Results.Problem("Automatic sync-check rounds require per-device outcome-diagnostics-v1 consent.", default, new System.Nullable<int>(403), "Diagnostic consent required", default, (System.Collections.Generic.IDictionary<string, object>)new System.Collections.Generic.Dictionary<string, object>{["reasonCode"] = "diagnostic_consent_required"});
                }
            }

            // Folder ids are trimmed, kept only when 1 to 128 chars, de-duplicated ordinally and
            // capped at 32. A null list or a list with nothing valid yields an empty array, which
            // returns 400.
            string[] folderIds = payload.FolderIds?.Select((string f) => {
                return (f ?? string.Empty).Trim();
            })?.Where((string f) => {
                int length = f.Length;
                return length > 0 && length <= 128;
            }).Distinct(System.StringComparer.Ordinal).Take(32).ToArray() ?? System.Array.Empty<string>();
            if (folderIds.Length == 0)
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest<string>("folderIds is required (at least one folder to check)");
            }

            // Pruning first means expired rounds do not count against the limit. Rounds of both
            // purposes count per account. With eight unexpired rounds the ninth is refused with
            // 429 until one passes its five-minute expiry.
            PruneExpiredSyncCheckRounds(syncCheckRounds);
            int openRounds = syncCheckRounds.Values.Count((SyncCheckRound r) => {
                return r.AccountId.Equals(session.UserId, System.StringComparison.Ordinal);
            });
            if (openRounds >= 8)
            {
                return Microsoft.AspNetCore.Http.Results.Problem("Wait for in-flight sync-check rounds to expire before starting another.", default, new System.Nullable<int>(429), "Too many open sync-check rounds", default, (System.Collections.Generic.IDictionary<string, object>)new System.Collections.Generic.Dictionary<string, object>{["reasonCode"] = "sync_check_rate_limited"});
            }

            // The id is a GUID in "N" format, 32 hex digits with no dashes. Deep defaults to false
            // when omitted. The round expires five minutes after creation, which is what the 429
            // limit waits for.
            SyncCheckRound round = new SyncCheckRound
            {
                Id = System.Guid.NewGuid().ToString("N"),
                AccountId = session.UserId,
                RequestedByDeviceId = session.DeviceId,
                RequestedAtUtc = System.DateTimeOffset.UtcNow,
                FolderIds = folderIds,
                Deep = payload.Deep.GetValueOrDefault(),
                Purpose = purpose,
                ExpiresAtUtc = System.DateTimeOffset.UtcNow.AddMinutes(5.0)
            };
            syncCheckRounds[round.Id] = round;
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(app.Logger, "Lifecycle: sync_check_round_opened {RoundId} account={AccountId} by={DeviceId} folders={FolderCount} deep={Deep}", new object[]
            {
                round.Id,
                session.UserId,
                session.DeviceId,
                folderIds.Length,
                round.Deep
            });
            return Microsoft.AspNetCore.Http.Results.Ok(new
            {
                id = round.Id,
                folderIds = round.FolderIds,
                deep = round.Deep,
                purpose = round.Purpose,
                expiresAtUtc = round.ExpiresAtUtc
            });
        }

        /// <summary>
        /// Polled by devices. Each call also records the device as seen and as a sync-check
        /// participant. It then returns the account's open rounds that this device still has to
        /// answer.
        /// </summary>
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ListPendingSyncChecksAsync(Microsoft.AspNetCore.Http.HttpRequest request) {
            System.ValueTuple<AuthAccessValidation, Microsoft.AspNetCore.Http.IResult> auth = await ValidateDeviceAccessAsync(request, metadataDbPath);
            if (auth.Item2 != null)
            {
                return auth.Item2;
            }

            AuthAccessValidation session = auth.Item1;
            using (var connection = VellaTor.Core.Data.ServerDb.Create(metadataDbPath))
            {
                // The last_seen_utc update filters by device id only, with a round-trip "O" UTC
                // timestamp. It runs before the round listing, so even an empty poll counts as
                // activity.
                await connection.OpenAsync(); await using (var command = connection.CreateCommand()) { command.CommandText = "UPDATE devices SET last_seen_utc = @now WHERE id = @id;"; command.AddParam("@now", System.DateTimeOffset.UtcNow.UtcDateTime.ToString("O")); command.AddParam("@id", session.DeviceId); await command.ExecuteNonQueryAsync(); }
            }

            // Records the time of this device's latest poll; the map is keyed by device id.
            syncCheckParticipation[session.DeviceId] = System.DateTimeOffset.UtcNow;
            PruneExpiredSyncCheckRounds(syncCheckRounds);
            // Looked up once per poll and applied to every automatic round in the loop below.
            bool autoSyncCheckEnabled = await HasDeviceDiagnosticConsentAsync(metadataDbPath, session.UserId, session.DeviceId, "auto-sync-check-v1", request.HttpContext.RequestAborted);
            System.Collections.Generic.List<object> pending = new System.Collections.Generic.List<object>();
            foreach (var value in syncCheckRounds.Values)
            {
                // A round is listed when it belongs to the caller's account and, if automatic,
                // only when this device has auto-sync-check-v1 consent. It is also skipped once
                // Reports holds an entry for this device. The requesting device itself is included
                // until it reports.
                if (value.AccountId.Equals(session.UserId, System.StringComparison.Ordinal) && (value.Purpose != "diagnostic-auto" || autoSyncCheckEnabled) && !value.Reports.ContainsKey(session.DeviceId))
                {
                    pending.Add(new
                    {
                        id = value.Id,
                        folderIds = value.FolderIds,
                        deep = value.Deep,
                        purpose = value.Purpose,
                        requestedByDeviceId = value.RequestedByDeviceId,
                        expiresAtUtc = value.ExpiresAtUtc
                    });
                }
            }

            return TypedResults.Json(new
            {
                rounds = pending
            });
        }

        /// <summary>
        /// Interlocked updates keep concurrent downloads from losing counts. sizeBytes is added as
        /// given, with no range check.
        /// </summary>
        internal void RecordDownload(long sizeBytes) {
            System.Threading.Interlocked.Increment(ref downloadsCounter);
            System.Threading.Interlocked.Add(ref downloadBytesTotalCounter, sizeBytes);
        }

        /// <summary>
        /// The first sweep runs one full interval after start, not immediately. PeriodicTimer
        /// rejects a non-positive period, so the interval option must be above zero. If a sweep
        /// outlasts the interval, missed ticks are not queued; the next wait completes at once for
        /// one tick.
        /// </summary>
        internal async System.Threading.Tasks.Task RunMaintenanceSweepLoopAsync() {
            using System.Threading.PeriodicTimer timer = new System.Threading.PeriodicTimer(System.TimeSpan.FromSeconds(options.MaintenanceSweepIntervalSeconds));
            System.Threading.CancellationToken stoppingToken = app.Lifetime.ApplicationStopping;
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(app.Logger, "Maintenance sweep worker enabled intervalSeconds={IntervalSeconds}", new object[]
            {
                options.MaintenanceSweepIntervalSeconds
            });
            try
            {
                // WaitForNextTickAsync throws OperationCanceledException when the stopping token
                // fires. The outer catch absorbs it and the loop ends.
                while (await timer.WaitForNextTickAsync(stoppingToken))
                {
                    // Sweep failures other than shutdown cancellation are swallowed without
                    // logging. Relay eviction still runs on the same tick.
                    try
                    {
                        await RunMaintenanceSweepAsync("background");
                    }
                    catch (System.OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        return;
                    }
                    catch
                    {
                    }

                    // Eviction runs after the sweep on every tick. Its failures are reported to
                    // telemetry and the loop continues with the next tick.
                    try
                    {
                        await RunProactiveRelayEvictionAsync();
                    }
                    catch (System.OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (System.Exception ex)
                    {
                        VellaTor.Core.Diagnostics.Telemetry.CaptureError("Proactive relay eviction tick failed; the relay may not be shedding system-generated blobs (disk-fill risk).", ex);
                    }
                }
            }
            catch (System.OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }
        }

        /// <summary>
        /// Purges completed account-deletion records once at startup and then every 24 hours until
        /// shutdown. The cutoff is now minus the retention days; with 30 days, records completed
        /// before 30 days ago are passed for purging. A new job store is created on each pass.
        /// </summary>
        internal async System.Threading.Tasks.Task RunAccountDeletionRetentionLoopAsync() {
            System.Threading.CancellationToken stoppingToken = app.Lifetime.ApplicationStopping;
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The purge call gets no cancellation token, so shutdown only takes effect
                    // during the delay or at the loop check.
                    await new VellaTor.Server.AccountDeletionJobStore(metadataDbPath).PurgeCompletedAsync(System.DateTimeOffset.UtcNow.AddDays(-accountDeletionEvidenceRetentionDays));
                }
                catch (System.Exception ex)
                {
                    // A failed purge is reported and retried at the next daily pass rather than
                    // sooner.
                    VellaTor.Core.Diagnostics.Telemetry.CaptureError("Account deletion evidence retention sweep failed.", ex);
                }

                try
                {
                    // Cancelling this delay at shutdown breaks the loop right away instead of
                    // waiting out the remaining hours.
                    await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromHours(24.0), stoppingToken);
                }
                catch (System.OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
            }
        }
    }
}
