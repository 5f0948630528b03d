/*
 * Describes the outcome of browsing a remote location: a success flag, optional error text, and
 * entries that are each marked as a file or a directory.
 */
using System.Collections.Generic;

namespace VellaTor.Launcher.Cross;

public sealed record RemoteBrowseEntry(string Name, string Path, bool IsDirectory);

public sealed record RemoteBrowseResult(
    bool Ok,
    string? Error,
    IReadOnlyList<RemoteBrowseEntry> Entries)
{
    /// <summary>
    /// A failure still holds an empty, non-null entry list.
    /// </summary>
    public static RemoteBrowseResult Fail(string error) => new(false, error, System.Array.Empty<RemoteBrowseEntry>());

    /// <summary>The browse callbacks' name for <see cref="Fail"/>.</summary>
    public static RemoteBrowseResult Fault(string error) => Fail(error);
}
