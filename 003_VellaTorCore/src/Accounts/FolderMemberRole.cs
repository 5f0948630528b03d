/*
 * Folder access roles; Owner is zero, so an unset role reads as Owner.
 */
namespace VellaTor.Core.Accounts;

public enum FolderMemberRole
{
    Owner = 0,
    Editor = 1,
    Viewer = 2
}
