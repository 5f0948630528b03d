namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Reads the image/png target of a foreign X11 clipboard owner, bounded to 64 MiB, and checks that
/// the clipboard revision seen at capture time still holds afterwards.
/// </summary>
internal sealed class X11PngTargetRead
{
    internal const string PngTarget = "image/png";
    internal const int MaxPngBytes = 64 * 1024 * 1024;

    private X11PngTargetRead()
    {
    }

    /// <summary>A reader when this session can read X11 selection targets; otherwise null.</summary>
    internal static X11PngTargetRead? ForCapture() =>
        X11SelectionReader.IsAvailable ? new X11PngTargetRead() : null;

    /// <summary>
    /// Reads the PNG target when the owner offers it. A revision that moved during the read gives
    /// RevisionChanged with no bytes, so a later clipboard's image never stands in for the
    /// captured one.
    /// </summary>
    internal async Task<X11SelectionReader.Result> TryReadWithOutcomeAsync(
        ClipboardRevision? capturedRevision,
        CancellationToken deadline)
    {
        var targets = await X11SelectionReader.ReadTargetsAsync(deadline).ConfigureAwait(false);
        if (!targets.Contains(PngTarget, StringComparer.OrdinalIgnoreCase))
        {
            return new X11SelectionReader.Result(X11SelectionReader.Outcome.Unavailable, null);
        }

        var result = await X11SelectionReader.ReadAsync(PngTarget, MaxPngBytes, deadline).ConfigureAwait(false);
        if (result.Outcome != X11SelectionReader.Outcome.Read || capturedRevision is not { } before)
        {
            return result;
        }

        return await ClipboardRevision.ReadAsync().ConfigureAwait(false) == before
            ? result
            : new X11SelectionReader.Result(X11SelectionReader.Outcome.RevisionChanged, null);
    }
}
