namespace VellaTor.Core.Folders;

/// <summary>A folder this device syncs, and the local path it is mapped to.</summary>
public sealed record MappedFolder(string FolderId, string LocalPath, string DisplayName);
