namespace VellaTor.Agent;

/// <summary>
/// The most bytes a download body may carry on the wire, and whether that limit was computed for
/// an encrypted (TBE1-framed) body rather than plaintext.
/// </summary>
internal readonly record struct DownloadWireLimit(long MaximumWireLength, bool IsEncrypted);
