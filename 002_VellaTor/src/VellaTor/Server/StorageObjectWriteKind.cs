namespace VellaTor.Server;

/// <summary>
/// The kind of storage object write whose first transaction just committed: a V3 object becoming
/// a non-V3 (published) object, or a V3 object being fenced.
/// </summary>
internal enum StorageObjectWriteKind
{
    Publish,
    Fence
}
