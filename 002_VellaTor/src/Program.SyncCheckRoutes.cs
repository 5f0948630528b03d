/*
 * Two endpoint handlers work on sync-check rounds kept in the shared `syncCheckRounds` dictionary.
 * One stores a device's per-folder report in a round. The other lists the account's non-revoked
 * devices, along with any report each one gave. Both handlers validate device access, call the
 * prune helper, look up the trimmed round id and refuse a round owned by another account with a
 * 403 problem. For rounds whose purpose is "diagnostic-auto", reporting needs the device's
 * consent, and the status listing leaves out devices without it.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.Grafana.Loki;
using VellaTor.Core;
using VellaTor.Core.Data;
using static VellaTor.Core.WireFormat;

internal sealed partial class Program
{
    private sealed partial class EndpointScope
    {
        /// <summary>
        /// Records the calling device's folder report in the round and returns how many folders
        /// were accepted. The device and account come from the validated request, never from the
        /// payload.
        /// </summary>
        internal async Task<IResult> ReportSyncCheckAsync(HttpRequest request, string roundId, SyncCheckReportRequest payload)
        {
            // Any access error is returned unchanged. On success, `validation` supplies the
            // `UserId` that must own the round and the `DeviceId` under which the report is
            // stored.
            var (validation, error) = await ValidateDeviceAccessAsync(request, metadataDbPath);
            if (error != null)
            {
                return error;
            }

            // The prune runs before the lookup. A null round id is treated as empty and the id is
            // trimmed, so " r1 " finds round "r1".
            PruneExpiredSyncCheckRounds(syncCheckRounds);
            if (!syncCheckRounds.TryGetValue((roundId ?? string.Empty).Trim(), out var round))
            {
                return Results.NotFound(new { error = "sync_check_round_not_found", roundId });
            }

            // Ownership is compared ordinally, so account ids that differ only in case do not
            // match.
            if (!round.AccountId.Equals(validation.UserId, StringComparison.Ordinal))
            {
                return Results.Problem(
                    detail: "This sync-check round belongs to a different account.",
                    statusCode: 403,
                    title: "Cross-account round",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "cross_account_round" });
            }

            // Only "diagnostic-auto" rounds query consent; because `&&` short-circuits, every
            // other purpose skips the database check.
            if (round.Purpose == "diagnostic-auto" &&
                !await HasDeviceDiagnosticConsentAsync(metadataDbPath, validation.UserId, validation.DeviceId, "auto-sync-check-v1", request.HttpContext.RequestAborted))
            {
                return Results.Problem(
                    detail: "Automatic sync-check reports require per-device outcome-diagnostics-v1 consent.",
                    statusCode: 403,
                    title: "Diagnostic consent required",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "diagnostic_consent_required" });
            }

            var folders = new List<SyncCheckStoredFolder>();
            // `PerFolder` wins over `Folders` when both are sent. If both are null, the loop runs
            // zero times and an empty report is still stored, replacing any earlier one from this
            // device.
            foreach (var folder in payload.PerFolder ?? payload.Folders ?? Array.Empty<SyncCheckFolderReport>())
            {
                var folderId = (folder.FolderId ?? string.Empty).Trim();
                // Folder ids that are blank, or longer than 128 characters after trimming, are
                // dropped silently rather than failing the request.
                if (folderId.Length == 0 || folderId.Length > 128)
                {
                    continue;
                }

                var digest = (folder.Digest ?? string.Empty).Trim();
                // An over-long digest is cut to its first 128 characters instead of being
                // rejected. An empty digest is stored as null below.
                if (digest.Length > 128)
                {
                    digest = digest.Substring(0, 128);
                }

                // A nullable count that is null, zero or negative fails the `> 0` test and becomes
                // 0; for example, `FileCount = -3` is stored as 0. `SubscriptionEnabled` defaults
                // to true when absent, while `Deep`, `Busy` and `WaitingForDonor` default to
                // false. `Phase` is trimmed and lower-cased, and a blank phase becomes null.
                folders.Add(new SyncCheckStoredFolder
                {
                    FolderId = folderId,
                    Digest = digest.Length == 0 ? null : digest,
                    FileCount = folder.FileCount > 0 ? folder.FileCount.Value : 0,
                    TotalBytes = folder.TotalBytes > 0L ? folder.TotalBytes.Value : 0L,
                    Phase = string.IsNullOrWhiteSpace(folder.Phase) ? null : folder.Phase.Trim().ToLowerInvariant(),
                    SubscriptionEnabled = folder.SubscriptionEnabled ?? true,
                    Deep = folder.Deep ?? false,
                    Busy = folder.Busy ?? false,
                    WaitingForDonor = folder.WaitingForDonor ?? false,
                    WaitingForDonorFiles = folder.WaitingForDonorFiles > 0 ? folder.WaitingForDonorFiles.Value : 0,
                    DonorWaitHours = folder.DonorWaitHours > 0 ? folder.DonorWaitHours.Value : 0,
                    ComputedAtUtc = folder.ComputedAtUtc
                });

                // The check runs after the add and counts only accepted folders. At most 512 are
                // kept, and skipped ids do not use up the limit.
                if (folders.Count >= 512)
                {
                    break;
                }
            }

            // Reports are keyed by device id, so a second report from the same device overwrites
            // the first rather than adding to it.
            round.Reports[validation.DeviceId] = new SyncCheckDeviceReport
            {
                DeviceId = validation.DeviceId,
                ReportedAtUtc = DateTimeOffset.UtcNow,
                Folders = folders
            };

            app.Logger.LogInformation(
                "Lifecycle: sync_check_report {RoundId} device={DeviceId} folders={FolderCount}",
                round.Id, validation.DeviceId, folders.Count);

            // `folderCount` is the number of accepted folders, which can be lower than the number
            // the client sent.
            return Results.Ok(new { roundId = round.Id, deviceId = validation.DeviceId, folderCount = folders.Count });
        }

        /// <summary>
        /// Returns the round's settings plus one entry per non-revoked device of the caller's
        /// account, with that device's folder report if it has sent one.
        /// </summary>
        internal async Task<IResult> GetSyncCheckStatusAsync(HttpRequest request, string roundId)
        {
            var (validation, error) = await ValidateDeviceAccessAsync(request, metadataDbPath);
            if (error != null)
            {
                return error;
            }

            PruneExpiredSyncCheckRounds(syncCheckRounds);
            if (!syncCheckRounds.TryGetValue((roundId ?? string.Empty).Trim(), out var round))
            {
                return Results.NotFound(new { error = "sync_check_round_not_found", roundId });
            }

            if (!round.AccountId.Equals(validation.UserId, StringComparison.Ordinal))
            {
                return Results.Problem(
                    detail: "This sync-check round belongs to a different account.",
                    statusCode: 403,
                    title: "Cross-account round",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "cross_account_round" });
            }

            // Device entries come from the database rows, not from `round.Reports`. A device that
            // reported but has since been revoked does not appear.
            var devices = new List<object>();
            await using (DbConnection connection = ServerDb.Create(metadataDbPath))
            {
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                // Devices are listed most recently seen first. Rows with `revoked_at_utc` set are
                // excluded.
                command.CommandText =
                    "SELECT id, name, platform, last_seen_utc, is_server_agent,\n" +
                    "       diagnostic_consent_scope, diagnostic_capabilities\n" +
                    "FROM devices\n" +
                    "WHERE user_id = @user_id AND revoked_at_utc IS NULL\n" +
                    "ORDER BY last_seen_utc DESC;";
                command.AddParam("@user_id", validation.UserId);

                await using (DbDataReader reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var deviceId = reader.GetString(0);
                        // Consent requires the scope to equal "outcome-diagnostics-v1" exactly and
                        // the capabilities to include "auto-sync-check-v1". A null in either
                        // column means no consent.
                        var hasAutoConsent =
                            !reader.IsDBNull(5) &&
                            string.Equals(reader.GetString(5), "outcome-diagnostics-v1", StringComparison.Ordinal) &&
                            !reader.IsDBNull(6) &&
                            CapabilitiesInclude(reader.GetString(6), "auto-sync-check-v1");

                        // In "diagnostic-auto" rounds, devices without that consent are left out
                        // entirely rather than shown as not reported.
                        if (round.Purpose == "diagnostic-auto" && !hasAutoConsent)
                        {
                            continue;
                        }

                        // `report` stays null when this device has not reported in this round.
                        round.Reports.TryGetValue(deviceId, out var report);
                        DateTimeOffset? participatedAtUtc;
                        // The participation time prefers this round's report time. It falls back
                        // to the `syncCheckParticipation` entry for the device id, which is not
                        // tied to the round, and otherwise is null.
                        if (report != null)
                        {
                            participatedAtUtc = report.ReportedAtUtc;
                        }
                        else if (syncCheckParticipation.TryGetValue(deviceId, out var participated))
                        {
                            participatedAtUtc = participated;
                        }
                        else
                        {
                            participatedAtUtc = null;
                        }

                        // `isServerAgent` is false for both null and 0. `isCurrentDevice` marks
                        // the row of the caller's own device.
                        devices.Add(new
                        {
                            deviceId,
                            name = reader.GetString(1),
                            platform = reader.GetString(2),
                            participatedAtUtc,
                            isServerAgent = !reader.IsDBNull(4) && reader.GetI64(4) != 0L,
                            isCurrentDevice = string.Equals(deviceId, validation.DeviceId, StringComparison.Ordinal),
                            reported = report != null,
                            reportedAtUtc = report?.ReportedAtUtc,
                            folders = report == null
                                ? Array.Empty<object>()
                                : report.Folders.Select(x => (object)new
                                {
                                    // Each stored folder is projected field by field into the
                                    // response, so devices without a report get an empty `folders`
                                    // array instead of null.
                                    folderId = x.FolderId,
                                    digest = x.Digest,
                                    fileCount = x.FileCount,
                                    totalBytes = x.TotalBytes,
                                    phase = x.Phase,
                                    subscriptionEnabled = x.SubscriptionEnabled,
                                    deep = x.Deep,
                                    busy = x.Busy,
                                    waitingForDonor = x.WaitingForDonor,
                                    waitingForDonorFiles = x.WaitingForDonorFiles,
                                    donorWaitHours = x.DonorWaitHours,
                                    computedAtUtc = x.ComputedAtUtc
                                }).ToArray()
                        });
                    }
                }
            }

            // `expired` is computed at response time with `>=`, so a round counts as expired from
            // the exact instant of `ExpiresAtUtc`.
            return Results.Json(new
            {
                roundId = round.Id,
                requestedByDeviceId = round.RequestedByDeviceId,
                requestedAtUtc = round.RequestedAtUtc,
                folderIds = round.FolderIds,
                deep = round.Deep,
                expiresAtUtc = round.ExpiresAtUtc,
                expired = DateTimeOffset.UtcNow >= round.ExpiresAtUtc,
                devices
            });
        }
    }
}
