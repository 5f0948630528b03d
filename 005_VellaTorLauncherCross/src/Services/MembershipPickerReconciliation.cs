/*
 * Updates membership picker rows after a save, using the save's per-card results and a newly
 * loaded contact snapshot. A row that has a satisfied result takes the snapshot's state and role
 * only when the snapshot proves the intent held; otherwise it is reset. Its intent revision is
 * then raised past the snapshot's.
 */
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

internal static class MembershipPickerReconciliation
{
    public static void Apply(
        IMembershipPickerViewModel model,
        MembershipMutationReport report,
        ContactFolderSnapshot snapshot,
        ContactSnapshotHealth health)
    {
        for (var index = 0; index < model.Rows.Count; index++)
        {
            var row = model.Rows[index];
            // In a folder picker the rows target folders for one contact; in a contact picker they
            // target contacts for one folder. Any other model yields nulls, so every row is
            // skipped.
            var folderId = model is ContactFolderPickerViewModel
                ? row.TargetId
                : (model as FolderContactPickerViewModel)?.FolderId;
            var contactId = model is FolderContactPickerViewModel
                ? row.TargetId
                : (model as ContactFolderPickerViewModel)?.ContactUserId;
            if (folderId is null || contactId is null) continue;
            // Folder ids match case-insensitively and contact ids exactly. Rows with no satisfied
            // card are left untouched.
            var result = report.Results.FirstOrDefault(result =>
                result.IsSatisfied
                && string.Equals(result.Operation.FolderId, folderId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(result.Operation.ContactUserId, contactId, StringComparison.Ordinal));
            if (result is null) continue;
            var folder = snapshot.Folders.FirstOrDefault(item =>
                string.Equals(item.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
            var person = folder?.People.FirstOrDefault(item =>
                string.Equals(item.ContactUserId, contactId, StringComparison.Ordinal));
            // A person absent from an owned folder reads as None, which proves a revoke.
            var confirmed = person?.State ?? MembershipState.None;
            // Proof needs a Fresh snapshot of an owned folder whose state matches the intent.
            // Without it, the row shows None with an Unknown role.
            var proves = health == ContactSnapshotHealth.Fresh
                && folder?.IsOwner == true
                && (result.Operation.Operation == MembershipOperation.Grant
                    ? confirmed is MembershipState.Member or MembershipState.AdminManagedMember
                    : confirmed == MembershipState.None);

            var updated = MembershipPickerRowViewModel.Create(
                row.TargetId, row.TargetDisplayName, row.TargetDetail,
                proves ? confirmed : MembershipState.None,
                proves ? person?.Role ?? FolderRole.Unknown : FolderRole.Unknown,
                row.TargetEmail, row.IsPersonRow);
            // Row null with snapshot 7 gives 8, and row 9 with snapshot 7 gives 10. The checked
            // block throws at long.MaxValue.
            updated.IntentRevision = checked(Math.Max(row.IntentRevision ?? snapshot.SnapshotRevision,
                    snapshot.SnapshotRevision) + 1);
            model.Rows[index] = updated;
        }
    }
}
