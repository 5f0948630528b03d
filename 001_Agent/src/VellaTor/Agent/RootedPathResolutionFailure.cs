namespace VellaTor.Agent;

/// <summary>Why <see cref="RootedPathGuard.ResolveExistingPath" /> returned no usable path.</summary>
internal enum RootedPathResolutionFailure
{
    /// <summary>The path resolved to an existing entry inside the root.</summary>
    None,
    /// <summary>The path is malformed or leaves the root (by "..", a rooted form or a link).</summary>
    Invalid,
    /// <summary>The path is well formed but nothing exists there (yet).</summary>
    Missing
}
