namespace VellaTor.Agent;

/// <summary>
/// What a download body is known to be: detected from its first bytes (TBE1 framing or
/// plaintext), or plaintext whatever its first bytes look like.
/// </summary>
internal enum DownloadPayloadRepresentation
{
    AutoDetect,
    Plaintext
}
