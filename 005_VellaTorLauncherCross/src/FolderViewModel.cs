using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Devices;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// One folder card. Most setters return early on an unchanged value and then raise every derived
/// property that reads the changed field, so new derived text must be added to those raise lists.
/// </summary>
public sealed class FolderViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    /// <summary>
    /// Call after a language switch: these properties build their text through Loc at read time and
    /// hold nothing cached, so raising them is enough to re-read them in the new language.
    /// </summary>
    public void RelocalizeDerivedText()
    {
        Raise(nameof(DirectionTip));
        Raise(nameof(OwnerLabel));
        Raise(nameof(MyRoleText));
        Raise(nameof(OwnDeviceCountText));
        Raise(nameof(PeopleSummaryText));
        Raise(nameof(HasPeopleSummary));
        Raise(nameof(PendingPeopleText));
        Raise(nameof(PrimaryAccessActionText));
        Raise(nameof(StatusText)); Raise(nameof(StatusTooltip)); Raise(nameof(StatusAccessibilityText));
        Raise(nameof(ExcludedNoteTooltip));
    }

    public string FolderId { get; set; } = "";

    private bool _isProjectionOnly;
    /// <summary>Account-scope projection only: the card no longer has any valid local root. Its raw
    /// fields stay behind for Remove/forget, while local actions are hidden.</summary>
    internal bool IsProjectionOnly { get => _isProjectionOnly; set
    { if (_isProjectionOnly == value) return; _isProjectionOnly = value; Raise(nameof(IsProjectionOnly)); Raise(nameof(ShowPauseAction)); Raise(nameof(ShowUseExistingLocalCopyAction)); } }
    public bool ShowUseExistingLocalCopyAction => !IsProjectionOnly;
    private string _displayName = "";
    public string DisplayName { get => _displayName; set {
        if (_displayName == value) return;
        _displayName = value; Raise(nameof(DisplayName)); Raise(nameof(DisplayLabel)); Raise(nameof(Name)); } }
    private string? _displayLabel;
    /// <summary>Compound identity label such as "Work / Device Sync". Defaults to DisplayName.</summary>
    public string DisplayLabel { get => _displayLabel ?? DisplayName; set
    { if (_displayLabel == value) return; _displayLabel = value; Raise(nameof(DisplayLabel)); Raise(nameof(Name)); } }
    /// <summary>The row's name as the folder rows bind it (alias of <see cref="DisplayLabel"/>).</summary>
    public string Name => DisplayLabel;
    private string _localPath = "";
    public string LocalPath { get => _localPath; set
    { if (_localPath == value) return; _localPath = value; Raise(nameof(LocalPath)); Raise(nameof(LocalPathDisplay)); } }
    /// <summary>Single-line, shortener-aware path line for the Dashboard folder card.
    /// Dashboard path text uses the shared shortener so the user's home reads
    /// as ~/... and a long absolute path is an ellipsis-middle form rather than a mid-word cut.
    /// The full raw path remains in LocalPath for the tooltip and editor field.</summary>
    public string LocalPathDisplay => FolderPathDisplay.Shorten(_localPath, 46);
    /// <summary>The folder id as the folder-detail actions look a card up by.</summary>
    public string FolderIdValue => FolderId;
    /// <summary>True when this device binds the folder to a local root (a discovered share it
    /// never joined has none).</summary>
    public bool HasLocalBinding => !IsProjectionOnly && !string.IsNullOrWhiteSpace(_localPath);

    private FolderSyncState _syncState;
    public FolderSyncState SyncState
    {
        get => _syncState;
        // Only ShowPauseAction is raised because nothing else on the card reads SyncState.
        set { if (_syncState == value) return; _syncState = value; Raise(nameof(ShowPauseAction)); }
    }
    /// <summary>The user-facing Pause/Resume action belongs only to an actually live folder sync.
    /// Recovery states must stay repairable rather than silently resumed.</summary>
    public bool ShowPauseAction => IsActive && !IsProjectionOnly && SyncState is not (
        FolderSyncState.RecoveryNeeded or FolderSyncState.RecoveryCommitFailed);
    /// <summary>Set when this folder's root would overlap another existing sync folder.</summary>
    public bool IsRootOverlapBlocked { get; set; }
    private string? _operationStatusKey;
    /// <summary>Foreground action key: non-null while this row
    /// is awaiting authoritative server confirmation of a foreground action.
    /// The shell renders a busy/progress treatment, disables the
    /// original button, and gates overlapping actions until the key clears.</summary>
    public string? OperationStatusKey { get => _operationStatusKey; set
    { if (_operationStatusKey == value) return; _operationStatusKey = value;
      // A busy key overrides the row's status text, colour, tooltip and accessibility text, so all
      // of them must refresh when the key is set or cleared.
      Raise(nameof(OperationStatusKey)); Raise(nameof(IsOperationBusy)); Raise(nameof(ShowOperationProgress));
      Raise(nameof(CanInteract)); Raise(nameof(StatusText)); Raise(nameof(StatusColor));
      Raise(nameof(StatusTooltip));
      Raise(nameof(StatusAccessibilityText)); } }
    /// <summary>True while this row has an in-flight foreground action that
    /// owns the folder's lifecycle.</summary>
    public bool IsOperationBusy => OperationStatusKey != null;
    /// <summary>Whether the folder-level busy surface (progress meter, Pause/Resume) should show.
    /// Narrower than <see cref="IsOperationBusy"/>: a blocked recovery does not light it up.</summary>
    public bool ShowOperationProgress => IsOperationBusy
        && OperationStatusKey != "FolderOperation_RecoveryBlocked";
    /// <summary>True when the user can interact with this row (no foreground
    /// action is blocking it).</summary>
    public bool CanInteract => OperationStatusKey == null;

    private string _statusText = "Idle";
    public string StatusText
    {
        // While busy the row text is the localized operation key; the stored text is kept and
        // returns once the key clears.
        get => OperationStatusKey is { } k ? Loc.T(k) : _statusText;
        set { _statusText = value; Raise(nameof(StatusText)); }
    }
    private string _statusColor = "#9AA7B4";
    public string StatusColor
    {
        // The busy colour matches the Progress tone colour in ApplyStatusDiagnosis.
        get => IsOperationBusy ? "#2E8BC0" : _statusColor;
        set { _statusColor = value; Raise(nameof(StatusColor)); }
    }
    private string? _attentionReason;
    public string? AttentionReason        // why the user must act; drives the Attention filter
    { get => _attentionReason;
      set { _attentionReason = value; Raise(nameof(AttentionReason)); } }
    private FolderStatusDiagnosis? _statusDiagnosis;
    /// <summary>The client-side status diagnosis the folder header/badge render. Set by
    /// <see cref="ApplyStatusDiagnosis"/>; <c>null</c> only before the first projection.</summary>
    public FolderStatusDiagnosis? StatusDiagnosis
    {
        get => _statusDiagnosis;
        private set { _statusDiagnosis = value; Raise(nameof(StatusDiagnosis)); Raise(nameof(StatusTooltip)); Raise(nameof(StatusAccessibilityText)); Raise(nameof(ShowEnableHereAction)); Raise(nameof(ShowReselectFolderAction)); }
    }
    /// <summary>The separate action that grants full-folder sync for a remote folder
    /// not yet synced on this device.</summary>
    public bool ShowEnableHereAction => StatusDiagnosis?.Code == "folder.not_synced_here";
    /// <summary>Name-based local recovery is offered only when the diagnosis says the local root is missing.</summary>
    public bool ShowReselectFolderAction => StatusDiagnosis?.Code == "folder.root_missing";
    /// <summary>Hover content for the status surface: the diagnosis's tooltip. Falls back to
    /// <see cref="AttentionReason"/> for a folder not yet diagnosed. While a foreground action is
    /// busy the status text owns the surface.</summary>
    public string? StatusTooltip
        => IsOperationBusy ? StatusText : StatusDiagnosis?.Tooltip ?? AttentionReason;
    /// <summary>Accessibility description: exactly the synchronized row text and diagnosis detail.</summary>
    public string? StatusAccessibilityText
        => IsOperationBusy ? StatusText
            : StatusDiagnosis?.AccessibilityText ?? string.Join(". ", new[] { StatusText, AttentionReason }
                .Where(value => !string.IsNullOrWhiteSpace(value)));
    /// <summary>Projects a diagnosis into the row: stores it, sets the localized row text and reason, and
    /// picks the status tone color (Healthy/Progress/Info/Action/Critical bands; any other tone keeps the
    /// current color).</summary>
    internal void ApplyStatusDiagnosis(FolderStatusDiagnosis diagnosis)
    {
        // The StatusDiagnosis setter raises tooltip, accessibility and action visibility, so it
        // runs before the text fields below are changed.
        StatusDiagnosis = diagnosis;
        var color = diagnosis.Tone switch
        {
            FolderStatusTone.Healthy => "#16835B",
            FolderStatusTone.Progress => "#2E8BC0",
            // Informational/waiting/unknown share the neutral grey.
            FolderStatusTone.Info or FolderStatusTone.Waiting or FolderStatusTone.Unknown => "#7B8490",
            FolderStatusTone.Action or FolderStatusTone.Choice => "#C78616",
            FolderStatusTone.Critical => "#C24B4B",
            _ => StatusColor,
        };
        StatusColor = color;
        // The backing fields are written so that each property is raised once below rather than
        // twice, once through the setters.
        _statusText = diagnosis.RowText;   // backing field directly
        _attentionReason = diagnosis.Tooltip;
        Raise(nameof(StatusText)); Raise(nameof(AttentionReason)); Raise(nameof(StatusTooltip)); Raise(nameof(StatusAccessibilityText));
    }
    public bool AttentionIsSticky { get; set; }
    private bool _isShared;
    public bool IsShared { get => _isShared; set { _isShared = value; Raise(nameof(IsShared)); } }
    private bool _canManageSharing;
    public bool CanManageSharing { get => _canManageSharing; set { if (_canManageSharing == value) return; _canManageSharing = value; Raise(nameof(CanManageSharing)); } }
    private bool _canManageAccess;
    // The card shows Access only when the account's own share-manage flag is affirmatively true.
    public bool CanManageAccess { get => _canManageAccess; set { if (_canManageAccess == value) return; _canManageAccess = value; Raise(nameof(CanManageAccess)); Raise(nameof(CanRename)); } }
    private int? _memberCount = 1;
    // Null when the folder shows no count at all (an optional view-only folder without a credential).
    public int? MemberCount { get => _memberCount; set { _memberCount = value; Raise(nameof(MemberCount)); Raise(nameof(MemberCountText)); } }
    private bool _memberCountIsMeasured;
    /// <summary>True when MemberCount came from the relay's member roster rather than an estimate.</summary>
    public bool MemberCountIsMeasured { get => _memberCountIsMeasured; set { if (_memberCountIsMeasured == value) return; _memberCountIsMeasured = value; Raise(nameof(MemberCountIsMeasured)); } }
    // Prebuilt so it can be bound with a plain {Binding MemberCountText} instead of an inline
    // {Binding MemberCount, StringFormat=...}.
    public string MemberCountText => MemberCount is { } count ? $"{count} members" : string.Empty;
    // "You" only when the live-account projection says this account is the owner. Unknown ownership
    // hides owner/sharing/access affordances.
    private bool _ownershipKnown;
    public bool IsOwner
    {
        get => _isOwner;
        set
        {
            // The first assignment also makes ownership known, so a value equal to the default
            // still has to raise every ownership-dependent property.
            bool firstKnown = !_ownershipKnown;
            _ownershipKnown = true;
            if (_isOwner == value)
            {
                if (firstKnown)
                {
                    // The owner flag did not change, so IsOwner is not raised; only properties
                    // that read _ownershipKnown are.
                    Raise(nameof(OwnershipKnown)); Raise(nameof(CanRename));
                    Raise(nameof(IsSharedWithMe)); Raise(nameof(HasMyRole)); Raise(nameof(OwnerLabel));
                    Raise(nameof(OwnDeviceCountText)); Raise(nameof(DirectionTip)); Raise(nameof(PeopleSummaryText));
                    Raise(nameof(HasPeopleSummary)); Raise(nameof(HasPendingPeople)); Raise(nameof(PendingPeopleText));
                    Raise(nameof(PrimaryAccessActionText));
                }
                return;
            }
            _isOwner = value; Raise(nameof(IsOwner)); Raise(nameof(CanRename));
            Raise(nameof(OwnershipKnown)); Raise(nameof(IsSharedWithMe)); Raise(nameof(HasMyRole));
            Raise(nameof(OwnerLabel)); Raise(nameof(DirectionTip)); Raise(nameof(OwnDeviceCountText));
            Raise(nameof(PeopleSummaryText)); Raise(nameof(HasPeopleSummary)); Raise(nameof(HasPendingPeople));
            Raise(nameof(PendingPeopleText)); Raise(nameof(PrimaryAccessActionText));
        }
    }
    public bool OwnershipKnown => _ownershipKnown;
    /// <summary>
    /// Renaming needs a known ownership, owner status and an affirmative manage flag; unknown
    /// ownership always blocks it.
    /// </summary>
    public bool CanRename => OwnershipKnown && IsOwner && CanManageAccess;
    public bool IsSharedWithMe => _ownershipKnown && !_isOwner;

    // The account's own role on a folder shared with it (Unknown when access absent, access ended, or
    // ownership unknown). Drives the "Shared with you · Editor/Viewer" label.
    private FolderRole _myRole;
    public FolderRole MyRole
    {
        get => _myRole;
        set { if (_myRole == value) return; _myRole = value; Raise(nameof(MyRole)); Raise(nameof(HasMyRole)); Raise(nameof(MyRoleText)); }
    }
    /// <summary>
    /// The role label shows only for a known non-owner with access still in place and a concrete
    /// Editor or Reader role.
    /// </summary>
    public bool HasMyRole => _ownershipKnown && !_isOwner && !_accessEnded
        && (_myRole == FolderRole.Editor || _myRole == FolderRole.Reader);
    /// <summary>True once the account has lost admission to this folder (revoked / removed).</summary>
    private bool _accessEnded;
    public bool AccessEnded
    {
        get => _accessEnded;
        set { if (_accessEnded == value) return; _accessEnded = value; Raise(nameof(AccessEnded)); Raise(nameof(HasMyRole)); }
    }
    public string MyRoleText => Loc.TF("Folders_YourRole", Loc.T(ContactFolderVocabulary.RoleResourceKey(_myRole)));
    private string _ownerDisplayName = "";
    public string OwnerDisplayName { get => _ownerDisplayName; set
    { if (_ownerDisplayName == value) return; _ownerDisplayName = value; Raise(nameof(OwnerDisplayName)); Raise(nameof(OwnerLabel)); Raise(nameof(PeopleSummaryText)); } }
    public string OwnerLabel => !_ownershipKnown ? string.Empty
        : (_isOwner ? Loc.T("Folders_Owner_You")
            : string.IsNullOrWhiteSpace(_ownerDisplayName) ? Loc.T("Folders_OwnerIsUnknown") : Loc.TF("Folders_Owner_Other", _ownerDisplayName));

    // Enabled-member counts projected by the list/detail presenters.
    private int _enabledOwnDeviceCount;
    public int EnabledOwnDeviceCount
    {
        get => _enabledOwnDeviceCount;
        set
        {
            if (_enabledOwnDeviceCount == value) return;
            _enabledOwnDeviceCount = value; Raise(nameof(EnabledOwnDeviceCount)); Raise(nameof(OwnDeviceCountText));
        }
    }
    // Pluralized device count text.
    public string OwnDeviceCountText
        => _ownershipKnown ? Loc.TP("Folders_DeviceCount", _enabledOwnDeviceCount) : string.Empty;

    private int _activePeopleCount;
    public int ActivePeopleCount
    {
        get => _activePeopleCount;
        set
        {
            if (_activePeopleCount == value) return;
            _activePeopleCount = value; Raise(nameof(ActivePeopleCount)); Raise(nameof(GrantedPeopleCount));
            Raise(nameof(PeopleSummaryText)); Raise(nameof(HasPeopleSummary)); Raise(nameof(PrimaryAccessActionText));
        }
    }
    private int _pendingPeopleCount;
    public int PendingPeopleCount
    {
        get => _pendingPeopleCount;
        set
        {
            if (_pendingPeopleCount == value) return;
            _pendingPeopleCount = value; Raise(nameof(PendingPeopleCount)); Raise(nameof(GrantedPeopleCount));
            Raise(nameof(HasPendingPeople)); Raise(nameof(PendingPeopleText));
            Raise(nameof(PeopleSummaryText)); Raise(nameof(HasPeopleSummary)); Raise(nameof(PrimaryAccessActionText));
        }
    }
    private int _pendingInvitationCount;
    public int PendingInvitationCount
    {
        get => _pendingInvitationCount;
        set
        {
            if (_pendingInvitationCount == value) return;
            _pendingInvitationCount = value; Raise(nameof(PendingInvitationCount));
            Raise(nameof(HasPendingPeople)); Raise(nameof(PendingPeopleText));
            Raise(nameof(PeopleSummaryText)); Raise(nameof(HasPeopleSummary));
            Raise(nameof(PrimaryAccessActionText));
        }
    }
    private bool _pendingInvitationsKnown = true;
    public bool PendingInvitationsKnown
    {
        get => _pendingInvitationsKnown;
        set
        {
            if (_pendingInvitationsKnown == value) return;
            _pendingInvitationsKnown = value;
            Raise(nameof(HasPendingPeople));
            Raise(nameof(PendingPeopleText));
            Raise(nameof(PeopleSummaryText)); Raise(nameof(HasPeopleSummary));
            Raise(nameof(PrimaryAccessActionText));
        }
    }
    private bool _pendingInvitationsStale;
    public bool PendingInvitationsStale
    {
        get => _pendingInvitationsStale;
        set
        {
            if (_pendingInvitationsStale == value) return;
            _pendingInvitationsStale = value;
            Raise(nameof(PeopleSummaryText)); Raise(nameof(HasPeopleSummary));
            Raise(nameof(PrimaryAccessActionText));
            Raise(nameof(HasPendingPeople));
            Raise(nameof(PendingPeopleText));
        }
    }
    private string _pendingInviteeDisplayName = "";
    public string PendingInviteeDisplayName
    {
        get => _pendingInviteeDisplayName;
        set
        {
            if (_pendingInviteeDisplayName == value) return;
            _pendingInviteeDisplayName = value; Raise(nameof(PendingInviteeDisplayName)); Raise(nameof(PendingPeopleText));
        }
    }
    public int GrantedPeopleCount => _activePeopleCount + _pendingPeopleCount;

    /// <summary>Clears every account-derived roster field. Local path/name
    /// text remains because it explains/repairs the installed setting.</summary>
    public void ClearAccountProjection()
    {
        // Ownership is reset through the fields rather than IsOwner, because that setter always
        // marks ownership known; the events are raised by hand only if something was actually set
        // before.
        bool ownershipChanged = _isOwner || _ownershipKnown;
        _isOwner = false; _ownershipKnown = false;
        if (ownershipChanged)
        {
            Raise(nameof(IsOwner)); Raise(nameof(OwnershipKnown)); Raise(nameof(IsSharedWithMe));
            Raise(nameof(HasMyRole)); Raise(nameof(OwnerLabel)); Raise(nameof(DirectionTip)); Raise(nameof(OwnDeviceCountText));
            Raise(nameof(PeopleSummaryText)); Raise(nameof(HasPeopleSummary)); Raise(nameof(HasPendingPeople));
            Raise(nameof(PendingPeopleText)); Raise(nameof(PrimaryAccessActionText));
        }
        // These go through the setters so each raises its own dependents; setters with an equality
        // check stay quiet when the value is already cleared.
        MyRole = FolderRole.Unknown; OwnerDisplayName = string.Empty;
        EnabledOwnDeviceCount = 0; ActivePeopleCount = 0; PendingPeopleCount = 0; PendingInvitationCount = 0;
        // Invitations are marked unknown, not zero, so an owner card shows no "only you" text
        // until a fresh count arrives.
        PendingInvitationsKnown = false; PendingInvitationsStale = false;
        PendingInviteeDisplayName = string.Empty; IsShared = false; CanManageAccess = false;
        CanManageSharing = false;
        MemberCount = 0; DeviceChips.Clear(); OverflowCount = 0; ShowAddDevices = false;
        // The paused note is kept because pause is local state that survives losing the account
        // data.
        DeviceSummary = IsPaused ? Loc.T("Dash_DeviceSummary_PausedHere") : string.Empty;
        OwnDeviceAvatars.Clear(); PeopleAvatars.Clear();
    }

    // ---- per-card fields the Folders cards read ----
    // People summary on the expanded card. The owner's view counts the people with access; a
    // shared-with-me card names the owner. Pending invitations appear in their own footer.
    public string PeopleSummaryText
    {
        get
        {
            if (!_ownershipKnown) return string.Empty;
            if (!_isOwner)
                return string.IsNullOrWhiteSpace(_ownerDisplayName)
                    ? Loc.T("Folders_OwnerIsUnknown")
                    : Loc.TF("Folders_OwnerIs", _ownerDisplayName);
            // Owner view: active people win; otherwise any pending or uncertain invitation state
            // hides "only you", since that state could be untrue, and the pending footer carries
            // the message.
            if (_activePeopleCount > 0) return Loc.TP("Folders_PeopleCount", _activePeopleCount);
            if (_pendingPeopleCount > 0 || _pendingInvitationCount > 0 || !_pendingInvitationsKnown || _pendingInvitationsStale)
                return string.Empty;
            return Loc.T("Folders_OnlyYou");
        }
    }
    public bool HasPeopleSummary => !string.IsNullOrEmpty(PeopleSummaryText);
    /// <summary>
    /// Invitation counts bear on the footer only for the owner; a non-owner sees it only for
    /// pending memberships.
    /// </summary>
    public bool HasPendingPeople => _ownershipKnown && (_pendingPeopleCount > 0
        || (_isOwner && (_pendingInvitationCount > 0 || !_pendingInvitationsKnown || _pendingInvitationsStale)));
    public string PendingPeopleText => _isOwner
        ? OwnerPendingSummary(_pendingPeopleCount, _pendingInviteeDisplayName, _pendingInvitationCount, _pendingInvitationsKnown, _pendingInvitationsStale)
        : _pendingPeopleCount > 0 ? Loc.TP("Folders_PendingCount", _pendingPeopleCount) : string.Empty;

    internal static string OwnerPendingSummary(
        int pendingPeople,
        string? inviteeDisplayName,
        int invitations,
        bool invitationsKnown,
        bool invitationsStale)
    {
        var parts = new List<string>();
        if (pendingPeople > 0)
        {
            // One pending person with a known name is named; any other count shows the number,
            // e.g. 3 gives the membership-count text.
            parts.Add(pendingPeople == 1 && !string.IsNullOrWhiteSpace(inviteeDisplayName)
                ? Loc.TF("Folders_PendingWaitingFor", inviteeDisplayName)
                : Loc.TF("Folders_PendingMembershipCount", pendingPeople));
        }
        if (!invitationsKnown)
        {
            // An unknown invitation count is not a truthful zero.
            parts.Add(Loc.T(invitationsStale ? "Invitations_CountUnavailable" : "Invitations_Loading"));
        }
        else if (invitationsStale)
        {
            // A stale but known count is still shown, wrapped as last-known, e.g. 2 sent becomes
            // the last-known text around "2 sent".
            parts.Add(Loc.TF("Invitations_LastKnownFmt", Loc.TP("Folders_PendingSentCount", invitations)));
        }
        else if (invitations > 0)
        {
            parts.Add(Loc.TP("Folders_PendingSentCount", invitations));
        }
        // With no parts the result is empty, which is how a card without pending state shows no
        // footer text.
        return string.Join(" · ", parts);
    }

    public string PrimaryAccessActionText => OwnershipKnown
        ? IsOwner && PendingInvitationsKnown && !PendingInvitationsStale && GrantedPeopleCount == 0 && PendingInvitationCount == 0
            ? Loc.T("Folders_Action_Share")
            : Loc.T("Folders_Action_Access")
        : string.Empty;

    // ---- Folders card fields ----
    // IsOutgoing = the account's own folder (synced out / "from you"); otherwise it's
    // someone's share you're receiving.
    private bool _isOutgoing = true;
    /// <summary>
    /// This defaults to true but has no effect until ownership is known, since every reader checks
    /// _ownershipKnown first; ClearAccountProjection resets it to false.
    /// </summary>
    private bool _isOwner = true;
    public bool IsOutgoing { get => _isOutgoing; set
    { if (_isOutgoing == value) return; _isOutgoing = value; Raise(nameof(IsOutgoing)); Raise(nameof(IsIncoming)); Raise(nameof(DirectionTip)); } }
    // Outgoing XOR Incoming.
    public bool IsIncoming => !_isOutgoing;
    // Direction tooltip — state-accurate: outgoing, incoming owned by you, incoming shared with you,
    // or incoming with ownership not yet known.
    public string DirectionTip => !_isOutgoing
        ? (_ownershipKnown ? (_isOwner ? Loc.T("Dash_InTip_Owned") : Loc.T("Dash_InTip_Shared")) : Loc.T("Dash_InTip"))
        : Loc.T("Dash_OutTip");
    // Device/people stacks on the card, with a small "+N" for the overflow beyond the cap.
    private int _overflowCount;
    public ObservableCollection<FolderStackAvatarViewModel> OwnDeviceAvatars { get; } = new();
    public ObservableCollection<FolderStackAvatarViewModel> PeopleAvatars { get; } = new();
    public ObservableCollection<FolderDeviceChipViewModel> DeviceChips { get; } = new();
    public int OverflowCount { get => _overflowCount; set
    { if (_overflowCount == value) return; _overflowCount = value;
      Raise(nameof(OverflowCount)); Raise(nameof(OverflowText)); Raise(nameof(HasOverflow)); } }
    public string OverflowText => $"+{_overflowCount}";   // bound directly, no converter in the template
    public bool HasOverflow => _overflowCount > 0;
    private string _deviceSummary = "";   // e.g. "Synced to all 3 of your devices"
    public string DeviceSummary { get => _deviceSummary; set
    { if (_deviceSummary == value) return; _deviceSummary = value; Raise(nameof(DeviceSummary)); Raise(nameof(HasDeviceSummary)); } }
    public bool HasDeviceSummary => !string.IsNullOrWhiteSpace(_deviceSummary);
    // A note about devices outside the paired set that this app does not sync.
    private string? _excludedNote, _excludedNoteTooltip;
    public string? ExcludedNote { get => _excludedNote; set
    { if (_excludedNote == value) return; _excludedNote = value; Raise(nameof(ExcludedNote)); Raise(nameof(HasExcludedNote)); } }
    public bool HasExcludedNote => !string.IsNullOrWhiteSpace(_excludedNote);
    public string ExcludedNoteTooltip { get => _excludedNoteTooltip ?? Loc.T("Dash_Excluded_Tip");
        set { if (_excludedNoteTooltip == value) return; _excludedNoteTooltip = value; Raise(nameof(ExcludedNoteTooltip)); } }
    // The add-device controls and the device chips are mutually exclusive.
    private bool _showAddDevices;
    public bool ShowAddDevices
    {
        get => _showAddDevices;
        set { if (_showAddDevices == value) return;
              _showAddDevices = value; Raise(nameof(ShowAddDevices)); Raise(nameof(ShowDeviceChips)); }
    }
    public bool ShowDeviceChips => !_showAddDevices;

    // Paused + progress rendering.
    private bool _isPaused;
    public bool IsPaused { get => _isPaused; set
    { if (_isPaused == value) return; _isPaused = value; Raise(nameof(IsPaused)); Raise(nameof(IsActive)); Raise(nameof(ShowPauseAction)); } }
    /// <summary>Starter-example flag — drives the starter-folder hover title / tooltip.</summary>
    private bool _isStarterFolder;
    public bool IsStarterFolder { get => _isStarterFolder; set { if (_isStarterFolder == value) return;
        _isStarterFolder = value; Raise(nameof(IsStarterFolder)); } }
    public bool IsActive => !_isPaused;
    private double _progressPercent;
    public double ProgressPercent { get => _progressPercent; set
    { if (Math.Abs(_progressPercent - value) < 0.05) return; _progressPercent = value; Raise(nameof(ProgressPercent)); } }
    private string _progressText = "";
    public string ProgressText { get => _progressText; set
    { if (_progressText == value) return; _progressText = value;
      Raise(nameof(ProgressText)); Raise(nameof(HasProgress)); } }
    public bool HasProgress => !string.IsNullOrEmpty(_progressText);

    // Time of the last clean sync check. Transient (in-memory); null until the first clean scan.
    public DateTimeOffset? LastCleanSyncAt { get; set; }
}
