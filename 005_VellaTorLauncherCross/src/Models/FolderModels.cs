/*
 * Folder enums for the scope filter, management availability, membership, role, sync direction and
 * session state. Membership, role and sync direction default to Unknown, their member zero.
 */
namespace VellaTor.Launcher.Cross.Models;

public enum FolderScopeFilter { All, Owned, Shared }

public enum FolderManagementAvailability { Checking, Owner, NonOwner, Unavailable }

public enum MembershipState { Unknown, None, Pending, Active, Accepted, AdminManagedMember, Committed, Member }

public enum FolderRole { Unknown, Owner, Editor, Reader, Admin, Administrator, Contributor, Viewer, Writer }

public enum FolderSyncDirection { Unknown, Incoming, Outgoing }

public enum FolderSessionState { Valid, Expired, Revoked }
