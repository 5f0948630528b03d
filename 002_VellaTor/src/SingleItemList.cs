using System.Collections;

/// <summary>
/// A read-only list of exactly one item, for APIs that take a list when the caller has one.
/// </summary>
internal sealed class SingleItemList<T> : IReadOnlyList<T>
{
    private readonly T item;

    internal SingleItemList(T item) => this.item = item;

    public int Count => 1;

    public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));

    public IEnumerator<T> GetEnumerator()
    {
        yield return item;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
