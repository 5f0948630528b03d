using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Models;

/// <summary>
/// Inputs the pure policy evaluates. Holds only data already
/// available from sync's existing snapshot + reconciliation states
/// — no wire fetch, no join-code parsing, no sync-engine call.
/// </summary>
public sealed record FolderActionPolicyInput(
    ContactSnapshotHealth SnapshotHealth,
    FolderRole Role,
    MembershipState Membership,
    bool IsOwner,
    bool HasLocalMapping,
    FolderSyncDirection Direction,
    FolderSessionState Session);

/// <summary>
/// One enabled flag per menu row plus a coarse management-area
/// availability. There is no wire operation on this type — it's
/// strictly an output of a deterministic, side-effect-free rule.
/// </summary>
public sealed record FolderActionPolicyResult(
    bool CanStopHere,
    bool CanCleanUpLocally,
    bool CanManageOwnDevices,
    bool CanManagePeople,
    bool CanLeave,
    bool CanResetEveryone,
    bool CanDeleteEveryone,
    FolderManagementAvailability ManagementAvailability);

/// <summary>
/// Pure actions-policy reducer. Maps (snapshot health + role +
/// membership + session state + local-mapping state) to the 7
/// menu flags + management area availability.
/// </summary>
public static class FolderActionPolicy
{
    /// <summary>
    /// Every Can flag except CanStopHere and CanCleanUpLocally needs a fresh snapshot, a valid
    /// session and active membership, so a stale or failed snapshot disables them all.
    /// </summary>
    public static FolderActionPolicyResult Resolve(FolderActionPolicyInput input)
    {
        var snapshotFresh = input.SnapshotHealth == ContactSnapshotHealth.Fresh;
        var sessionValid = input.Session == FolderSessionState.Valid;
        var membershipActive = input.Membership == MembershipState.Active;

        // Owner-side management: only when the snapshot is
        // fresh AND session is valid AND membership is active
        // AND role is Owner/Admin.
        var ownerSideMgmt =
            snapshotFresh && sessionValid && membershipActive && input.IsOwner &&
            (input.Role == FolderRole.Owner || input.Role == FolderRole.Admin);

        // Non-owner active role: same conditions, role must be
        // Writer/Viewer (ContactFolderVocabulary reads the wire's roles as Editor/Reader).
        var nonOwnerActive =
            snapshotFresh && sessionValid && membershipActive && !input.IsOwner &&
            input.Role is FolderRole.Writer or FolderRole.Viewer or FolderRole.Editor or FolderRole.Reader;

        // "Preview" non-owner path: the snapshot is fresh but the
        // user holds no membership yet.
        var nonOwnerPreview =
            snapshotFresh &&
            !input.IsOwner &&
            (input.Membership == MembershipState.None ||
             input.Membership == MembershipState.Unknown);

        // Session no longer usable — local clean-up stays
        // available even when the wire data is unavailable.
        var sessionLost =
            input.Session == FolderSessionState.Expired ||
            input.Session == FolderSessionState.Revoked;

        // Pending membership yields NonOwner even for an owner or with an invalid session, because
        // that branch ignores IsOwner and the session. An owner whose role is not Owner or Admin
        // gets Unavailable.
        var managementAvailability = input.SnapshotHealth switch
        {
            ContactSnapshotHealth.Fresh =>
                ownerSideMgmt ? FolderManagementAvailability.Owner :
                (input.Membership == MembershipState.Pending || nonOwnerActive || nonOwnerPreview)
                    ? FolderManagementAvailability.NonOwner
                    : FolderManagementAvailability.Unavailable,
            ContactSnapshotHealth.NeverLoaded => FolderManagementAvailability.Checking,
            _ => FolderManagementAvailability.Unavailable,
        };

        // CanStopHere depends only on a local mapping, so it stays enabled whatever the snapshot,
        // session or role. Clean-up also needs a mapping, plus either the preview path or a lost
        // session. Reset and delete for everyone follow exactly the same rule as managing people.
        return new FolderActionPolicyResult(
            CanStopHere: input.HasLocalMapping,
            CanCleanUpLocally: input.HasLocalMapping && (nonOwnerPreview || sessionLost),
            CanManageOwnDevices: ownerSideMgmt || nonOwnerActive,
            CanManagePeople: ownerSideMgmt,
            CanLeave: nonOwnerActive,
            CanResetEveryone: ownerSideMgmt,
            CanDeleteEveryone: ownerSideMgmt,
            ManagementAvailability: managementAvailability);
    }
}
