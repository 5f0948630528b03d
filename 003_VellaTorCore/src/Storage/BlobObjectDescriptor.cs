/*
 * Immutable description of one stored blob: name, size, modification time and a length-known flag.
 */
namespace VellaTor.Core.Storage;

public sealed record BlobObjectDescriptor(
    string BlobName,
    long LengthBytes,
    DateTimeOffset LastModifiedUtc,
    bool LengthKnown = true);
