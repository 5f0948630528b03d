using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// One person row in the folder access drawer: a contact's membership, or an outstanding
/// invitation the owner sent. Role edits and removal are staged here and only sent when the
/// drawer is saved.
/// </summary>
public sealed partial class FolderAccessPersonViewModel : ObservableObject
{
    /// <summary>Index of the editor item in the row's role box; the reader item is 1.</summary>
    public const int EditorRoleIndex = 0;
    public const int ReaderRoleIndex = 1;

    private readonly int _initialRoleIndex;
    private readonly bool _canManage;

    public FolderAccessPersonViewModel(
        string contactUserId,
        string displayName,
        string email,
        FolderRole role,
        MembershipState state,
        bool canManage,
        bool isHighlighted = false,
        string? inviteId = null,
        string? invitationDetail = null)
    {
        ContactUserId = contactUserId ?? string.Empty;
        DisplayName = displayName ?? string.Empty;
        Email = email ?? string.Empty;
        Role = role;
        State = state;
        InviteId = string.IsNullOrWhiteSpace(inviteId) ? null : inviteId;
        InvitationDetail = invitationDetail ?? string.Empty;
        IsHighlighted = isHighlighted;
        _canManage = canManage;
        _initialRoleIndex = role is FolderRole.Reader or FolderRole.Viewer ? ReaderRoleIndex : EditorRoleIndex;
        _roleIndex = _initialRoleIndex;
    }

    public string ContactUserId { get; }
    public string DisplayName { get; }
    public string Email { get; }
    public FolderRole Role { get; }
    public MembershipState State { get; }

    /// <summary>Set for an invitation row (an invite not yet accepted by anyone); null for a member.</summary>
    public string? InviteId { get; }
    private readonly string InvitationDetail;

    public bool IsInvitation => InviteId is not null;

    /// <summary>An invitation, or a membership the contact has not accepted yet.</summary>
    public bool IsPending => IsInvitation || State == MembershipState.Pending;

    public bool IsHighlighted { get; }

    public string Initials => FolderStackAvatarViewModel.For(ContactUserId, DisplayName).Initials;

    public IBrush? AvatarBrush =>
        Application.Current?.TryFindResource("TetherSurfaceBrush", out var brush) == true ? brush as IBrush : null;

    public bool ShowEmail => ContactEmailLine.Has(Email, DisplayName);

    /// <summary>Stable per-row suffix of the row's automation ids.</summary>
    public string AutomationKey => IsInvitation ? "invite_" + InviteId : ContactUserId;

    public string DetailText => IsInvitation
        ? InvitationDetail
        : Loc.T(ContactFolderVocabulary.MembershipStateResourceKey(State));

    /// <summary>The role box shows for an active member of a folder the user may manage.</summary>
    public bool CanEditRole => _canManage && !IsInvitation && State == MembershipState.Active;

    /// <summary>A row staged for removal keeps its role box but cannot change it.</summary>
    public bool IsRoleEditable => CanEditRole && !IsPendingRemoval;

    /// <summary>The owner can withdraw an invitation or a pending membership and remove an active one.</summary>
    public bool CanRevoke => IsInvitation
        || (!string.IsNullOrWhiteSpace(ContactUserId) && State is MembershipState.Active or MembershipState.Pending);

    public bool CanRemove => _canManage && CanRevoke;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StagedRoleIndex), nameof(HasStagedRoleChange))]
    private int _roleIndex;

    public int StagedRoleIndex => RoleIndex;

    public bool HasStagedRoleChange => CanEditRole && RoleIndex != _initialRoleIndex;

    /// <summary>The wire role the staged index stands for.</summary>
    public string StagedWireRole => RoleIndex == ReaderRoleIndex ? "viewer" : "member";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RowOpacity), nameof(RemoveLabel), nameof(StateLabel), nameof(IsRoleEditable))]
    private bool _isPendingRemoval;

    public double RowOpacity => IsPendingRemoval ? 0.5 : 1.0;

    public string RemoveLabel => IsPendingRemoval
        ? Loc.T("Access_UndoRemove")
        : Loc.TF(IsPending ? "Access_WithdrawPerson" : "Access_RemovePerson", DisplayName);

    public string StateLabel => IsPendingRemoval
        ? Loc.T(IsPending ? "Access_State_Withdrawing" : "Access_State_Removing")
        : IsPending
            ? Loc.T("Access_State_Pending")
            : Loc.T(ContactFolderVocabulary.RoleResourceKey(Role));

    /// <summary>Raises every text so bound labels follow a language change.</summary>
    public void RelocalizeText()
    {
        OnPropertyChanged(nameof(DetailText));
        OnPropertyChanged(nameof(RemoveLabel));
        OnPropertyChanged(nameof(StateLabel));
    }
}
