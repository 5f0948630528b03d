/*
 * Holds one consent decision together with an optional mutex that the permit owns. Disposing it
 * releases and closes that mutex once, however many times Dispose is called.
 */
namespace VellaTor.Core.Diagnostics;

internal readonly record struct DiagnosticsConsentSnapshot(bool Configured, bool Enabled, long Generation);

internal sealed class DiagnosticsConsentDispatchPermit : IDisposable
{
    private Mutex? _mutex;

    internal DiagnosticsConsentDispatchPermit(
        bool configured,
        bool allowed,
        long generation,
        Mutex? mutex)
    {
        Configured = configured;
        Allowed = allowed;
        Generation = generation;
        _mutex = mutex;
    }

    internal bool Configured { get; }
    internal bool Allowed { get; }
    internal long Generation { get; }

    public void Dispose()
    {
        // Swapping the field to null first lets only one caller take the mutex, so a repeated or
        // concurrent Dispose returns without releasing it a second time.
        var mutex = Interlocked.Exchange(ref _mutex, null);
        if (mutex is null)
        {
            return;
        }

        try
        {
            mutex.ReleaseMutex();
        }
        finally
        {
            mutex.Dispose();
        }
    }
}
