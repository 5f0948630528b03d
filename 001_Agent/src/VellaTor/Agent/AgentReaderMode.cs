namespace VellaTor.Agent;

/// <summary>
/// The process-wide view of whether this agent may publish local mutations, and the quarantine
/// that holds what it observed while it may not. Local changes seen in an unauthorized window are
/// recorded in the folder's <see cref="AuthorizationMutationQuarantineStore" /> instead of being
/// uploaded; changes the agent applied on the relay's authority clear their own holds. Until a
/// quarantine store is attached nothing is authorized (fail closed).
/// </summary>
internal static partial class AgentReaderMode
{
    private static AuthorizationMutationQuarantineStore? _quarantine;

    /// <summary>Makes <paramref name="quarantine" /> the store every reader-mode check consults.</summary>
    internal static void Attach(AuthorizationMutationQuarantineStore quarantine)
    {
        ArgumentNullException.ThrowIfNull(quarantine);
        Volatile.Write(ref _quarantine, quarantine);
    }

    private static AuthorizationMutationQuarantineStore? Quarantine => Volatile.Read(ref _quarantine);

    /// <summary>A cheap sample of the current authorization (no storage read); unknown reads as unauthorized.</summary>
    internal static LocalMutationAuthorizationObservation PeekMutationAuthorization() =>
        Quarantine?.PeekAuthorization() ?? new LocalMutationAuthorizationObservation(0, false);

    /// <summary>The current authorization, read from the quarantine store.</summary>
    internal static LocalMutationAuthorizationObservation ObserveMutationAuthorization() =>
        Quarantine?.ObserveAuthorization() ?? new LocalMutationAuthorizationObservation(0, false);

    /// <summary>The quarantine row held for <paramref name="relativePath" />, or null.</summary>
    internal static AuthorizationQuarantineEntry? GetMutationQuarantine(string relativePath) =>
        Quarantine?.Get(relativePath);

    /// <summary>
    /// Clears exactly the row the caller observed once the relay's content was applied over it; a
    /// newer local edit (another revision) keeps its hold.
    /// </summary>
    internal static bool ClearMutationAfterAuthoritativeApply(AuthorizationQuarantineEntry? expected) =>
        expected is not null && Quarantine?.ClearAfterAuthoritativeApply(expected) == true;

    /// <summary>
    /// Records a local mutation observed under <paramref name="observation" />. An authorized
    /// observation needs no hold; an unauthorized one is true only once it is durably held.
    /// </summary>
    internal static bool QuarantineObservedMutation(
        string relativePath,
        string mutationKind,
        LocalMutationAuthorizationObservation observation,
        Func<string, bool>? hasSharedCopy = null)
    {
        if (observation.Authorized)
            return true;
        return Quarantine?.TryRecordObservedMutation(relativePath, mutationKind, observation, hasSharedCopy) == true;
    }

    /// <summary>
    /// Holds the old name of a rename the relay applied, so the local copy under it is not deleted
    /// or uploaded until the rename converges; false when the hold could not be stored.
    /// </summary>
    internal static bool QuarantineRemoteRenameSource(string source, string destination) =>
        Quarantine?.RecordRemoteRenameSource(source, destination) == true;

    /// <summary>
    /// True while <paramref name="original" /> still describes the current mode: same epoch and
    /// the same authorized state. A change mid-operation means bytes read under the old mode must
    /// not be shared.
    /// </summary>
    internal static bool StillCurrent(LocalMutationAuthorizationObservation original)
    {
        var current = ObserveMutationAuthorization();
        return current.Authorized == original.Authorized && current.Epoch == original.Epoch;
    }

    /// <summary>True when a local mutation of <paramref name="relativePath" /> is held in quarantine.</summary>
    internal static bool IsMutationQuarantined(string relativePath) =>
        Quarantine?.IsQuarantined(relativePath) == true;

    /// <summary>Holds the removal of <paramref name="relativePath" />; <paramref name="pathWasSynced" /> notes whether this device had synced content there.</summary>
    internal static void QuarantineDeleteMutation(string relativePath, bool pathWasSynced = false) =>
        Quarantine?.RecordDelete(relativePath, pathWasSynced);

