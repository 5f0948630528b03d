using System.Collections.Concurrent;

namespace VellaTor.Core.Paths;

/// <summary>
/// Hands cloud placeholders to a hydration callback off the caller's thread. A path already
/// being hydrated is not requested again until its callback has finished; a callback failure
/// is swallowed so a later request can retry.
/// </summary>
public sealed class DeferredFileMaterialization
{
    private readonly Action<string> _materialize;
    private readonly ConcurrentDictionary<string, byte> _pending = new(StringComparer.Ordinal);

    public DeferredFileMaterialization(Action<string> materialize)
    {
        ArgumentNullException.ThrowIfNull(materialize);
        _materialize = materialize;
    }

    /// <summary>True while a hydration of <paramref name="path"/> is in flight.</summary>
    public bool IsPending(string path) => _pending.ContainsKey(path);

    /// <summary>Starts hydrating <paramref name="path"/> unless that is already under way.</summary>
    public void Request(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !_pending.TryAdd(path, 0))
            return;
        _ = Task.Run(() =>
        {
            try { _materialize(path); }
            catch { }
            finally { _pending.TryRemove(path, out _); }
        });
    }
}
