/*
 * Holds one folder as the current user sees it, with its people list. Each derived property
 * re-filters People by IsGranted on every read, so no count is stored.
 */
namespace VellaTor.Launcher.Cross.Models;

public sealed record FolderAccessItem(
    string FolderId,
    string DisplayName,
    string LocalPath,
    string OwnerUserId,
    string OwnerDisplayName,
    bool IsOwner,
    int EnabledOwnDeviceCount,
    IReadOnlyList<FolderPersonAccess> People,
    FolderRole MyRole = FolderRole.Unknown,
    MembershipState MyState = MembershipState.Unknown)
{
    public IReadOnlyList<FolderPersonAccess> GrantedPeople =>
        People.Where(p => p.IsGranted).ToList();

    public int GrantedPeopleCount => People.Count(p => p.IsGranted);

    public bool IsMyMembershipPending => !IsOwner && MyState == MembershipState.Pending;

    /// <summary>
    /// Sharing is the main action only while nobody is granted; for example, three people who are
    /// all ungranted give a count of zero.
    /// </summary>
    public bool ShowShareAsPrimaryAction =>
        GrantedPeopleCount == 0;

    public bool CanGrantAccess => IsOwner;
}
