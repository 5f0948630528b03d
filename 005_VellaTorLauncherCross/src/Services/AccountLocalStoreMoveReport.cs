namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Result of moving account profiles out of the machine-wide store — possibly to a different
/// volume, where a plain rename cannot go.
/// <para>
/// A move that is copy-then-remove has a window in which the data exists twice, and a failure can
/// strand it on either side. Callers that only check <c>Directory.Exists</c> of the destination
/// therefore cannot tell "nothing moved" from "some of it moved".
/// </para>
/// </summary>
public sealed record AccountLocalStoreMoveReport(
    IReadOnlyList<string> Moved,
    IReadOnlyList<string> Failed,
    IReadOnlyList<string>? Kept = null,
    string? Location = null)
{
    /// <summary>
    /// Names present in neither store.
    /// <para>
    /// A destination that already got its copy — and retired the machine-wide source named in
    /// that copy's manifest — reads back exactly as "nowhere". These are not waiting to be moved,
    /// so no move pass should touch one.
    /// </para>
    /// </summary>
    public IReadOnlyList<string>? Kept { get; init; } = Kept;

    /// <summary>The destination directory, for the path the user is shown and error text.</summary>
    public string? Location { get; init; } = Location;

    /// <summary>True when no name failed to move.</summary>
    public bool Complete => Failed.Count == 0;
}
