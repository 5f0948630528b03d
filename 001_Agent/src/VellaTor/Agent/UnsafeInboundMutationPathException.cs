namespace VellaTor.Agent;

/// <summary>
/// An inbound change names a path the agent must not touch: it escapes the sync root, crosses a
/// link or reparse point, names a reserved or protected entry, or the operating system refused a
/// rooted open along the way (the OS error is the inner exception). The mutation is not applied.
/// </summary>
internal sealed class UnsafeInboundMutationPathException : IOException
{
    public UnsafeInboundMutationPathException(string relativePath, Exception? innerException = null)
        : base($"Unsafe inbound mutation path: {relativePath}", innerException)
    {
        RelativePath = relativePath;
    }

    public string RelativePath { get; }
}
