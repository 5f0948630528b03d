namespace VellaTor.Launcher.Cross.ViewModels;

// This is a value row. Collection equality and label refreshes read
// property snapshots; they must never be an observable back-edge into the loading service.
public sealed record OutgoingFolderInvitationViewModel(
    string FolderId,
    string FolderDisplayName,
    int Count,
    bool Known,
    bool Stale)
{
    public string CountText
    {
        get
        {
            // An unknown count shows loading text, or an unavailable text once stale; Count is not
            // shown in either case.
            if (!Known) return VellaTor.Core.Localization.Loc.T(Stale ? "Invitations_CountUnavailable" : "Invitations_Loading");
            return Stale ? VellaTor.Core.Localization.Loc.TF("Invitations_LastKnownFmt", Count) : Count.ToString();
        }
    }

    // The names the sent-invitation row builder (ContactBookView XamlClosure_3.Build_3) binds.
    public string Current => FolderDisplayName;
    public string CurrentLabel => SummaryText;
    public string Folder => FolderId;

    public int PendingPeopleCount { get; init; }
    public bool CorrelationKnown { get; init; } = true;
    public int InvitationCount { get; init; }
    public string InviteeDisplayName { get; init; } = "";

    /// <summary>
    /// The owner's pending summary wins when non-empty; an empty result falls back to CountText.
    /// </summary>
    public string SummaryText =>
        FolderViewModel.OwnerPendingSummary(PendingPeopleCount, InviteeDisplayName, InvitationCount, Known, Stale) is { Length: > 0 } pending
            ? pending
            : CountText;
}
