using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A grant the relay answered with already_member: the person already holds access to (or an open
/// invitation for) the folder, so nothing new was sent. The picker shows it beside its rows; with
/// the picker gone the host shows the messages as a toast. The message is built on each read so a
/// language switch relocalises it.
/// </summary>
public sealed record ExistingMemberNotice(
    string FolderId,
    string ContactUserId,
    string PersonName,
    string FolderName,
    bool IsInvitationPending)
{
    /// <summary>Stable key of the row the notice belongs to.</summary>
    public string RowKey => FolderId + ":" + ContactUserId;

    public string Message => Loc.TF(
        IsInvitationPending ? "Access_ExistingMember_Pending" : "Access_ExistingMember_Active",
        PersonName,
        FolderName);

    /// <summary>
    /// One notice per grant card the relay settled as already_member. Names come from the names
    /// captured before the save, then from the snapshot, then the raw id; the pending/active split
    /// is read from the snapshot only while it is fresh.
    /// </summary>
    public static IReadOnlyList<ExistingMemberNotice> For(
        MembershipMutationReport report,
        ContactFolderSnapshot snapshot,
        ContactSnapshotHealth health,
        IReadOnlyDictionary<string, string> recipientNames)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(snapshot);
        var notices = new List<ExistingMemberNotice>();
        foreach (var result in report.Results)
        {
            if (result.Outcome != MembershipMutationOutcome.AlreadySatisfied
                || result.Operation.Operation != MembershipOperation.Grant
                || !string.Equals(result.ReasonCode, "already_member", StringComparison.Ordinal))
                continue;

            var operation = result.Operation;
            if (notices.Any(n => string.Equals(n.FolderId, operation.FolderId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(n.ContactUserId, operation.ContactUserId, StringComparison.Ordinal)))
                continue;

            var folder = snapshot.Folders.FirstOrDefault(f =>
                string.Equals(f.FolderId, operation.FolderId, StringComparison.OrdinalIgnoreCase));
            var person = folder?.People.FirstOrDefault(p =>
                string.Equals(p.ContactUserId, operation.ContactUserId, StringComparison.Ordinal));
            var personName = recipientNames.TryGetValue(operation.ContactUserId, out var captured)
                && !string.IsNullOrWhiteSpace(captured)
                    ? captured
                    : snapshot.Contacts.FirstOrDefault(c =>
                        string.Equals(c.ContactUserId, operation.ContactUserId, StringComparison.Ordinal))
                        ?.DisplayLabel is { Length: > 0 } label
                        ? label
                        : operation.ContactUserId;
            var folderName = string.IsNullOrWhiteSpace(folder?.DisplayName) ? operation.FolderId : folder.DisplayName;
            var pending = health == ContactSnapshotHealth.Fresh && person?.State == MembershipState.Pending;
            notices.Add(new ExistingMemberNotice(
                operation.FolderId, operation.ContactUserId, personName, folderName, pending));
        }

        return notices;
    }
}
