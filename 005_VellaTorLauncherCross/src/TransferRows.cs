/*
 * Reconciles an observable list of transfer rows in place against a freshly built snapshot, so
 * bound views see moves, replacements, inserts and tail removals instead of a rebuilt list. When
 * reuse is requested, a row whose source values match the current row with the same Id keeps that
 * old instance; a changed row instead inherits expansion state from its predecessor, recursively
 * through children. SameSourceValues decides which instance survives by comparing the listed
 * fields, children pairwise and nested batch records. Rows dropped from the list go to the
 * optional retire callback before removal.
 */
using System.Linq;

namespace VellaTor.Launcher.Cross;

public static class TransferRows
{
    public static void ApplySnapshot(
        System.Collections.ObjectModel.ObservableCollection<TransferViewModel> target,
        System.Collections.Generic.IReadOnlyList<TransferViewModel> snapshot,
        bool reuseUnchanged = false,
        System.Action<TransferViewModel>? retire = null)
    {
        System.ArgumentNullException.ThrowIfNull(target);
        System.ArgumentNullException.ThrowIfNull(snapshot);

        // Maps each Id to the first current row carrying it, so a later duplicate is never reused;
        // it is built before any moves, from target as it stood on entry.
        System.Collections.Generic.Dictionary<string, TransferViewModel>? existing = reuseUnchanged
            ? target.GroupBy(row => row.Id, System.StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), System.StringComparer.Ordinal)
            : null;

