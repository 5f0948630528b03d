using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.ViewModels;

// One diff row: the target's current state/role plus the operator's staged
// grant toggle. Pure view state; the picker turns staged rows into
// MembershipChangeOperation values at Confirm time (see
// ContactFolderPickerViewModel.BuildDiff and
// FolderContactPickerViewModel.BuildDiff).
public sealed partial class MembershipPickerRowViewModel : ObservableObject
{
    public required string TargetId { get; init; }
    public required string TargetDisplayName { get; init; }
    public string TargetDetail { get; init; } = string.Empty;

    // Raw email for person rows; empty when there is none.
    public string TargetEmail { get; init; } = string.Empty;

    // Email line shows only on people rows; folder rows keep the
    // path-only detail.
    public bool IsPersonRow { get; init; }

    // Non-empty only for people rows that carry an email distinct from the
    // display name.
    public string TargetEmailLine => !IsPersonRow
        ? string.Empty
        : ContactEmailLine.For(TargetEmail, TargetDisplayName);

    /// <summary>
    /// Mirrors TargetEmailLine so the email line's visibility and its text agree.
    /// </summary>
    public bool HasTargetEmailLine
        => IsPersonRow && ContactEmailLine.Has(TargetEmail, TargetDisplayName);

    public required MembershipState CurrentState { get; init; }
    public required FolderRole CurrentRole { get; init; }

    public long? IntentRevision { get; set; }

    public string StateResourceKey
        => ContactFolderVocabulary.MembershipStateResourceKey(CurrentState);

    public string StateText => CurrentState switch
    {
        MembershipState.Active => Loc.TF(
            "Access_Row_ActiveWithRole",
            Loc.T(ContactFolderVocabulary.RoleResourceKey(CurrentRole))),
        MembershipState.Pending => Loc.T("Access_State_Pending"),
        MembershipState.None => Loc.T("Access_State_None"),
        _ => Loc.T("Access_State_Unknown")
    };

    public bool IsPending => CurrentState == MembershipState.Pending;
    public bool IsActive => CurrentState == MembershipState.Active;
    public bool IsNone => CurrentState == MembershipState.None;
    public bool HasDetail => !string.IsNullOrWhiteSpace(TargetDetail);

    // Owned targets and unknown/error states carry no actionable checkbox.
    public bool IsEditable
        => CurrentState != MembershipState.Unknown
           && CurrentRole != FolderRole.Owner;

    [ObservableProperty]
    private bool _isGrantIntended;

    /// <summary>
    /// Operation, HasChange and IntentText are computed from IsGrantIntended and raise no change of
    /// their own; without these notifications the bound diff text and change markers would go stale
    /// after a toggle.
    /// </summary>
    partial void OnIsGrantIntendedChanged(bool value)
    {
        OnPropertyChanged(nameof(Operation));
        OnPropertyChanged(nameof(HasChange));
        OnPropertyChanged(nameof(IntentText));
    }

    public MembershipOperation Operation
    {
        get
        {
            // Owner rows and Unknown states short-circuit here, so a checkbox flipped on them by
            // any route still yields no operation.
            if (!IsEditable)
                return MembershipOperation.None;
            // Only a toggle that departs from the current state stages work: unticking an Active
            // row revokes access, unticking a Pending row revokes the invitation, ticking a None
            // row grants. A ticked Active or Pending row is the preselected default and stages
            // nothing, so role changes never flow through this path.
            return (CurrentState, IsGrantIntended) switch
            {
                (MembershipState.None, false) => MembershipOperation.None,
                (MembershipState.None, true) => MembershipOperation.Grant,
                (MembershipState.Pending, false) => MembershipOperation.RevokeInvitation,
                (MembershipState.Pending, true) => MembershipOperation.None,
                (MembershipState.Active, false) => MembershipOperation.RevokeAccess,
                (MembershipState.Active, true) => MembershipOperation.None,
                _ => MembershipOperation.None
            };
        }
    }

    public bool HasChange => Operation != MembershipOperation.None;

    public string IntentText => Operation switch
    {
        MembershipOperation.Grant => Loc.T("Access_Intent_Invite"),
        MembershipOperation.RevokeInvitation => Loc.T("Access_Intent_RevokeInvitation"),
        MembershipOperation.RevokeAccess => Loc.T("Access_Intent_RevokeAccess"),
        _ => string.Empty
    };

    // Preselects the grant box for rows that already have access or a
    // pending invitation, so an untouched row stages nothing.
    public static MembershipPickerRowViewModel Create(
        string targetId, string displayName, string detail,
        MembershipState state, FolderRole role,
        string? email = null, bool isPersonRow = false)
    {
        return new MembershipPickerRowViewModel
        {
            TargetId = targetId,
            TargetDisplayName = displayName,
            TargetDetail = detail,
            TargetEmail = email ?? string.Empty,
            IsPersonRow = isPersonRow,
            CurrentState = state,
            CurrentRole = role,
            IsGrantIntended = state is MembershipState.Active or MembershipState.Pending
        };
    }
}

