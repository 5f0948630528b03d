/*
 * The contact list contract: observable contacts, invite by email or user id, revoke, and refresh,
 * optionally for one folder.
 */
namespace VellaTor.Launcher.Cross.Services;

public interface IContactBook
{
    System.Collections.ObjectModel.ReadOnlyObservableCollection<MemberViewModel> Contacts { get; }
    Task InviteAsync(string emailOrUserId);
    Task RevokeAsync(string memberId);
    Task RefreshAsync(string? folderId = null);
}
