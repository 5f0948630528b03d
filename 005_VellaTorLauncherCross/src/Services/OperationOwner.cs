using System.Collections;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The one owner a folder operation lease is taken for (for example a single folder id), as the
/// owner set the operation coordinator locks.
/// </summary>
internal sealed class OperationOwner<T> : IEnumerable<T>
{
    public OperationOwner(T owner)
    {
        Owner = owner;
    }

    public T Owner { get; }

    public IEnumerator<T> GetEnumerator()
    {
        yield return Owner;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
