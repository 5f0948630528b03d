using System.Collections.Concurrent;

/// <summary>
/// Writes the current session to disk and remembers each path whose write
/// failed, so that a later retry can write the current session there again.
/// </summary>
internal sealed class AgentSessionPersistence
{
    internal static AgentSessionPersistence Shared { get; } = new();

    // Keyed by normalized path; the value is the device id of the session
    // whose write to that path is still pending.
    private readonly ConcurrentDictionary<string, string> _pending = new(StringComparer.Ordinal);

    internal AgentAuthSession Persist(
        string path, AgentAuthSession current,
        Func<string, AgentAuthSession, bool> write)
    {
        // Normalizing to a full path makes different spellings of one file share a single pending
        // entry.
        string key = System.IO.Path.GetFullPath(path);
        bool saved = false;
        try { saved = write(key, current); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { }
        // A write that returns false or throws an IO or access error leaves the path pending. A
        // null device id is stored as an empty string.
        if (saved) _pending.TryRemove(key, out _);
        else _pending[key] = current.DeviceId ?? string.Empty;
        return current;
    }

    internal void RetryCurrent(
        AgentAuthSession current,
        Func<string, AgentAuthSession, bool> write,
        Func<string, bool>? stillCurrent = null)
    {
        // Removing entries while enumerating is permitted on a ConcurrentDictionary. Persist on
        // the same key either clears the entry or rewrites it.
        foreach (var pending in _pending)
        {
            // Entries pending for another device's session are dropped rather than rewritten with
            // the current one.
            if (!string.Equals(pending.Value, current.DeviceId ?? string.Empty, StringComparison.Ordinal))
            {
                _pending.TryRemove(pending.Key, out _);
                continue;
            }
            // A path the caller no longer considers current is forgotten instead of rewritten.
            if (stillCurrent is not null && !stillCurrent(pending.Key))
            {
                _pending.TryRemove(pending.Key, out _);
                continue;
            }
            Persist(pending.Key, current, write);
        }
    }
}
