/*
 * Exception types for losing upload-head races and for running out of commit connection pins.
 * UploadHeadCollisionException tells callers which kind of collision occurred.
 * UploadHeadCollisionRollbackException reports a collision whose rollback also failed and keeps
 * both errors.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Npgsql;
using VellaTor.Core.Data;

namespace VellaTor.Server;

internal sealed class UploadHeadCollisionException : InvalidOperationException
{
    /// <summary>Generic marker for ambiguous vendor 23xxx conflicts with an atomic rollback.</summary>
    public static readonly UploadHeadCollisionException AmbiguousUniqueConflict =
        new("file_records_head_cas_lost");

    /// <summary>False for upload CAS collisions; true for directory lifecycle collisions.</summary>
    public bool MutationBarrierCollision { get; }

    /// <summary>False for ordinary losers; true when PostgreSQL reported deferred DLCK enforcement.</summary>
    public bool RequiresRelativePathRedirectProbe =>
        string.Equals(
            Message,
            ServerDb.PostgresRelativePathMutationBarrierProtocolViolation,
            StringComparison.Ordinal);

    /// <summary>
    /// mutationBarrierCollision defaults to false, which is the upload-collision case.
    /// </summary>
    public UploadHeadCollisionException(
        string message,
        bool mutationBarrierCollision = false)
        : base(message)
    {
        MutationBarrierCollision = mutationBarrierCollision;
    }
}

internal sealed class UploadHeadCollisionRollbackException : InvalidOperationException
{
    /// <summary>
    /// The message joins both messages. The collision becomes the inner exception as well as the
    /// Collision property, while the rollback failure is kept only in RollbackFailure.
    /// </summary>
    public UploadHeadCollisionRollbackException(UploadHeadCollisionException collision, Exception rollback)
        : base(
            "The upload conflicted and the database transaction did not roll back cleanly: "
            + collision.Message + " (" + rollback.Message + ").",
            collision)
    {
        Collision = collision;
        RollbackFailure = rollback;
    }

    public UploadHeadCollisionException Collision { get; }

    public Exception RollbackFailure { get; }
}

/// <summary>
/// A plain exception with the three usual constructors and no extra state.
/// </summary>
internal sealed class FileRecordCommitConnectionPinExhaustedException : Exception
{
    public FileRecordCommitConnectionPinExhaustedException() { }
    public FileRecordCommitConnectionPinExhaustedException(string message) : base(message) { }
    public FileRecordCommitConnectionPinExhaustedException(string message, Exception inner) : base(message, inner) { }
}
