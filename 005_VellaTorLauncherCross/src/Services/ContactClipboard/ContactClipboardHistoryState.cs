namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// The lifecycle a stored history row stands for, under the canonical text of its offer id (the
/// form offers carry on the wire). It reads as that lifecycle wherever one is expected, so a
/// stored state can stand in for a live one.
/// </summary>
internal sealed record ContactClipboardHistoryState(
    string OfferId,
    ContactClipboardLifecycleProjection Lifecycle)
{
    public static implicit operator ContactClipboardLifecycleProjection?(ContactClipboardHistoryState? state) =>
        state?.Lifecycle;
}