        System.DateTimeOffset now = System.DateTimeOffset.UtcNow;
        for (int targetIndex = 0; targetIndex < snapshot.Count; targetIndex++)
        {
            TransferViewModel row = snapshot[targetIndex];
            if (existing is not null && existing.TryGetValue(row.Id, out TransferViewModel? old))
            {
                if (SameSourceValues(old, row))
                {
                    row = old;
                    // Removing the entry stops a second snapshot row with the same Id from
                    // claiming the same old instance, which would otherwise sit in the list twice.
                    existing.Remove(row.Id);
                }
                else
                    PreserveExpansion(old, row);
            }
            // Reused and new rows alike are refreshed, all with one timestamp so they agree.
            row.RefreshTimeDependentPresentation(now);

            // After each pass, target positions 0 to targetIndex hold the snapshot rows in order;
            // an instance already in place needs no change.
            if (targetIndex < target.Count && ReferenceEquals(target[targetIndex], row))
                continue;

            // With the same instances, target [A,B,C] and snapshot [B,A,C]: at index 0, B is found
            // at 1 and moved to 0, giving [B,A,C], and indices 1 and 2 then take the early
            // continue.
            int existingIndex = target.IndexOf(row);
            if (existingIndex >= 0)
                target.Move(existingIndex, targetIndex);
            else if (targetIndex < target.Count && System.String.Equals(target[targetIndex].Id, row.Id, System.StringComparison.Ordinal))
            {
                // Same Id but another instance: the displaced row is retired and the new one takes
                // its slot as a single replace.
                retire?.Invoke(target[targetIndex]);
                target[targetIndex] = row;
            }
            else
                target.Insert(targetIndex, row);
        }
        // Whatever lies past the snapshot's length is leftover; it is trimmed from the end, each
        // row retired first, so the remaining indices never shift.
        while (target.Count > snapshot.Count)
        {
            retire?.Invoke(target[target.Count - 1]);
            target.RemoveAt(target.Count - 1);
        }
    }

    /// <summary>
    /// Copies the view toggles from old to row, carrying the fully-rendered flag only when the note
    /// text is identical, and pairs children by Id rather than position.
    /// </summary>
    private static void PreserveExpansion(TransferViewModel old, TransferViewModel row)
    {
        row.IsDetailsExpanded = old.IsDetailsExpanded;
        row.NoteExpanded = old.NoteExpanded;
        if (System.String.Equals(row.NoteText, old.NoteText, System.StringComparison.Ordinal))
            row.NoteFullyRendered = old.NoteFullyRendered;
        // Two children of old with the same Id make ToDictionary throw.
        System.Collections.Generic.Dictionary<string, TransferViewModel> oldChildren = old.Children.ToDictionary(
            child => child.Id,
            System.StringComparer.Ordinal);
        foreach (TransferViewModel child in row.Children)
        {
            if (oldChildren.TryGetValue(child.Id, out TransferViewModel? oldChild))
                PreserveExpansion(oldChild, child);
        }
    }

    /// <summary>
    /// Display strings such as SizeText and TimeAgo are compared too, so a row whose relative time
    /// text changed counts as changed; children are compared pairwise in order once their counts
    /// match.
    /// </summary>
    internal static bool SameSourceValues(TransferViewModel first, TransferViewModel second) =>
        first.Id == second.Id &&
        first.Direction == second.Direction &&
        first.ContentKind == second.ContentKind &&
        first.IsPendingReceive == second.IsPendingReceive &&
        first.FileName == second.FileName &&
        first.SizeBytes == second.SizeBytes &&
        first.CreatedAtUtc == second.CreatedAtUtc &&
        first.LinkId == second.LinkId &&
        first.LinkUrl == second.LinkUrl &&
        first.ClipboardContentType == second.ClipboardContentType &&
        first.ClipboardEncrypted == second.ClipboardEncrypted &&
        first.NoteText == second.NoteText &&
        first.DetailsText == second.DetailsText &&
        first.DetailsLocalizationKey == second.DetailsLocalizationKey &&
        first.DownloadCount == second.DownloadCount &&
        first.MaxDownloads == second.MaxDownloads &&
        first.CanRetryContactClipboardAcknowledgement == second.CanRetryContactClipboardAcknowledgement &&
        first.HistorySource == second.HistorySource &&
        first.DeviceName == second.DeviceName &&
        first.CounterpartEmail == second.CounterpartEmail &&
        first.IsPublicLinkAudience == second.IsPublicLinkAudience &&
        first.SizeText == second.SizeText &&
        first.TimeAgo == second.TimeAgo &&
        first.ExpiresAtUtc == second.ExpiresAtUtc &&
        first.LocalPath == second.LocalPath &&
        first.LocalFileMissing == second.LocalFileMissing &&
        first.Status == second.Status &&
        first.CounterpartUserId == second.CounterpartUserId &&
        first.IsFromOtherDevice == second.IsFromOtherDevice &&
        first.SentFromDeviceName == second.SentFromDeviceName &&
        first.IsLastKnownOnly == second.IsLastKnownOnly &&
        first.ReceiverKeyStoreBlocked == second.ReceiverKeyStoreBlocked &&
        first.BatchStatus == second.BatchStatus &&
        first.BatchStatusText == second.BatchStatusText &&
        first.BatchRemoteId == second.BatchRemoteId &&
        first.BatchHistoryIdentity == second.BatchHistoryIdentity &&
        first.BatchFolderPath == second.BatchFolderPath &&
        first.BatchFolderPublicationProven == second.BatchFolderPublicationProven &&
        SameBatchFolderProof(first.BatchFolderProof, second.BatchFolderProof) &&
        first.CanAcceptContactBatch == second.CanAcceptContactBatch &&
        first.CanDeclineContactBatch == second.CanDeclineContactBatch &&
        first.CanResumeBatch == second.CanResumeBatch &&
        first.CanStopBatch == second.CanStopBatch &&
        first.BatchSecurityReviewUserId == second.BatchSecurityReviewUserId &&
        first.CanRecallBatch == second.CanRecallBatch &&
        first.CanSendBatchAsNew == second.CanSendBatchAsNew &&
        first.Children.Count == second.Children.Count &&
        first.Children.Zip(second.Children).All(pair => SameSourceValues(pair.First, pair.Second)) &&
        SameBatchReceipt(first.BatchReceipt, second.BatchReceipt);

    /// <summary>
    /// Equal when both are the same reference, or both are present with equal path, marker name,
    /// marker contents and receipts in the same order; exactly one null gives false.
    /// </summary>
    private static bool SameBatchFolderProof(
        VellaTor.Launcher.Cross.Services.ReceivedBatchFolderProof? first,
        VellaTor.Launcher.Cross.Services.ReceivedBatchFolderProof? second) =>
        ReferenceEquals(first, second) ||
        first is not null && second is not null &&
        first.FolderPath == second.FolderPath &&
        first.MarkerName == second.MarkerName &&
        first.MarkerContents == second.MarkerContents &&
        first.Receipts.SequenceEqual(second.Receipts);

    private static bool SameBatchReceipt(
        VellaTor.Launcher.Cross.Services.ReceivedBatchRecordV2? first,
        VellaTor.Launcher.Cross.Services.ReceivedBatchRecordV2? second)
    {
        if (ReferenceEquals(first, second))
            return true;
        if (first is null || second is null)
            return false;
        // The with copy takes second's collections, so the record comparison checks only the other
        // members, while the collections are checked element by element below.
        if (first with { Manifest = second.Manifest, LocalSlots = second.LocalSlots } != second)
            return false;
        if (first.Manifest with { Slots = second.Manifest.Slots } != second.Manifest)
            return false;
        // Order matters: the same slots in a different order count as a change.
        return first.Manifest.Slots.SequenceEqual(second.Manifest.Slots) &&
               first.LocalSlots.SequenceEqual(second.LocalSlots);
    }
}
