namespace VellaTor.Agent;

/// <summary>
/// Whether a watcher event falls in the window in which the agent materializes inbound moves (the
/// relay renamed something and the agent is putting it in place): while the move registry holds
/// receipts, such events are taken for the agent's own work and left to the next scan. A path marked
/// missing or irreconcilable is never suppressed: it needs a reconcile.
/// </summary>
internal static class RenameSuppression
{
    /// <summary>A create at <paramref name="fullPath" /> while inbound moves are being materialized.</summary>
    internal static bool ShouldSuppressRenameTargetMaterialization(
        string fullPath,
        Func<IReadOnlyList<InboundMoveSuppressionRegistry.MoveReceipt>, bool> hasReceipts,
        object gate,
        Func<string, bool> missingOrIrreconcilable)
        => InMaterializationWindow(fullPath, hasReceipts, gate, missingOrIrreconcilable);

    /// <summary>
    /// A content change at <paramref name="fullPath" /> while inbound moves are being materialized;
    /// the caller queues a scan for the settled content.
    /// </summary>
    internal static bool ShouldSuppressDirectMaterialization(
        string fullPath,
        Func<IReadOnlyList<InboundMoveSuppressionRegistry.MoveReceipt>, bool> hasReceipts,
        object gate,
        Func<string, bool> missingOrIrreconcilable)
        => InMaterializationWindow(fullPath, hasReceipts, gate, missingOrIrreconcilable);

    private static bool InMaterializationWindow(
        string fullPath,
        Func<IReadOnlyList<InboundMoveSuppressionRegistry.MoveReceipt>, bool> hasReceipts,
        object gate,
        Func<string, bool> missingOrIrreconcilable)
    {
        if (missingOrIrreconcilable(fullPath))
            return false;
        lock (gate)
            return hasReceipts([]);
    }
}
