/*
 * Aggregate totals for a set of blobs, holding the object count and their summed byte size.
 */
namespace VellaTor.Core.Storage;

public sealed record BlobStorageStats(
    int ObjectCount,
    long TotalBytes);
