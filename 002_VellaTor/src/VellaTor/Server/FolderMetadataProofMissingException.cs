namespace VellaTor.Server;

/// <summary>
/// Thrown by a folder deletion under its write lease when the folder's live state no longer
/// matches the impact the deletion measured (a member, device, invitation or transfer changed in
/// between); the deletion rolls nothing and re-plans from the database.
/// </summary>
internal sealed class FolderMetadataProofMissingException(string folderId)
    : InvalidOperationException($"The deletion impact of folder {folderId} no longer matches its live state.")
{
    public string FolderId { get; } = folderId;
}
