// Stands in for FastRsyncNet (no registry here serves it): a basis file's signature as read back.
using FastRsync.Hash;

namespace FastRsync.Signature;

/// <summary>
/// The blocks of a basis file in order. Every block is <see cref="ChunkSize"/> long except
/// possibly the last.
/// </summary>
public sealed record FileSignature(IHashAlgorithm HashAlgorithm, IRollingChecksum RollingChecksum, int ChunkSize,
    IReadOnlyList<ChunkSignature> Chunks);
