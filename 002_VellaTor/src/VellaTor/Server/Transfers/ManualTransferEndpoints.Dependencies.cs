namespace VellaTor.Server.Transfers;

using System.Data.Common;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Data;
using VellaTor.Core.Push;
using VellaTor.Core.Storage;

internal static partial class ManualTransferEndpoints
{
    /// <summary>
    /// Resolves the bearer session of a request against the metadata database. Exactly one side is
    /// set: the session when the caller is signed in, otherwise the response to send back.
    /// </summary>
    internal delegate Task<BearerSessionAccess> RequireBearerSessionAsyncHandler(HttpRequest request, string dbPath);

    /// <summary>Reads the manual transfer row under the reader's current position.</summary>
    internal delegate ManualTransferRow ReadManualTransferRowHandler(DbDataReader reader);

    /// <summary>The retryable refusal sent when the relay-wide staged-bytes cap is full.</summary>
    internal delegate IResult GlobalStagedCapBackpressureHandler(long requestedBytes);

    /// <summary>The refusal sent when an upload would take the sender over its relay quota.</summary>
    internal delegate IResult BuildRelayQuotaExceededResponseHandler(long relayQuotaBytes, long stagedBytes, long requestedBytes, long recoveredBytes, int recoveredItems);

    internal delegate Task<UserRecord?> GetUserByIdAsyncHandler(string dbPath, string userId);
    internal delegate long GetEffectiveQuotaBytesHandler(UserRecord? user, long relayWideStagedCapBytes);
    internal delegate bool IsMonetizationEnabledHandler(UserRecord? user);

    /// <summary>Committed payload bytes of one user (the sync files it owns on the relay).</summary>
    internal delegate long GetUserQuotaBytesHandler(string dbPath, string userId);

    /// <summary>Bytes held by one user's share links.</summary>
    internal delegate long GetUserShareLinkBytesHandler(string dbPath, string userId);

    /// <summary>Committed payload bytes of the whole relay.</summary>
    internal delegate long GetGlobalCommittedPayloadBytesHandler(string dbPath);

    /// <summary>The account storage a user has left (plan quota minus what it uses).</summary>
    internal delegate long GetRemainingStorageBytesHandler(string dbPath, string userId);

    /// <summary>
    /// Streams an upload into a temp file under the storage root, stopping at
    /// <c>maxBytes</c>, and reports where it went, its length and its SHA-256.
    /// </summary>
    internal delegate Task<TempUploadFile> StreamUploadToTempFileAsyncHandler(string storageRoot, Stream source, long maxBytes, CancellationToken cancellationToken);

    /// <summary>Opens a temp file for reading; the file is deleted when the stream closes.</summary>
    internal delegate Stream OpenTempFileForReadAndDeleteOnCloseHandler(string path);

    /// <summary>An upload written to a temp file: its path, length and hex SHA-256.</summary>
    internal sealed record TempUploadFile(string Path, long SizeBytes, string ContentHash);

    /// <summary>
    /// One live device of the caller's account as a manual transfer receiver; batch support
    /// counts only while its capability announcement is fresh.
    /// </summary>
    internal sealed record ManualTransferReceiverDevice(string Id, bool ManualTransferBatchSupported);

    /// <summary>
    /// The outcome of <see cref="RequireBearerSessionAsyncHandler"/>. Deconstructs as
    /// <c>var (session, failure) = ...</c>.
    /// </summary>
    internal sealed record BearerSessionAccess(AuthAccessValidation? Session, IResult? Failure)
    {
        /// <summary>The refusal to return, under the name the batch lifecycle routes read.</summary>
        public IResult? Response => Failure;

        /// <summary>The signed-in session; read only after <see cref="Failure"/> was found null.</summary>
        public AuthAccessValidation Value => Session ?? throw new InvalidOperationException("No bearer session: the request was refused.");
    }

