namespace VellaTor.Core.Errors;

/// <summary>
/// Stable, typed reason-code constants for user-visible errors.
/// </summary>
public static class ReasonCode
{
    // --- Network ---
    public const string NetworkUnreachable = "NET_UNREACHABLE";
    /// <summary>
    /// C# compiles const string values into the assemblies that use them, so a changed literal
    /// reaches a caller only after that caller is rebuilt.
    /// </summary>
    public const string NetworkTimeout = "NET_TIMEOUT";
    public const string ServerUnavailable = "NET_SERVER_DOWN";
    public const string ConnectionReset = "NET_CONN_RESET";

    // --- Upload ---
    public const string UploadFileTooLarge = "UP_FILE_TOO_LARGE";
    public const string UploadQuotaExceeded = "UP_QUOTA_EXCEEDED";
    public const string UploadChunkFailed = "UP_CHUNK_FAILED";
    public const string UploadSessionExpired = "UP_SESSION_EXPIRED";
    public const string UploadAborted = "UP_ABORTED";

    // --- Upload lifecycle ---
    public const string UploadTtlExpired = "UP_TTL_EXPIRED";
    /// <summary>
    /// These lifecycle codes are separate values from the upload failure codes above:
    /// UP_TTL_EXPIRED and UP_SESSION_EXPIRED are different strings and must not be merged.
    /// </summary>
    public const string UploadConsumed = "UP_CONSUMED";

    // --- Download ---
    public const string DownloadNotFound = "DL_NOT_FOUND";
    public const string DownloadCorrupted = "DL_CORRUPTED";
    public const string DownloadDiskFull = "DL_DISK_FULL";
    public const string DownloadPermissionDenied = "DL_PERMISSION_DENIED";
    /// <summary>
    /// DL_TIMEOUT is a different code from NET_TIMEOUT, so callers matching on timeouts must check
    /// both if they mean either.
    /// </summary>
    public const string DownloadTimeout = "DL_TIMEOUT";

    // --- Sync / Queue ---
    public const string SyncConflict = "SYNC_CONFLICT";
    public const string SyncDeviceOffline = "SYNC_DEVICE_OFFLINE";
    public const string SyncFolderNotFound = "SYNC_FOLDER_NOT_FOUND";

    // Terminal delivery outcomes for shared-folder sync. These are kept distinct from
    // network retry codes: a deleted peer file and a two-sided edit conflict are outcomes
    // the recipient must resolve explicitly, not failures to retry blindly.
    public const string SyncFileDeleted = "SYNC_FILE_DELETED";
    public const string SyncVersionMismatch = "SYNC_VERSION_MISMATCH";

    // Transient: the shared file is held open by another app and could not be opened for
    // exclusive write on Windows. Retry shortly.
    public const string SyncFileLocked = "SYNC_FILE_LOCKED";

    // Terminal: a staged upload expired before its file transfer finished. The partial
    // relay blob is abandoned; nothing retries against it.
    public const string SyncStagedBlobExpired = "SYNC_STAGED_BLOB_EXPIRED";

    // Terminal on this device: the shared folder was removed locally while this transfer
    // was queued, so the relay file exists but nothing local will ever receive it.
    public const string SyncFolderRemoved = "SYNC_FOLDER_REMOVED";

    // Terminal per build recovery class: this device's shared root could not be opened or
    // written even though the folder is still subscribed. A prepared replica recovers on
    // its own once the root is reachable again; reaching this code means the build could
    // not prepare a filesystem replica for the folder, and the record needs user repair or
    // removal to ever leave the failed state.
    public const string SyncFolderIoUnavailable = "SYNC_FOLDER_IO_UNAVAILABLE";

    // --- Auth ---
    public const string AuthTokenExpired = "AUTH_TOKEN_EXPIRED";
    /// <summary>
    /// AUTH_TOKEN_EXPIRED and AUTH_TOKEN_INVALID are kept as separate values, so a handler for one
    /// does not catch the other.
    /// </summary>
    public const string AuthTokenInvalid = "AUTH_TOKEN_INVALID";
    public const string AuthDeviceRevoked = "AUTH_DEVICE_REVOKED";
    public const string AuthUnauthorized = "AUTH_UNAUTHORIZED";

    // --- Pair Invites ---
    public const string InviteExpired = "INVITE_EXPIRED";
    public const string InviteConsumed = "INVITE_CONSUMED";
    public const string InviteInvalidSecret = "INVITE_INVALID_SECRET";
    public const string InviteRevoked = "INVITE_REVOKED";
    public const string InviteRateLimited = "INVITE_RATE_LIMITED";
    public const string InviteNotFound = "INVITE_NOT_FOUND";

    // --- General ---
    public const string Cancelled = "CANCELLED";
    /// <summary>
    /// The general codes have no group prefix, unlike every other group. UNKNOWN and INTERNAL_ERROR
    /// are separate values.
    /// </summary>
    public const string InternalError = "INTERNAL_ERROR";
    public const string Unknown = "UNKNOWN";
}
