namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The slot states of a v2 manual transfer batch as the relay reports them: a slot is
/// "available" once its payload is bound and ends "delivered", "withdrawn", "expired",
/// "storage_lost" or "legacy_unavailable". A terminal state never changes again.
/// </summary>
internal static class ManualTransferBatchV2
{
    private static readonly string[] TerminalStates =
        ["delivered", "withdrawn", "expired", "storage_lost", "legacy_unavailable"];

    internal static bool IsTerminal(string? state) =>
        state is not null && TerminalStates.Contains(state, StringComparer.Ordinal);

    /// <summary>A terminal state other than delivered: the item can no longer be received.</summary>
    internal static bool IsUnavailable(string? state) =>
        IsTerminal(state) && !string.Equals(state, "delivered", StringComparison.Ordinal);
}
