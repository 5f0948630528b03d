using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// The text and requirement of the "are you sure?" step that must come before a staged revoke of
/// membership that people hold. Plain data so the rule of "who has to be checked" can be tested
/// without a running view.
/// </summary>
/// <param name="AccessRemovedNames">People whose access will actually be taken away.</param>
/// <param name="InvitationsWithdrawnNames">Invitations that will be withdrawn before anyone has used them.</param>
// This is a value object: copying the two name lists around makes the rule easier to test and
// impossible to mutate by accident, so a record's value semantics are the right shape for it.
public sealed record MembershipRevokeConfirmation(
    bool IsRequired,
    IReadOnlyList<string> AccessRemovedNames,
    IReadOnlyList<string> InvitationsWithdrawnNames)
{
    /// <summary>
    /// Builds the confirmation from signed operations; only RevokeAccess and RevokeInvitation
    /// count, so a list holding only other operations yields NotRequired, not an empty dialog.
    /// </summary>
    public static MembershipRevokeConfirmation For(IReadOnlyList<MembershipChangeOperation>? operations, IReadOnlyList<MembershipPickerRowViewModel>? rows)
    {
        if (operations is null || operations.Count == 0) return NotRequired;

        var removals = new List<string>();
        var withdrawals = new List<string>();
        foreach (var operation in operations)
        {
            // Any other operation maps to no bucket and is skipped, so new operation kinds never
            // enter the dialog unless added here.
            List<string>? bucket = operation.Operation switch
            {
                MembershipOperation.RevokeAccess => removals,
                MembershipOperation.RevokeInvitation => withdrawals,
                _ => null,
            };
            bucket?.Add(NameFor(operation, rows));
        }

        bool any = removals.Count > 0 || withdrawals.Count > 0;
        return any
            ? new MembershipRevokeConfirmation(true, removals, withdrawals)
            : NotRequired;
    }

    /// <summary>
    /// The same dialog drives the people block's sign-before-apply — a pending
    /// revoke changes nothing but the screen until the access change is signed, so the owner must
    /// see who it will affect first. Unlike <see cref="For(IReadOnlyList{MembershipChangeOperation}?,IReadOnlyList{MembershipPickerRowViewModel}?)"/>
    /// (which reviews the signed folder-state Membership List) this reviews the staged rows.
    /// </summary>
    public static MembershipRevokeConfirmation ForStagedAccessRemovals(IReadOnlyList<FolderAccessPersonViewModel>? people)
    {
        if (people is null || people.Count == 0) return NotRequired;

        var removals = new List<string>();
        var withdrawals = new List<string>();
        foreach (var person in people)
        {
            // Only rows both marked for removal and revocable are listed; a pending removal the
            // user cannot revoke is left out of the dialog.
            if (!person.IsPendingRemoval || !person.CanRevoke) continue;
            // A blank display name falls back to the contact id so the confirmation never lists an
            // empty entry.
            string name = string.IsNullOrWhiteSpace(person.DisplayName) ? person.ContactUserId : person.DisplayName;
            (person.IsInvitation || person.IsPending ? withdrawals : removals).Add(name);
        }
        return removals.Count > 0 || withdrawals.Count > 0
            ? new MembershipRevokeConfirmation(true, removals, withdrawals)
            : NotRequired;
    }

    private static string NameFor(MembershipChangeOperation operation, IReadOnlyList<MembershipPickerRowViewModel>? rows)
    {
        // The first row whose TargetId matches either the folder id or the contact id wins, so a
        // folder-level match can name an operation before a person match does.
        var row = rows?.FirstOrDefault(candidate =>
            string.Equals(candidate.TargetId, operation.FolderId, StringComparison.Ordinal) ||
            string.Equals(candidate.TargetId, operation.ContactUserId, StringComparison.Ordinal));
        if (!string.IsNullOrWhiteSpace(row?.TargetDisplayName)) return row.TargetDisplayName;
        // Without a usable row name, a non-blank folder id is shown, otherwise the contact id.
        return string.IsNullOrWhiteSpace(operation.FolderId) ? operation.ContactUserId : operation.FolderId;
    }

    public string Body
    {
        get
        {
            var lines = new List<string>(2);
            if (AccessRemovedNames.Count > 0)
                lines.Add(Loc.TF("Access_RevokeConfirm_RemovingAccess", string.Join(", ", AccessRemovedNames)));
            if (InvitationsWithdrawnNames.Count > 0)
                lines.Add(Loc.TF("Access_RevokeConfirm_WithdrawingInvites", string.Join(", ", InvitationsWithdrawnNames)));
            // Removals are always listed before withdrawals, one line each; an empty list
            // contributes no line.
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// The label relies on at least one list being non-empty; on NotRequired it still reads as the
    /// withdraw label, so callers should check IsRequired first.
    /// </summary>
    public string ConfirmLabel =>
        AccessRemovedNames.Count > 0 && InvitationsWithdrawnNames.Count > 0 ? Loc.T("Access_RevokeConfirm_ConfirmBoth") :
        AccessRemovedNames.Count > 0 ? Loc.T("Access_RevokeConfirm_ConfirmRemove") :
        Loc.T("Access_RevokeConfirm_ConfirmWithdraw");

    /// <summary>
    /// One shared instance with empty arrays, so Body is empty for it and no list is allocated per
    /// call.
    /// </summary>
    public static MembershipRevokeConfirmation NotRequired { get; } =
        new(false, Array.Empty<string>(), Array.Empty<string>());
}
