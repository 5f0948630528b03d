namespace VellaTor.Core.Storage;

/// <summary>
/// Optional staged-blob capability for TB-GV1.2 resumable shared-folder file uploads.
/// Relay probes this as its fail-closed file-sync capability and never requires it for
/// clipboard or ordinary whole-blob transfers.
/// </summary>
public interface IStagedBlobStorage : IBlobStorage
{
    /// <summary>
    /// Returns the session id that the upload, commit and abort calls take for this same blob name.
    /// </summary>
    Task<string> BeginStagedWriteAsync(
        string blobName,
        CancellationToken cancellationToken = default);

    Task<string> UploadStagedWriteAsync(
        string blobName,
        string sessionId,
        Stream content,
        CancellationToken cancellationToken = default);

    Task CommitStagedWriteAsync(
        string blobName,
        string sessionId,
        string commitToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Needs no commit token, so a session can be abandoned before any upload has returned one.
    /// </summary>
    Task AbortStagedWriteAsync(
        string blobName,
        string sessionId,
        CancellationToken cancellationToken = default);
}
