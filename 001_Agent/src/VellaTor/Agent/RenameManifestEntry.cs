namespace VellaTor.Agent;

/// <summary>
/// A rename the relay recorded (a rename-resolution record: the old path with the path it moved
/// to), as the rename convergence reads it: source, destination, version, the plaintext content
/// identity and, in a keyed folder, the relay's keyed hash.
/// </summary>
internal sealed record RenameManifestEntry(
    string SourceRelativePath,
    string DestinationRelativePath,
    int Version,
    string ContentHash,
    string? KeyedContentHash)
{
    /// <summary>
    /// The entries one relay record contributes: one for a record that names the path it was
    /// renamed to, none for any other record.
    /// </summary>
    internal static IEnumerable<RenameManifestEntry> FromRelayRecord(ServerFileRecord record, string? keyedContentHash)
    {
        if (string.IsNullOrWhiteSpace(record.RenamedToRelativePath)
            || string.Equals(record.RenamedToRelativePath, record.RelativePath, StringComparison.Ordinal))
            yield break;
        yield return new RenameManifestEntry(
            record.RelativePath,
            record.RenamedToRelativePath,
            record.Version,
            KeyedContentIdentity.FromRelay(string.IsNullOrWhiteSpace(record.LogicalContentHash) ? record.ContentHash : record.LogicalContentHash),
            keyedContentHash);
    }
}
