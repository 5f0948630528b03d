namespace VellaTor.Agent;

/// <summary>A count of files and their total bytes that belong to the folder's syncable content.</summary>
internal readonly record struct SyncableInventory(int FileCount, long TotalBytes);
