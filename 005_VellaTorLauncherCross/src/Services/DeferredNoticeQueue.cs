namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Holds queued notices and hands them out in submission order when drained.
/// Thread-safe — the queue may be filled and drained from different threads.
/// </summary>
internal sealed class DeferredNoticeQueue
{
    /// <summary>
    /// Guards _items; IsValid callbacks run while this lock is held.
    /// </summary>
    private readonly object _gate = new();
    // Each notice may carry a VALIDITY test, re-evaluated at drain, so a notice
    // only counts while the state that produced it is still current.
    // An entry may also carry a KEY, which makes it revocable while still
    // queued (Remove).
    private readonly List<(string Title, string Message, Func<bool>? IsValid, string? Key)> _items = new();

    /// <summary>
    /// Counts stale entries too, so this may be false while Drain returns null.
    /// </summary>
    internal bool IsEmpty
    {
        get { lock (_gate) return _items.Count == 0; }
    }

    /// <summary>
    /// When a duplicate is found, the later isValid test is discarded and the first one stays.
    /// </summary>
    internal void Add(string title, string message, Func<bool>? isValid, string? key = null)
    {
        lock (_gate)
        {
            // De-duplicate identical notices: an entry with the same title,
            // message and key is not added a second time.
            if (!_items.Any(i => i.Title == title && i.Message == message && i.Key == key))
            {
                _items.Add((title, message, isValid, key));
            }
        }
    }

    /// <summary>
    /// Removes every entry carrying the key. A keyed notice is REVOCABLE
    /// while it sits queued.
    /// </summary>
    internal bool Remove(string key)
    {
        // Returns true only if at least one queued entry carried the key.
        lock (_gate)
        {
            return _items.RemoveAll(i => i.Key == key) > 0;
        }
    }
    // Drain returns ONE notice: a single entry passes through unchanged,
    // N≥2 with one title join the distinct messages under that title, and
    // N≥2 with DISTINCT titles join as "Title: message" blocks after the first.
    // Valid notices surface in submission order; stale ones drop silently.
    internal (string Title, string Message)? Drain()
    {
        (string Title, string Message, Func<bool>? IsValid, string? Key)[] drained;
        // Validity is evaluated once, at drain time. Invalid entries are cleared along with valid
        // ones and never come back.
        lock (_gate)
        {
            // Distinct by delivered bytes, one entry per (title, message)
            // regardless of key (first occurrence wins).
            drained = _items.Where(i => i.IsValid == null || i.IsValid())
                .GroupBy(i => (i.Title, i.Message))
                .Select(g => g.First())
                .ToArray();
            // The queue is emptied under the same lock, so a concurrent Add lands in the next
            // drain.
            _items.Clear();
        }
        // An empty or wholly stale queue yields null, not an empty notice.
        if (drained.Length == 0)
        {
            return null;
        }
        // A single notice keeps its own title and message untouched.
        if (drained.Length == 1)
        {
            return (drained[0].Title, drained[0].Message);
        }
        // Example: (A,x),(B,y) yields title A and "x\n\nB: y"; (A,x),(A,y) yields title A and
        // "x\n\ny".
        var sameTitle = drained.All(i => i.Title == drained[0].Title);
        return (drained[0].Title, string.Join("\n\n", drained.Select((i, n) =>
            sameTitle || n == 0 ? i.Message : $"{i.Title}: {i.Message}")));
    }
}
