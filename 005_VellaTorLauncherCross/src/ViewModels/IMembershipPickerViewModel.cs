using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.ViewModels;

public interface IMembershipPickerViewModel
{
    string Title { get; }
    string SubtitleResourceKey { get; }
    /// <summary>
    /// Read alongside SubtitleResourceKey; the rule for which one is shown lives in the
    /// implementing view model.
    /// </summary>
    string SubtitleOverride { get; }
    string SectionLabelResourceKey { get; }
    string EmptyResourceKey { get; }
    string ConfirmResourceKey { get; }
    string NoteResourceKey { get; }
    bool ShowRoleChoice { get; }
    bool ShowEmailInvite { get; }
    string EmailInviteFolderId { get; }
    /// <summary>
    /// The only settable member; it is read when ShowRoleChoice is true.
    /// </summary>
    FolderRole SelectedRole { get; set; }
    /// <summary>
    /// Rows are observable, so the view updates when rows are added or removed.
    /// </summary>
    System.Collections.ObjectModel.ObservableCollection<MembershipPickerRowViewModel> Rows { get; }
    /// <summary>
    /// Returns the membership changes made in the picker.
    /// </summary>
    IReadOnlyList<MembershipChangeOperation> BuildDiff();
    /// <summary>
    /// Returns the roles that were not applied.
    /// </summary>
    IReadOnlyList<RoleNotAppliedNotice> RolesNotApplied();
}
