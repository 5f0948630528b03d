namespace VellaTor.Server;

/// <summary>
/// Remembers the newest client version seen in request headers since the process started, for
/// the client/server version-skew gauge. Values that are not a version ("unknown", garbage) are
/// ignored; a pre-release or build suffix ("-beta", "+abc") is dropped before parsing.
/// </summary>
internal sealed class ClientVersionObserver
{
    internal static ClientVersionObserver Shared { get; } = new();

    private readonly object _gate = new();
    private Version? _maxSeen;

    /// <summary>The newest version observed so far; null until a client sent a parsable one.</summary>
    internal Version? MaxSeen
    {
        get
        {
            lock (_gate)
                return _maxSeen;
        }
    }

    internal void Observe(string? clientVersion)
    {
        var text = clientVersion?.Trim();
        if (string.IsNullOrEmpty(text))
            return;
        var cut = text.IndexOfAny(['-', '+', ' ']);
        if (cut > 0)
            text = text[..cut];
        if (!Version.TryParse(text, out var version))
            return;
        lock (_gate)
        {
            if (_maxSeen is null || version > _maxSeen)
                _maxSeen = version;
        }
    }
}