// One staged operation, ready for Confirm.
//
// ContactUserId is the target contact on the folder-centric picker (one
// folder, many contacts) and the ONE picked contact on the contact-centric
// picker (one contact, many folders).
public sealed record MembershipChangeOperation(
    string FolderId,
    string ContactUserId,
    MembershipOperation Operation,
    FolderRole GrantRole)
{
    // Revoke operations carry no role: the value would be dormant noise.
    public static MembershipChangeOperation For(
        string folderId, string contactUserId, MembershipOperation operation, FolderRole grantRole)
        => new(folderId, contactUserId, operation,
            operation == MembershipOperation.Grant
                ? ContactFolderVocabulary.ClampToShareableRole(grantRole)
                : FolderRole.Unknown);

    // Revision of the loaded row this operation acts on, carried from
    // MembershipPickerRowViewModel.IntentRevision at Confirm time. Null when
    // no revision was recorded.
    public long? IntentRevision { get; init; }
}

// Shared staged change set handed back from Confirm by both pickers.
public sealed record MembershipChangeRequest(
    IReadOnlyList<MembershipChangeOperation> Operations);

// <summary>
// Contact-centric composition: one contact, many folders.
// </summary>
public sealed class ContactFolderPickerViewModel : IMembershipPickerViewModel
{
    public ContactFolderPickerViewModel(
        ContactListItem contact,
        IReadOnlyList<FolderAccessItem> allFolders)
    {
        ContactUserId = contact.ContactUserId;
        ContactDisplayName = contact.DisplayLabel;
        ContactEmail = contact.Email ?? string.Empty;

        // Duplicate access entries for one folder collapse to the first one seen; ToDictionary
        // would otherwise throw on a repeated FolderId. Ids compare ordinally, so case-differing
        // ids stay distinct.
        var accessByFolder = contact.FolderAccesses
            .GroupBy(a => a.FolderId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // One row per folder this contact could be given access to.
        foreach (var folder in allFolders.Where(f => f.CanGrantAccess))
        {
            // A folder with no access entry falls back to None with role Unknown, which makes it a
            // grant candidate.
            accessByFolder.TryGetValue(folder.FolderId, out var access);
            // Folder rows pass no email and isPersonRow defaults to false, so TargetEmailLine
            // stays empty for them.
            Rows.Add(MembershipPickerRowViewModel.Create(
                folder.FolderId, folder.DisplayName,
                FolderPathDisplay.Shorten(folder.LocalPath, 46),
                access?.State ?? MembershipState.None,
                access?.Role ?? FolderRole.Unknown));
        }
    }

    public string ContactUserId { get; }
    public string ContactDisplayName { get; }
    public string ContactEmail { get; }

    public string Title => Loc.TF("Contacts_Picker_Title", ContactDisplayName);
    public string SubtitleResourceKey => "Contacts_Picker_Subtitle";
    public string? SubtitleOverride => ContactEmailLine.For(ContactEmail, null);
    public string SectionLabelResourceKey => "Contacts_Picker_SectionMyFolders";
    public string ConfirmResourceKey => "Contacts_Picker_Save";
    public string NoteResourceKey => "Contacts_Picker_Note";
    public string EmptyResourceKey => "Contacts_Picker_NoOwnedFolders";

    // No email-invite shortcut on this picker; the card's row never shows.
    public bool ShowEmailInvite => false;
    public string? EmailInviteFolderId => null;

    // The role choice shows only while some row has no access yet.
    public bool ShowRoleChoice
        => Rows.Any(r => r.CurrentState == MembershipState.None);

    public ObservableCollection<MembershipPickerRowViewModel> Rows { get; } = new();

    private FolderRole _selectedRole = FolderRole.Reader;

    // Clamped to the shareable set.
    public FolderRole SelectedRole
    {
        get => _selectedRole;
        // Values outside the shareable set are clamped on write, so the getter only ever returns a
        // shareable role; the initial Reader is not passed through the clamp.
        set => _selectedRole = ContactFolderVocabulary.ClampToShareableRole(value);
    }

    /// <summary>
    /// Every staged row shares the one SelectedRole; it matters only for Grant rows, since For
    /// drops the role to Unknown on revokes. The row's IntentRevision is copied across so the
    /// operation carries the revision it was staged against.
    /// </summary>
    public IReadOnlyList<MembershipChangeOperation> BuildDiff()
        => Rows.Where(r => r.HasChange)
            .Select(r => MembershipChangeOperation.For(
                r.TargetId, ContactUserId, r.Operation, SelectedRole)
                with { IntentRevision = r.IntentRevision })
            .ToList();

    /// <summary>
    /// Notices use the row's committed CurrentRole, since this picker has no staged drawer roles.
    /// </summary>
    public IReadOnlyList<RoleNotAppliedNotice> RolesNotApplied()
        => Rows.Where(r => RoleNotAppliedNotice.Applies(r, SelectedRole))
            .Select(r => new RoleNotAppliedNotice(
                r.TargetId, ContactUserId, ContactDisplayName,
                r.TargetDisplayName, r.CurrentRole, SelectedRole, TargetIsFolder: true))
            .ToList();
}

// <summary>
// Folder-centric composition: one folder, many contacts — the selected
// node's access card.
// </summary>
public sealed class FolderContactPickerViewModel : IMembershipPickerViewModel
{
    public FolderContactPickerViewModel(
        FolderAccessItem folder,
        IReadOnlyList<ContactListItem> contacts)
    {
        FolderId = folder.FolderId;
        FolderDisplayName = folder.DisplayName;

        // Same first-wins collapse as the contact picker, keyed by ContactUserId, so a contact
        // listed twice on the folder does not throw.
        var accessByContact = folder.People
            .GroupBy(p => p.ContactUserId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Every active contact gets a row against this folder, even without
        // a membership row, so the operator can grant a contact first access
        // to it. Non-active contacts are left out.
        foreach (var contact in contacts
            .Where(c => c.Status == ContactStatus.Active))
        {
            accessByContact.TryGetValue(contact.ContactUserId, out var access);

            Rows.Add(MembershipPickerRowViewModel.Create(
                contact.ContactUserId, contact.DisplayLabel,
                contact.GrantedFolderCount > 0
                    ? Loc.T("Contacts_Card_ContactOnly")
                    : Loc.T("Contacts_Card_NoFolders"),
                access?.State ?? MembershipState.None,
                access?.Role ?? FolderRole.Unknown,
                contact.Email,
                isPersonRow: true));
        }
    }

    public string FolderId { get; }
    public string FolderDisplayName { get; }

    // Staged snapshot from the hosting card: target ids with a staged role
    // pick and target ids staged for removal. Empty by default.
    public System.Collections.Generic.IReadOnlyDictionary<string, FolderRole> DrawerStagedRoles { get; init; }
        = new System.Collections.Generic.Dictionary<string, FolderRole>(
            StringComparer.Ordinal);

    public System.Collections.Generic.IReadOnlySet<string> DrawerStagedRemovals { get; init; }
        = new System.Collections.Generic.HashSet<string>(
            StringComparer.Ordinal);

    public string Title => Loc.T("Share_Picker_Title");
    public string SubtitleResourceKey => "Share_Picker_Subtitle";
    public string? SubtitleOverride => FolderDisplayName;
    public string SectionLabelResourceKey => "Share_Picker_SectionContacts";
    public string EmptyResourceKey => "Share_Picker_NoContacts";
    public string ConfirmResourceKey => "Share_Picker_Send";
    public string NoteResourceKey => "Share_Picker_Note";

    // Email-invite shortcut onto this folder.
    public bool ShowEmailInvite => true;
    public string? EmailInviteFolderId => FolderId;

    // The role choice shows whenever the email invite shows, or while some
    // row has no access yet.
    public bool ShowRoleChoice
        => ShowEmailInvite || Rows.Any(r => r.CurrentState == MembershipState.None);

    // Role for a row: the staged role when one was picked, otherwise the
    // committed role.
    private FolderRole EffectiveRole(MembershipPickerRowViewModel row)
        => DrawerStagedRoles.TryGetValue(row.TargetId, out var staged) ? staged : row.CurrentRole;

    public ObservableCollection<MembershipPickerRowViewModel> Rows { get; } = new();

    private FolderRole _selectedRole = FolderRole.Reader;

    public FolderRole SelectedRole
    {
        get => _selectedRole;
        set => _selectedRole = ContactFolderVocabulary.ClampToShareableRole(value);
    }

    /// <summary>
    /// Here FolderId is fixed and the row's TargetId is the contact, the reverse of
    /// ContactFolderPickerViewModel.BuildDiff.
    /// </summary>
    public IReadOnlyList<MembershipChangeOperation> BuildDiff()
        => Rows.Where(r => r.HasChange)
            .Select(r => MembershipChangeOperation.For(
                FolderId, r.TargetId, r.Operation, SelectedRole)
                with { IntentRevision = r.IntentRevision })
            .ToList();

    // Rows staged for removal produce no notice.
    public IReadOnlyList<RoleNotAppliedNotice> RolesNotApplied()
        => Rows.Where(r => !DrawerStagedRemovals.Contains(r.TargetId)
                && RoleNotAppliedNotice.Applies(r, SelectedRole, EffectiveRole(r)))
            .Select(r => new RoleNotAppliedNotice(
                FolderId, r.TargetId,
                r.TargetDisplayName, FolderDisplayName,
                EffectiveRole(r), SelectedRole, TargetIsFolder: false))
            .ToList();
}
