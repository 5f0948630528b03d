using System.Linq;
using Microsoft.Extensions.Logging;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Server;

// The folder-deletion helpers that stood in Program.SubscriptionChange.cs beside the subscription change, moved
// unchanged; they serve Program-Membership-Destructive.cs and wait with it.
internal partial class Program
{
static Task<FileRecord> LoadFileRecordAsync(string folderId, string relativePath)
{
  return GetFileRecordAsync(metadataDbPath, folderId, relativePath);
}

static Task<WriteLease> AcquireFolderWriteLeaseAsync(string folderId)
{
  return locker.WaitAsync(FolderLeaseScope(folderId));
}

static Func<IReadOnlySet<string>, int> ActiveFolderTransferCounter(string fid, DateTimeOffset nowUtc)
{
  return ownerDeviceIds => CountActiveFolderTransfers(fid, nowUtc, ownerDeviceIds);
}

static async Task<(IResult? refusal, FolderDeletionImpact impact)> CheckFolderDeletionImpactAsync(
  FolderRecord current,
  string fid,
  bool cancelTransfers,
  HttpRequest request)
{
  var checkedAtUtc = DateTimeOffset.UtcNow;
  var impact = await ComputeFolderDeletionImpactAsync(
    metadataDbPath,
    current,
    checkedAtUtc,
    ownerDeviceIds => CountActiveFolderTransfers(fid, checkedAtUtc, ownerDeviceIds));

  // Active transfers block deletion unless the caller opted to cancel them.
  if (!impact.CanDelete && !cancelTransfers)
  {
    return (ErrorResult(409, "folder_busy", "Wait for active folder transfers to finish or cancel them before deleting the folder."), impact);
  }

  // A missing or blank If-Match yields 428, forcing the client to fetch and confirm the impact
  // first.
  var confirmedRevision = NormalizeIfMatchRevision(request.Headers["If-Match"].FirstOrDefault());
  if (string.IsNullOrWhiteSpace(confirmedRevision))
  {
    return (ErrorResult(428, "deletion_impact_required", "Refresh and confirm the folder deletion impact before deleting it for everyone."), impact);
  }

  // The confirmed revision must equal the impact revision. The cancel revision is also accepted,
  // but only when the caller asked to cancel transfers.
  if (!string.Equals(confirmedRevision, impact.Revision, StringComparison.Ordinal)
      && (!cancelTransfers || !string.Equals(confirmedRevision, impact.CancelRevision, StringComparison.Ordinal)))
  {
    return (ErrorResult(409, "deletion_impact_changed", "Folder access or device topology changed. Refresh the impact and confirm again."), impact);
  }

  // An empty-stray deletion is re-verified against live state. Any file record, transfer, external
  // account or device, invitation, share link or typed-confirmation requirement refuses it.
  if (string.Equals(request.Headers["X-VellaTor-Delete-Empty-Stray"].FirstOrDefault(), "true", StringComparison.OrdinalIgnoreCase))
  {
    await using var emptyConnection = ServerDb.Create(metadataDbPath);
    await emptyConnection.OpenAsync();
    using var emptyCommand = emptyConnection.CreateCommand();
    emptyCommand.CommandText = "SELECT COUNT(*) FROM file_records WHERE folder_id = @folder_id;";
    emptyCommand.AddParam("@folder_id", fid);
    var fileCount = Convert.ToInt64(await emptyCommand.ExecuteScalarAsync());
    if (fileCount != 0
        || impact.ActiveTransferCount != 0
        || impact.ActiveExternalAccountCount != 0
        || impact.ExternalDeviceCount != 0
        || impact.PendingInvitationCount != 0
        || impact.LiveShareLinkCount != 0
        || impact.RequiresTypedConfirmation)
    {
      Telemetry.CaptureNotice(
        "An empty-stray deletion was refused because the folder gained content, history or sharing.",
        "folder-add",
        new[] { "folder-empty-stray-changed" });
      return (ErrorResult(409, "empty_stray_changed", "The folder is no longer an unshared empty stray. Review its full deletion impact before removing it."), impact);
    }
  }

  return (null, impact);
}
}