    /// <summary>
    /// What the manual transfer routes need from the server's start: its state and the auth and
    /// row helpers, passed in so the route classes hold no global state of their own.
    /// </summary>
    internal sealed record Dependencies(
        ServerOptions options,
        string metadataDbPath,
        IBlobStorage stagedBlobStorage,
        IPushSender pushSender,
        bool transfersToContactsEnabled,
        RequireBearerSessionAsyncHandler RequireBearerSessionAsync,
        ReadManualTransferRowHandler ReadManualTransferRow,
        string storageRoot,
        bool manualTransferBatchV2Enabled,
        QuotaReservationLedger uploadQuotaLedger,
        StagedCapReservationLedger stagedCapLedger,
        UploadScratchReservationFactory uploadScratchReservationFactory,
        GetUserByIdAsyncHandler GetUserByIdAsync,
        GetEffectiveQuotaBytesHandler GetEffectiveQuotaBytes,
        IsMonetizationEnabledHandler IsMonetizationEnabled,
        GetUserQuotaBytesHandler UserQuotaBytes,
        GetUserShareLinkBytesHandler UserShareLinkBytes,
        GetGlobalCommittedPayloadBytesHandler GlobalCommittedPayloadBytes,
        GetRemainingStorageBytesHandler GetRemainingStorageBytes,
        BuildRelayQuotaExceededResponseHandler BuildRelayQuotaExceededResponse,
        GlobalStagedCapBackpressureHandler GlobalStagedCapBackpressure,
        StreamUploadToTempFileAsyncHandler StreamUploadToTempFileAsync,
        OpenTempFileForReadAndDeleteOnCloseHandler OpenTempFileForReadAndDeleteOnClose,
        DurableUploadReservationStore? durableUploadReservationStore = null,
        LifecycleLedgerService? lifecycleLedger = null)
    {
        // The byte counters are read both inline and from the reservation ledgers' async
        // callbacks; the async forms run the same read off the request thread.
        public long GetUserQuotaBytes(string dbPath, string userId) => UserQuotaBytes(dbPath, userId);

        public Task<long> GetUserQuotaBytes(string dbPath, string userId, CancellationToken cancellationToken) =>
            Task.Run(() => UserQuotaBytes(dbPath, userId), cancellationToken);

        public long GetUserShareLinkBytes(string dbPath, string userId) => UserShareLinkBytes(dbPath, userId);

        public Task<long> GetUserShareLinkBytes(string dbPath, string userId, CancellationToken cancellationToken) =>
            Task.Run(() => UserShareLinkBytes(dbPath, userId), cancellationToken);

        public long GetGlobalCommittedPayloadBytes(string dbPath) => GlobalCommittedPayloadBytes(dbPath);

        public Task<long> GetGlobalCommittedPayloadBytes(string dbPath, CancellationToken cancellationToken) =>
            Task.Run(() => GlobalCommittedPayloadBytes(dbPath), cancellationToken);

        /// <summary>
        /// Looks up a live (not revoked) device of the user. Batch support counts only while the
        /// device's capability announcement is current (<see cref="ManualTransferBatchEndpoints.HasCurrentCapabilityAsync"/>).
        /// </summary>
        public async Task<ManualTransferReceiverDevice?> ResolveUserDeviceAsync(
            string metadataDbPath, string userId, string deviceId, DateTimeOffset nowUtc, CancellationToken cancellationToken)
        {
            await using var connection = ServerDb.Create(metadataDbPath);
            await connection.OpenAsync(cancellationToken);
            await using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    SELECT COUNT(*) FROM devices
                    WHERE id = @device AND user_id = @user AND revoked_at_utc IS NULL;
                    """;
                command.AddParam("@device", deviceId);
                command.AddParam("@user", userId);
                if (Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken)) != 1) return null;
            }
            var supported = await ManualTransferBatchEndpoints.HasCurrentCapabilityAsync(
                connection, userId, deviceId, cancellationToken);
            return new ManualTransferReceiverDevice(deviceId, supported);
        }
    }
}
