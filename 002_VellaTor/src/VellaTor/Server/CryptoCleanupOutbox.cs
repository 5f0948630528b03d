/// <summary>
/// Declares state and outcome enums for acknowledgements, upload sessions, staged operations,
/// change records and durable cleanup, reservation and finalization. The four enums before the
/// namespace block sit in the global namespace, and the rest sit in VellaTor.Server.
/// </summary>
internal enum AckResult { NotFound, Acked, AlreadyAcked, Expired }

internal enum UploadSessionState { Open, Completed, Aborted }

internal enum UploadOperationState { Staged, Acked, Expired, Failed }

/// <summary>
/// Members take the values 0 to 6 in declaration order, so reordering them changes what any cast or
/// stored integer maps to.
/// </summary>
internal enum ChangeOperationType { Upsert, Delete, Rename, Restore, DeletePrefix, RenameResolution, RenameHint }

namespace VellaTor.Server
{
    /// <summary>
    /// Unknown is first and so is the default value; an uninitialized liveness reads as Unknown,
    /// not Live.
    /// </summary>
    public enum DurableWriterProcessLiveness
    {
        Unknown,
        Live,
        ProvenDeadOnSameHost
    }

    /// <summary>
    /// Shares several member names with the other durable disposition enums, but each is a distinct
    /// type, so values can't be compared across them without casts.
    /// </summary>
    public enum DurableUploadCleanupDisposition
    {
        Begun,
        ActiveWriters,
        InProgress,
        CleanupPending,
        Released,
        Missing,
        AlreadyClean,
        AlreadyCompleted,
        AlreadyInProgress,
        CleanupFailed,
        Deleted,
        HoldBusy,
        Started,
        WriterBusy,
        Acquired,
        AlreadyCleaned,
        NotCleanable,
        VanishedOrReleased
    }

    public enum DurableNamedPayloadBlobCleanupDisposition
    {
        Begun,
        ActiveWriters,
        InProgress,
        CleanupPending,
        Released,
        Missing,
        AlreadyCleanupPending,
        Unreferenced,
        AlreadyCleaned,
        AlreadyReleased,
        CleanupStarted
    }

    public enum DurableUploadReservationDisposition
    {
        Granted,
        Replay,
        InProgress,
        CleanupPending,
        Released,
        Conflict,
        UserQuotaExceeded,
        GlobalCapExceeded,
        Existing,
        Reserved,
        Resumed
    }

    public enum DurableUploadFinalizationDisposition
    {
        Begun,
        ActiveWriters,
        GlobalCapExceeded,
        InProgress,
        CleanupPending,
        Released,
        Missing
    }
}
