namespace VellaTor.Launcher.Cross;

/// <summary>
/// Coalesces requests for one UI refresh. Outside a batch a <see cref="Request"/> refreshes at
/// once; inside a batch (<see cref="Begin"/>, nestable) requests only mark the refresh as owed,
/// and it runs once when the outermost batch ends. A batch that saw no request refreshes nothing.
/// UI thread only.
/// </summary>
internal sealed class UiRefreshBatch
{
    private readonly Action _refresh;
    private int _depth;
    private bool _owed;

    public UiRefreshBatch(Action refresh)
    {
        _refresh = refresh ?? throw new ArgumentNullException(nameof(refresh));
    }

    /// <summary>Asks for the refresh: now, or when the open batch ends.</summary>
    public void Request()
    {
        if (_depth > 0)
        {
            _owed = true;
            return;
        }

        _refresh();
    }

    /// <summary>Opens a batch; disposing the returned scope closes it.</summary>
    public IDisposable Begin()
    {
        _depth++;
        return new Scope(this);
    }

    private void End()
    {
        if (--_depth > 0 || !_owed)
            return;
        _owed = false;
        _refresh();
    }

    private sealed class Scope : IDisposable
    {
        private UiRefreshBatch? _owner;

        public Scope(UiRefreshBatch owner) => _owner = owner;

        public void Dispose()
        {
            // A second Dispose does nothing, so a scope cannot close an outer batch.
            Interlocked.Exchange(ref _owner, null)?.End();
        }
    }
}
