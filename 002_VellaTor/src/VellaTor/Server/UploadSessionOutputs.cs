namespace VellaTor.Server;

/// <summary>
/// The blobs an upload operation's finalization recorded (its delete index): the session that
/// recorded them and the final and, for a delta upload, delta blob names.
/// </summary>
internal sealed record UploadSessionOutputs(string SessionId, IReadOnlyList<string> BlobNames);
