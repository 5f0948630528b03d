namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Keeps a failing clipboard loop from writing the same error every tick: a message is logged the
/// first time, again once a minute while it repeats, and at once when it changes. A success
/// forgets the last message, so the next failure is logged immediately.
/// </summary>
internal sealed class ClipboardSyncErrorThrottle
{
    internal static readonly TimeSpan RepeatInterval = TimeSpan.FromMinutes(1);

    private readonly object _gate = new();
    private string? _lastMessage;
    private DateTime _lastLoggedUtc = DateTime.MinValue;

    internal bool ShouldLog(string message, DateTime nowUtc)
    {
        lock (_gate)
        {
            if (string.Equals(message, _lastMessage, StringComparison.Ordinal)
                && nowUtc - _lastLoggedUtc < RepeatInterval)
            {
                return false;
            }
            _lastMessage = message;
            _lastLoggedUtc = nowUtc;
            return true;
        }
    }

    internal void NoteSuccess()
    {
        lock (_gate)
        {
            _lastMessage = null;
            _lastLoggedUtc = DateTime.MinValue;
        }
    }
}
