/*
 * Small nested classes hold the state for database, blob-storage and push work. Callers set their
 * fields before calling the methods that use them. The folder scopes bind a folder id as
 * @folder_id and run SQL on a caller's open connection and transaction; the purge scope also
 * gathers the non-blank string columns of query rows into a shared set of blob names. The probe
 * scope tears down a storage probe by disposing its writer, reserving cleanup, deleting and
 * re-checking the object, and reports success only when the checks and the verified cleanup both
 * hold. Quota relief loads staged blobs as deletion candidates and deletes chosen blobs under a
 * lifecycle lease, while the push scope sends a device-added notice to a user's other devices.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.RateLimiting;
using FastRsync.Core;
using FastRsync.Delta;
using FastRsync.Hash;
using FastRsync.Signature;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Npgsql;
using Serilog;
using VellaTor.Core.Accounts;
using VellaTor.Core.Contact;
using VellaTor.Core.Data;
using VellaTor.Core.Push;
using VellaTor.Core.Storage;
using VellaTor.Server;
using VellaTor.Core.Diagnostics;

internal partial class Program
{
    private sealed class FolderParamScope
    {
        public string folderId = null!;

        internal void AddFolderParam(System.Data.Common.DbCommand c)
        {
            c.AddParam("@folder_id", folderId);
        }
    }

    private sealed class FolderCommandScope
    {
        public System.Data.Common.DbConnection conn = null!;
        public System.Data.Common.DbTransaction tx = null!;
        public FolderParamScope folder = null!;

        internal async Task ExecuteAsync(string sql)
        {
            var command = conn.CreateCommand();
            // Assigning the caller's transaction keeps the statement inside it, so it commits or
            // rolls back with the rest of the folder work.
            command.Transaction = tx;
            command.CommandText = sql;
            command.AddParam("@folder_id", folder.folderId);
            await command.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// One connection, transaction and folder id serve both the reads that collect blob names and
    /// the statements that remove rows, so both see the same transactional state; blobsToDelete
    /// comes from the caller and grows across calls.
    /// </summary>
    private sealed class FolderPurgeScope
    {
        public System.Data.Common.DbConnection conn = null!;
        public System.Data.Common.DbTransaction tx = null!;
        public string folderId = null!;
        public HashSet<string> blobsToDelete = null!;

        /// <summary>
        /// Reads each column of each returned row as a string and adds it unless it is NULL or
        /// blank; a row that selects two name columns adds up to two names, and repeated names
        /// collapse in the HashSet.
        /// </summary>
        internal async Task CollectBlobNamesAsync(string sql)
        {
            await using var command = conn.CreateCommand();
            command.Transaction = tx;
            command.CommandText = sql;
            command.AddParam("@folder_id", folderId);
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // NULL is checked before GetString, so a name column left empty by an outer
                    // join adds nothing.
                    if (reader.IsDBNull(i))
                    {
                        continue;
                    }
                    var blobName = reader.GetString(i);
                    if (!string.IsNullOrWhiteSpace(blobName))
                    {
                        blobsToDelete.Add(blobName);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the affected-row count, so the caller can tally rows removed per statement.
        /// </summary>
        internal async Task<int> ExecuteAsync(string sql)
        {
            await using var command = conn.CreateCommand();
            command.Transaction = tx;
            command.CommandText = sql;
            command.AddParam("@folder_id", folderId);
            return await command.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Carries the state of one probe against blob storage: the blob name and payload, the writer
    /// lease, the reservation store that guards cleanup, a stopwatch, the check flags and the
    /// accumulated failure text.
    /// </summary>
    private sealed class DeepProbeScope
    {
        public string dbPath = null!;
        public string blobName = null!;
        public DurableUploadWriterLease writer = null!;
        public DurableUploadReservationStore reservationStore = null!;
        public IBlobStorage blobStorage = null!;
        public bool cleanupVerified;
        public string failureMessage = null!;
        public Stopwatch stopwatch = null!;
        public bool checksPassed;
        public byte[] payload = null!;

        /// <summary>
        /// Reports zero as the first usage value and the storage usage read from dbPath as the
        /// second; the connection, transaction and token are accepted but not used.
        /// </summary>
        internal Task<DurableUploadCommittedUsage> ReadCommittedUsage(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction, CancellationToken cancellationToken)
        {
            return Task.FromResult(new DurableUploadCommittedUsage(0L, ReadStorageUsage(dbPath)));
        }

        /// <summary>
        /// The comparison is ordinal, so a listed object counts as another blob unless its name
        /// matches the probe blob exactly, including case.
        /// </summary>
        internal bool IsOtherBlob(BlobObjectDescriptor x)
        {
            return !x.BlobName.Equals(blobName, StringComparison.Ordinal);
        }

        internal async Task<BlobStorageDeepProbeResult> FinishAsync(bool success)
        {
            // The writer lease is disposed before any cleanup step and outside the try, so an
            // exception here is not folded into the failure message.
            await writer.DisposeAsync();
            try
            {
                var disposition = await reservationStore.TryBeginNamedPayloadBlobCleanupAsync(blobName, default);
                // Deletion proceeds only when the store reports cleanup as started or pending; any
                // other disposition leaves the blob reserved and is named in the failure message.
                if (disposition is DurableNamedPayloadBlobCleanupDisposition.CleanupStarted or DurableNamedPayloadBlobCleanupDisposition.CleanupPending)
                {
                    await blobStorage.DeleteIfExistsAsync(blobName, default);
                    // Existence is re-checked after the delete, and the reservation is released
                    // only when the object is confirmed gone, so an unverified delete keeps its
                    // reservation.
                    cleanupVerified = !await blobStorage.ExistsAsync(blobName, default);
                    if (cleanupVerified)
                    {
                        await reservationStore.ReleaseNamedPayloadBlobAfterVerifiedCleanupAsync(blobName, default);
                    }
                    else
                    {
                        failureMessage += "; probe object still exists after cleanup.";
                    }
                }
                else
                {
                    failureMessage = $"{failureMessage}; cleanup remains reserved ({disposition}).";
                }
            }
            catch (Exception ex)
            {
                // An exception from any cleanup step becomes part of the failure text instead of
                // propagating, and cleanupVerified keeps whatever value it last had.
                failureMessage = $"{failureMessage}; cleanup could not be verified ({ex.GetType().Name}: {ex.Message}).";
            }
            stopwatch.Stop();
            // All three flags must hold: with success and checksPassed true but cleanupVerified
            // false, the result is Failed, carrying the payload length, elapsed time and
            // accumulated message.
            return success && checksPassed && cleanupVerified
                ? BlobStorageDeepProbeResult.Success(blobName, payload.Length, stopwatch.ElapsedMilliseconds)
                : BlobStorageDeepProbeResult.Failed(blobName, payload.Length, stopwatch.ElapsedMilliseconds, failureMessage, false, false);
        }
    }

    /// <summary>
    /// Holds the connection, the candidate list filled by LoadCandidatesAsync and the blob list
    /// consumed by DeleteBlobsAsync, used to free relay quota.
    /// </summary>
    private sealed class QuotaReliefScope
    {
        public System.Data.Common.DbConnection connection = null!;
        public string? preferredUserId;
        public HashSet<string> protectedBlobNames = null!;
        public List<(string Id, string StoredFileName, long SizeBytes, DateTimeOffset StagedAtUtc, bool IsRelief, string? UserId)> candidates = null!;
        public List<string> blobsToDelete = null!;
        public string dbPath = null!;
        public IBlobStorage blobStorage = null!;

        internal async Task LoadCandidatesAsync(bool onlyPreferredUser)
        {
            var command = connection.CreateCommand();
            // Both queries select staged blobs that no sync package item references, oldest first
            // and capped at 2048 rows; the first also restricts to preferredUserId. The left join
            // yields a NULL relative_path when no file record shares the id.
            command.CommandText = onlyPreferredUser
                ? "SELECT s.id, s.stored_file_name, s.size_bytes, s.staged_at_utc, s.user_id, f.relative_path\nFROM staged_blobs s\nLEFT JOIN file_records f ON f.id = s.id\nWHERE s.status = 'staged' AND s.user_id = @preferredUserId\n  AND NOT EXISTS (SELECT 1 FROM sync_package_items spi WHERE spi.record_id = s.id)\nORDER BY s.staged_at_utc ASC\nLIMIT 2048;"
                : "SELECT s.id, s.stored_file_name, s.size_bytes, s.staged_at_utc, s.user_id, f.relative_path\nFROM staged_blobs s\nLEFT JOIN file_records f ON f.id = s.id\nWHERE s.status = 'staged'\n  AND NOT EXISTS (SELECT 1 FROM sync_package_items spi WHERE spi.record_id = s.id)\nORDER BY s.staged_at_utc ASC\nLIMIT 2048;";
            if (onlyPreferredUser)
            {
                command.AddParam("@preferredUserId", preferredUserId);
            }
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var id = reader.GetString(0);
                var storedFileName = reader.GetString(1);
                var relativePath = reader.IsDBNull(5) ? null : reader.GetString(5);
                var isRelief = relativePath != null && IsInternalRelayToolRelativePath(relativePath);
                // A protected blob name is skipped unless its record path is an internal relay
                // tool path; such relief entries are added even when protected.
                if (!protectedBlobNames.Contains(storedFileName) || isRelief)
                {
                    // staged_at_utc is stored as text and parsed here, and user_id may be NULL.
                    candidates.Add((id, storedFileName, reader.GetI64(2), DateTimeOffset.Parse(reader.GetString(3)), isRelief, reader.IsDBNull(4) ? null : reader.GetString(4)));
                }
            }
        }

        /// <summary>
        /// Ordinal match of a candidate's user id against preferredUserId; a null user id matches a
        /// null preferredUserId.
        /// </summary>
        internal bool IsPreferredUser((string Id, string StoredFileName, long SizeBytes, DateTimeOffset StagedAtUtc, bool IsRelief, string? UserId) x)
        {
            return string.Equals(x.UserId, preferredUserId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Picks relief candidates owned by anyone other than the preferred user.
        /// </summary>
        internal bool IsOtherUserReliefCandidate((string Id, string StoredFileName, long SizeBytes, DateTimeOffset StagedAtUtc, bool IsRelief, string? UserId) x)
        {
            return x.IsRelief && !string.Equals(x.UserId, preferredUserId, StringComparison.Ordinal);
        }

        internal async Task DeleteBlobsAsync()
        {
            // Each blob is deleted under its own lifecycle lease, and only if the package store
            // still allows deletion once the lease is held; a failure is reported to telemetry and
            // the loop moves on to the next blob.
            foreach (var storedFileName in blobsToDelete)
            {
                try
                {
                    using (await PackageObjectStore.AcquireLifecycleLeaseAsync(storedFileName, default))
                    {
                        if (await PackageObjectStore.CanDeleteStoredBlobAsync(dbPath, storedFileName))
                        {
                            await DeleteBlobWithRetriesAsync(blobStorage, storedFileName, 3);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Telemetry.CaptureNotice($"Relay quota-relief blob delete failed for {storedFileName}: {ex.GetType().Name}: {ex.Message}", "relay-capacity", new[] { "relay-quota-relief-delete-failed" });
                }
            }
        }
    }

    /// <summary>
    /// Bundles the metadata database path, the monetization rule, the logger and the push sender
    /// shared by server handlers.
    /// </summary>
    private sealed class ServerServicesScope
    {
        public string metadataDbPath = null!;
        public Func<bool, bool> isMonetizationEnabledForAccount = null!;
        public Microsoft.Extensions.Logging.ILogger logger = null!;
        public IPushSender pushSender = null!;

        /// <summary>
        /// Monetization is off when the user is not found; otherwise the account's
        /// MonetizationEligible flag decides through the injected rule.
        /// </summary>
        internal async Task<bool> IsMonetizationEnabledAsync(string ownerUserId)
        {
            var user = await GetUserAsync(metadataDbPath, ownerUserId);
            return user is not null && isMonetizationEnabledForAccount(user.MonetizationEligible);
        }

        internal void LogEmailVerify(string line)
        {
            logger.LogInformation("Email verify: {Line}", line);
        }

        /// <summary>
        /// Picks the LogWarning overload by whether an exception is present, so an exception is
        /// attached only when one exists.
        /// </summary>
        internal void LogSecurityEmailWarning(Exception? ex, string message)
        {
            if (ex == null)
            {
                logger.LogWarning("{SecurityEmailWarning}", message);
                return;
            }
            logger.LogWarning(ex, "{SecurityEmailWarning}", message);
        }
    }

    private sealed class DeviceParamScope
    {
        public string deviceId = null!;

        internal void AddDeviceParam(System.Data.Common.DbCommand c)
        {
            c.AddParam("@device_id", deviceId);
        }
    }

    private sealed class DeviceAddedPushScope
    {
        public string notifyUserId = null!;
        public string addedDeviceId = null!;
        public string addedDeviceName = null!;
        public ServerServicesScope services = null!;

        /// <summary>
        /// Sends one high-priority push to each of the user's other devices. A failure for one
        /// recipient is logged and reported, and the loop continues; a failure while loading
        /// recipients is caught by the outer handler.
        /// </summary>
        internal async Task NotifyDeviceAddedAsync()
        {
            try
            {
                var recipientDeviceIds = await LoadOtherDeviceIdsAsync(services.metadataDbPath, notifyUserId, addedDeviceId);
                foreach (var recipientDeviceId in recipientDeviceIds)
                {
                    try
                    {
                        // The event id is the added device's id, so every notice about the same
                        // device carries the same id.
                        var message = new PushMessage(
                            PushPriority.High,
                            null,
                            new Dictionary<string, string>
                            {
                                ["event_type"] = "device_added",
                                ["event_id"] = addedDeviceId,
                                ["title"] = "New device connected",
                                ["body"] = addedDeviceName + " was added to your account",
                                ["device_id"] = addedDeviceId,
                                ["device_name"] = addedDeviceName,
                            },
                            true);
                        await services.pushSender.SendAsync(recipientDeviceId, message, default);
                    }
                    catch (Exception ex)
                    {
                        services.logger.LogError(ex, "Push: failed to notify device={DeviceId} about device_added", recipientDeviceId);
                        Telemetry.CaptureError("Push notify failed for device_added recipient=" + recipientDeviceId, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                services.logger.LogError(ex, "Push: device_added batch failed for device={DeviceId}", addedDeviceId);
                Telemetry.CaptureError("Push device_added batch failed for addedDevice=" + addedDeviceId, ex);
            }
        }
    }
}
