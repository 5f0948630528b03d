using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// The role choice bypasses the Membership List, so the browser reports it as
/// a value the shell turns into an inline notice on that person's row — beside the
/// folder's own role model line, where the owner reads it. Dismissible, non-modal, never a toast.
/// TargetIsFolder tells which side the picker's rows stand for: folders of one contact (true) or
/// contacts of one folder (false).
/// </summary>
public sealed record RoleNotAppliedNotice(
    string FolderId,
    string ContactUserId,
    string PersonName,
    string FolderName,
    FolderRole CurrentRole,
    FolderRole ChosenRole,
    bool CanOpenRoleEditor = false,
    bool TargetIsFolder = false)
{
    /// <summary>Stable key of the row the notice belongs to.</summary>
    public string RowKey => FolderId + ":" + ContactUserId;

    /// <summary>
    /// Both roles are localised before formatting, so the message arguments are person, current
    /// role, folder, chosen role in that order.
    /// </summary>
    public string Message => Loc.TF(
        "Access_RoleNotApplied",
        PersonName,
        Loc.T(ContactFolderVocabulary.RoleResourceKey(CurrentRole)),
        FolderName,
        Loc.T(ContactFolderVocabulary.RoleResourceKey(ChosenRole)));

    /// <summary>
    /// The conservative surface: a still-Active, still-held grant row whose role differs from
    /// the role just chosen. Pending/Invited/Removed rows and already-clean grant rows change
    /// nothing, so the screen keeps its status quo and no notice appears. Managers are excluded —
    /// writer access is already the strongest role this screen grants, so no raw role change is
    /// implied; ordering surfaces may still show such a person as able to read and write.
    /// </summary>
    public static bool Applies(
        MembershipPickerRowViewModel row,
        FolderRole chosenRole,
        FolderRole? effectiveRole = null)
    {
        // An explicit effective role overrides the row's wire role; callers that pass none compare
        // against row.CurrentRole.
        var currentRole = effectiveRole ?? row.CurrentRole;
        // Contacts chips keep the screen = the wire at all times: no local-for-this-save
        // role it could diverge from, so the role-not-applied notice never applies. The person picker (and
        // every caller) passes no effective role and keeps the wire value.
        return row.IsEditable
            && row.IsGrantIntended
            && row.CurrentState == MembershipState.Active
            && currentRole is FolderRole.Reader or FolderRole.Writer
            && currentRole != chosenRole;
    }
}