    /// <summary>Holds a content write of <paramref name="relativePath" /> with the bytes' hash, size and time.</summary>
    internal static void QuarantineFileMutation(
        string relativePath,
        string contentHash,
        long sizeBytes,
        long? lastWriteTicks,
        string mutationKind = "content") =>
        Quarantine?.RecordFile(relativePath, contentHash, sizeBytes, lastWriteTicks, mutationKind);

    /// <summary>Holds a local rename (the old name as a held removal, the new name with its content).</summary>
    internal static void QuarantineRenameMutation(
        string oldRelativePath,
        string newRelativePath,
        string contentHash,
        long sizeBytes,
        long? lastWriteTicks,
        bool oldPathWasSynced = false) =>
        Quarantine?.RecordRename(oldRelativePath, newRelativePath, contentHash, sizeBytes, lastWriteTicks, oldPathWasSynced);

    /// <summary>
    /// Once a local rename of a file was announced to the relay, turns its held old-name delete into
    /// an acknowledged rename source; true when a hold was converted.
    /// </summary>
    internal static bool MarkLocalRenameAnnounced(string oldRelativePath, string newRelativePath) =>
        Quarantine?.MarkLocalRenameAnnounced(oldRelativePath, newRelativePath, directory: false) > 0;

    /// <summary>
    /// An explicit local mutation of <paramref name="relativePath" /> made under an authorized
    /// <paramref name="observation" /> of the current epoch releases that path's holds; true when it
    /// may be published. Without a quarantine store nothing is allowed.
    /// </summary>
    internal static bool AllowExplicitMutation(
        string relativePath,
        LocalMutationAuthorizationObservation observation) =>
        Quarantine?.ReleaseForExplicitAuthorizedMutation(relativePath, observation) == true;

    /// <summary>The form of <see cref="AllowExplicitMutation" /> for a folder and everything under it.</summary>
    internal static bool AllowExplicitSubtreeMutation(
        string relativePath,
        LocalMutationAuthorizationObservation observation) =>
        Quarantine?.ReleaseSubtreeForExplicitAuthorizedMutation(relativePath, observation) == true;

    /// <summary>
    /// An explicit rename of a file made under an authorized <paramref name="observation" />
    /// releases both names; false when it is not authorized now or something is held only at the
    /// new name.
    /// </summary>
    internal static bool AllowExplicitRename(
        string oldRelativePath,
        string newRelativePath,
        LocalMutationAuthorizationObservation observation) =>
        Quarantine?.ReleaseRenameForExplicitAuthorizedMutation(oldRelativePath, newRelativePath, observation) == true;

    /// <summary>The form of <see cref="AllowExplicitRename" /> for a folder rename with its whole subtree.</summary>
    internal static bool AllowExplicitSubtreeRename(
        string oldRelativePath,
        string newRelativePath,
        LocalMutationAuthorizationObservation observation) =>
        Quarantine?.ReleaseSubtreeRenameForExplicitAuthorizedMutation(oldRelativePath, newRelativePath, observation) == true;

    /// <summary>
    /// A held change of <paramref name="relativePath" /> that the user re-authored now that this
    /// agent may publish (the content differs from the hold, or a synced folder lies under it) is
    /// released for sharing; true when it was released under the current authorization.
    /// </summary>
    internal static bool ReleaseMutationIfReauthored(string relativePath, string currentContentHash, bool pathWasSyncedDirectory) =>
        Quarantine?.ReleaseIfReauthoredWhileAuthorized(
            relativePath, currentContentHash, ObserveMutationAuthorization(), pathWasSyncedDirectory) == true;

    /// <summary>
    /// Reads the authorization from the quarantine store (refreshing the watcher's cached sample)
    /// and tells whether outbound mutations must be held: true unless this agent is authorized now.
    /// </summary>
    internal static bool RefreshAndIsOutboundSuppressed() => !ObserveMutationAuthorization().Authorized;

    /// <summary>The cheap form of <see cref="RefreshAndIsOutboundSuppressed" />: the last known sample, no storage read.</summary>
    internal static bool IsOutboundSuppressed => !PeekMutationAuthorization().Authorized;
}
