using System.Collections;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// The rows one history write carries, in the order given; a history upsert reads it as its
/// observations.
/// </summary>
internal sealed class ContactClipboardHistoryDocument<T>(params T[] items) : IEnumerable<T>
{
    private readonly T[] _items = items ?? [];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
