using System.Data.Common;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace VellaTor.Server;

/// <summary>
/// Sorts an upload-path failure into the transient kinds a handler answers with a retryable
/// status: the metadata database refusing a write because it is busy (SQLite busy/locked,
/// PostgreSQL serialization failure, deadlock or lock timeout) and relay blob storage being out of
/// reach (I/O, network or timeout failures from the storage backend). Everything else is not
/// transient.
/// </summary>
public static class UploadFailureClassifier
{
    public static UploadFailureKind Classify(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                case SqliteException sqlite
                    when sqlite.SqliteErrorCode is SQLitePCL.raw.SQLITE_BUSY or SQLitePCL.raw.SQLITE_LOCKED:
                    return UploadFailureKind.MetadataWriteBusy;
                case PostgresException postgres
                    when postgres.SqlState is PostgresErrorCodes.SerializationFailure
                        or PostgresErrorCodes.DeadlockDetected
                        or PostgresErrorCodes.LockNotAvailable:
                    return UploadFailureKind.MetadataWriteBusy;
                case DbException:
                    // Any other database failure is not a storage outage, and not retried here.
                    return UploadFailureKind.NotTransient;
                case FileNotFoundException or DirectoryNotFoundException:
                    return UploadFailureKind.NotTransient;
                case IOException or HttpRequestException or SocketException or TimeoutException
                    or UnauthorizedAccessException:
                    return UploadFailureKind.BlobStorageUnavailable;
            }
        }

        return UploadFailureKind.NotTransient;
    }
}
