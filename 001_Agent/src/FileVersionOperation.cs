/// <summary>
/// Values of <see cref="ServerFileRecord.Operation" />, the relay's change operation that produced
/// a file version (the relay's upsert, 0, is an ordinary content version).
/// </summary>
internal static class FileVersionOperation
{
    /// <summary>An ordinary content version: not a delete, rename or restore record.</summary>
    internal const int Normal = 0;
}
