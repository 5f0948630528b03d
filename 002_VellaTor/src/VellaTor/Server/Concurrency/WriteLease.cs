using System;
using System.Threading;

namespace VellaTor.Server.Concurrency;

/// <summary>Disposable lease for <see cref="WriteLockManager"/>. Releasing it more than once is a no-op.</summary>
public sealed class WriteLease : IDisposable
{
    private Action? _release;

    internal WriteLease(Action release) => _release = release;

    public void Dispose() => Release();

    public void Release()
    {
        // Exchange takes the release action exactly once, even across concurrent Dispose and
        // Release calls.
        var release = Interlocked.Exchange(ref _release, null);
        release?.Invoke();
    }
}
