namespace VellaTor.Agent;

/// <summary>
/// Classifies a local mutation seen while this agent may not publish, so the quarantine holds it
/// under the kind the later resolution expects ("rename-target", "update" or "create").
/// </summary>
internal static class LocalMutationEffect
{
    /// <summary>Only the removal of a tracked source says anything to the relay; an untracked one is not held.</summary>
    internal static bool SourceIsAReportableRemoval(bool sourceWasTracked) => sourceWasTracked;

    internal static LocalMutationEffectKind ClassifyRename(bool sourceWasTracked, bool destinationWasTracked)
        => destinationWasTracked
            ? LocalMutationEffectKind.Updated
            : sourceWasTracked ? LocalMutationEffectKind.Renamed : LocalMutationEffectKind.Created;

    /// <summary>The quarantine mutation kind a held file of this effect is recorded under.</summary>
    internal static string QuarantineKind(LocalMutationEffectKind effect) => effect switch
    {
        LocalMutationEffectKind.Renamed => "rename-target",
        LocalMutationEffectKind.Updated => "update",
        _ => "create",
    };
}
