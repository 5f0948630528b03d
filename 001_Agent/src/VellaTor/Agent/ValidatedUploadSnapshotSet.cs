namespace VellaTor.Agent;

/// <summary>
/// The extra sealed snapshots one upload mints besides its source (a delta built for it): each is
/// validated like the source and held until the upload ends, when the set disposes them all.
/// </summary>
internal sealed class ValidatedUploadSnapshotSet : IDisposable
{
    private readonly List<ValidatedUploadSnapshot> _snapshots = [];

    /// <summary>
    /// Seals <paramref name="path" /> (a staged file under the folder's .vellator area, so the
    /// object-store allowance applies) against its hash and length; null when the bytes are not
    /// exactly those, so the caller never sends unsealed bytes. <paramref name="isDelta" /> only
    /// names the artefact in the log.
    /// </summary>
    internal ValidatedUploadSnapshot? TryCreate(
        string? rootFolder,
        string path,
        string contentHash,
        long length,
        bool isDelta,
        CancellationToken cancellationToken)
    {
        try
        {
            var snapshot = ValidatedUploadSnapshot.Create(rootFolder, path, contentHash, length, allowObjectStore: true, cancellationToken);
            _snapshots.Add(snapshot);
            return snapshot;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"[sync][HOLD] {(isDelta ? "Delta" : "Upload artefact")} could not be sealed for sending: {ex.GetType().Name}");
            return null;
        }
    }

    public void Dispose()
    {
        foreach (var snapshot in _snapshots)
            snapshot.Dispose();
        _snapshots.Clear();
    }
}
