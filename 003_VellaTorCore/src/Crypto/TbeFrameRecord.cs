namespace VellaTor.Core.Crypto;

/// <summary>
/// Per-frame TBE0 manifest record: `{ Nonce, Tag, IsLast,
/// Length, PlaintextSha256 }`.
/// </summary>
/// <param name="Nonce">Per-frame nonce.</param>
/// <param name="Tag">Authentication tag.</param>
/// <param name="IsLast">True when this is the final frame in the stream.</param>
/// <param name="Length">Plaintext byte count for this frame.</param>
/// <param name="PlaintextSha256">SHA-256 of this frame's plaintext.</param>
public sealed record TbeFrameRecord(
    byte[] Nonce,
    byte[] Tag,
    bool IsLast,
    int Length,
    byte[] PlaintextSha256);
