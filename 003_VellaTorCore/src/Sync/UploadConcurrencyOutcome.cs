namespace VellaTor.Core.Sync;

/// <summary>
/// Accept is 0, so default(UploadConcurrencyOutcome) accepts the upload.
/// </summary>
public enum UploadConcurrencyOutcome
{
    Accept,
    ConflictConcurrentEdit,
    /// <summary>Name the upload handlers use for <see cref="ConflictConcurrentEdit"/>.</summary>
    Conflict = ConflictConcurrentEdit,
}
