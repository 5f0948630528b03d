namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Hands notification activations (opaque tokens) from the platform notifiers to the window.
/// An activation that arrives before anything listens, such as a click that started the app,
/// is kept and delivered to the first listener; Clear drops what is kept when the scope resets.
/// Publish may be called from any thread; listeners run on the publishing thread.
/// </summary>
internal sealed class NotificationActivationBuffer
{
    /// <summary>At most this many unheard activations are kept; older ones are dropped first.</summary>
    private const int Capacity = 16;

    private readonly object _gate = new();
    private readonly Queue<string> _pending = new();
    private Action<string>? _activated;

    internal event Action<string>? Activated
    {
        add
        {
            if (value is null) return;
            string[] replay;
            lock (_gate)
            {
                _activated += value;
                replay = _pending.ToArray();
                _pending.Clear();
            }
            foreach (var token in replay) value(token);
        }
        remove
        {
            lock (_gate) _activated -= value;
        }
    }

    internal void Publish(string token)
    {
        if (string.IsNullOrEmpty(token)) return;
        Action<string>? listeners;
        lock (_gate)
        {
            listeners = _activated;
            if (listeners is null)
            {
                if (_pending.Count == Capacity) _pending.Dequeue();
                _pending.Enqueue(token);
                return;
            }
        }
        listeners(token);
    }

    internal void Clear()
    {
        lock (_gate) _pending.Clear();
    }
}
