namespace VellaTor.Agent;

internal sealed partial class InboundMoveSuppressionRegistry
{
    /// <summary>An inbound move the agent is applying: where it goes, and whether its commit completed.</summary>
    internal sealed record MoveReceipt(string SourcePath, string TargetPath, string ContentHash, bool CommitCompleted);

    /// <summary>
    /// The moves <paramref name="registry" /> currently expects (expired ones left out); true when
    /// there is at least one.
    /// </summary>
    internal static bool TryReadReceipts(InboundMoveSuppressionRegistry? registry, out IReadOnlyList<MoveReceipt> receipts)
    {
        if (registry is null)
        {
            receipts = [];
            return false;
        }
        var now = registry._utcNow();
        lock (registry._gate)
        {
            receipts = registry._byTarget.Values
                .Where(move => !move.CommitCompleted || move.ExpiresAtUtc > now)
                .Select(move => new MoveReceipt(move.SourcePath, move.TargetPath, move.ContentHash, move.CommitCompleted))
                .ToList();
        }
        return receipts.Count > 0;
    }
}
