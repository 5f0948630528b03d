namespace VellaTor.Agent;

/// <summary>
/// Resolution of watcher paths against the durable sync root. A path that does not resolve inside
/// the root fails with the one shared <see cref="UnsafePathFailure" />, which callers recognise by
/// reference.
/// </summary>
internal static class DurableRootPath
{
    internal static readonly UnsafeInboundMutationPathException UnsafePathFailure = new("(outside the sync root)");

    /// <summary>The relative path of <paramref name="fullPath" /> under <paramref name="rootFolder" />; throws <see cref="UnsafePathFailure" /> when it lies outside.</summary>
    internal static string Resolve(string rootFolder, string fullPath)
    {
        if (!global::Program.IsWithinRoot(rootFolder, fullPath) || !global::Program.TryGetRelativePath(rootFolder, fullPath, out var relativePath))
            throw UnsafePathFailure;
        return relativePath;
    }
}
