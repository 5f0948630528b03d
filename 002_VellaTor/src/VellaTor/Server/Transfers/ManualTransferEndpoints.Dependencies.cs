namespace VellaTor.Server.Transfers;

using System.Data.Common;
using Microsoft.AspNetCore.Http;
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

    /// <summary>
    /// The outcome of <see cref="RequireBearerSessionAsyncHandler"/>. Deconstructs as
    /// <c>var (session, failure) = ...</c>.
    /// </summary>
    internal sealed record BearerSessionAccess(AuthAccessValidation? Session, IResult? Failure)
    {
        /// <summary>The refusal to return, under the name the batch lifecycle routes read.</summary>
        public IResult? Response => Failure;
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
        ReadManualTransferRowHandler ReadManualTransferRow);
}
