using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Serialises the window's settings saves: received-folder choices, verified saves (device
/// identity, teardown state, folder overrides) and background saves run one at a time in the
/// order they were queued, so their load, merge and write steps never interleave.
/// <see cref="AdvanceLifecycle"/> ends the current lifecycle: saves queued under it that have
/// not started yet are dropped (a verified save then reports false).
/// </summary>
internal sealed class ReceivedFolderSaveCoordinator
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Func<string, Task<bool>> _saveReceivedFolder;
    private long _lifecycle;

    /// <param name="saveReceivedFolder">Writes the chosen received folder to settings; true when it was stored.</param>
    public ReceivedFolderSaveCoordinator(Func<string, Task<bool>> saveReceivedFolder)
    {
        _saveReceivedFolder = saveReceivedFolder ?? throw new ArgumentNullException(nameof(saveReceivedFolder));
    }

    /// <summary>Queues saving <paramref name="receivedFolder"/>; true when it was stored.</summary>
    public Task<bool> Enqueue(string receivedFolder)
        => EnqueueVerifiedSave(() => _saveReceivedFolder(receivedFolder));

    /// <summary>
    /// Queues <paramref name="save"/>, which reports whether the stored state matches what it
    /// wrote. False when the save failed, threw, or its lifecycle ended before it ran.
    /// </summary>
    public async Task<bool> EnqueueVerifiedSave(Func<Task<bool>> save)
    {
        ArgumentNullException.ThrowIfNull(save);
        var lifecycle = Interlocked.Read(ref _lifecycle);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Interlocked.Read(ref _lifecycle) != lifecycle)
            {
                DiagLog.Warn("SETTINGS", "dropped a queued settings save from an ended lifecycle");
                return false;
            }
            return await save().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagLog.Warn("SETTINGS", "queued settings save failed (" + ex.GetType().Name + ")");
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Queues <paramref name="save"/> without waiting for it; a failure is logged.</summary>
    public void EnqueueBackgroundSave(Func<Task> save)
    {
        ArgumentNullException.ThrowIfNull(save);
        _ = EnqueueVerifiedSave(async () =>
        {
            await save().ConfigureAwait(false);
            return true;
        });
    }

    /// <summary>Ends the current lifecycle: saves queued before this call and not yet started are dropped.</summary>
    public void AdvanceLifecycle() => Interlocked.Increment(ref _lifecycle);
}
