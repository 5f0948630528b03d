/*
 * Builds the account-bound session that receives contact batches, applies a user's accept or
 * decline to a pending contact batch offer, resolves who sent a batch, and merges stored batch
 * records into the received-history list. Each step is tied to a TransferOperationContext and is
 * dropped when that context is no longer current. Decisions go through a per-batch lease, so the
 * `_contactBatchAccepting` and `_contactBatchDecided` sets change one decision at a time. Each
 * change calls PublishTransferProjection. ReceiveHistoryProjection then uses these sets, the batch
 * stores and `_contactBatchIncoming` to fold loose received rows under their batch rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using System.Net.NetworkInformation;
using VellaTor.Core;
using VellaTor.Core.Transfers;
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns null when contacts are turned off, the user signed out on purpose, no account owner
    /// is signed in, or the owner differs from the trimmed UserId in settings. A null `raw` also
    /// fails that last comparison, so `raw!` below cannot be null.
    /// </summary>
    private async Task<ContactBatchReceiveSession?> CaptureContactBatchSessionAsync(CancellationToken ct)
    {
        if (!FeatureFlags.Contacts) return null;
        var raw = _settingsService.Raw;
        var authenticated = _auth.ReadAccountSession()?.OwnerUserId;
        if (raw?.SignedOutDeliberately == true
            || string.IsNullOrWhiteSpace(authenticated)
            || authenticated != raw?.UserId?.Trim())
            return null;
        var server = RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/'));
        var context = new TransferOperationContext(server, authenticated, _deviceId, _accountGeneration.Capture());
        // The context is checked again after the awaited E2E preparation, so no session is built
        // for a context that stopped being current during the wait.
        if (!ContactBatchContextCurrent(context)) return null;
        var lifecycle = CaptureFolderE2eLifecycleToken();
        var prepared = await PrepareManualTransferE2eAsync(server, ct);
        if (!ContactBatchContextCurrent(context)) return null;
        var client = prepared.CreateContactBatchClient();
        var contacts = await Dispatcher.UIThread.InvokeAsync(() => _contactsView.CurrentItems.ToArray());
        var displayNames = await Dispatcher.UIThread.InvokeAsync(AcceptOwnedDisplayNamesSnapshot);
        var control = CreateAccountManualTransferControl(lifecycle);
        // Uses the configured received folder, or the default one when the predicate says the
        // configured folder is missing, subject to the isolated QA storage flag.
        var folder = ReceivedFolderFallback.Resolve(
            raw!.ReceivedFolder,
            LauncherHelpers.GetDefaultReceivedFolder(),
            Directory.Exists,
            LauncherRuntimeOptions.HasIsolatedQaStorage).Path;
        // The L3 gate delegate begins an update-blocking transfer operation. If the operation
        // starts but `allowed()` has turned false, it cancels the operation and reports false.
        // Otherwise it reports whether the operation started.
        return new ContactBatchReceiveSession(
            context,
            client,
            control,
            folder,
            token => TryAddDeviceToAccountAsync(allowPasswordPrompt: false, ct: token),
            allowed => { var outcome = DesktopUpdateCoordinator.Shared.BeginTransferL3Operation(allowed); if (outcome != null && !allowed()) { try { outcome.Cancellation.Cancel(); } catch { } return false; } return outcome is not null; },
            _ => LauncherHelpers.GetConfiguredDeviceName());
    }
    /// <summary>
    /// Finds a row by its ordinal Id only while that row is still a pending contact batch offer,
    /// and returns null otherwise.
    /// </summary>
    private TransferViewModel? PendingContactBatchRow(string id) => _transferViewModels.FirstOrDefault(row =>
        string.Equals(row.Id, id, StringComparison.Ordinal) && IsPendingContactBatchOffer(row));
    private async Task ContactBatchDecisionAsync(TransferViewModel row, bool accept)
    {
        // Ignored unless a receive session exists, the row carries a remote batch id, the incoming
        // context is current, and the offer is still listed.
        if (_contactBatchReceive is null || row.BatchRemoteId is not { } batchId || _contactBatchIncomingContext is not { } context
            || !IsCurrentTransferContext(context) || !_contactBatchIncoming.Any(o => o.Summary.BatchId == batchId)) return;
        // Linked to the folder E2E lifecycle token, so the decision is cancelled when that
        // lifecycle ends.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(CaptureFolderE2eLifecycleToken());
        // Decisions are serialised per batch id. While another decision holds the lease, the
        // callback shows a queued toast for the decision now waiting.
        using var lease = await _contactBatchAction.EnterAsync(batchId, accept ? "accept" : "decline", queued =>
            ShowToast(Loc.T("Batch_Title"), Loc.T(queued == "accept" ? "Batch_AcceptQueued" : "Batch_DeclineQueued")), operation.Token);
        if (lease is null) return;
        // The lease carries the decision that finally runs, which can differ from the button that
        // started this call.
        accept = lease.Decision == "accept";
        // Conditions are checked again after waiting for the lease, because the context may have
        // changed or another decision may have settled the batch.
        if (!IsCurrentTransferContext(context) || _contactBatchDecided.Contains(batchId) || !_contactBatchIncoming.Any(o => o.Summary.BatchId == batchId)) return;
        try
        {
            if (accept)
            {
                // Marks the batch as accepting so the projection can show progress. The finally
                // block removes the mark and republishes the projection.
                _contactBatchAccepting.Add(batchId);
                PublishTransferProjection(context);
                var result = await _contactBatchReceive.AcceptAsync(context, batchId, operation.Token);
                if (IsCurrentTransferContext(context) && result.Error is not null)
                    ShowToast(Loc.T("Batch_Title"), Loc.T(result.Error == "batch_already_claimed" ? "ContactClipboard_AcceptedElsewhere" : "Batch_RetryPending"));
                // "batch_already_claimed" means another device accepted the batch, so it counts as
                // decided. Any other error leaves the batch undecided so it can be retried.
                if (result.Error is null or "batch_already_claimed") RecordContactBatchDecision(context, batchId);
            }
            else if (await _contactBatchReceive.DeclineAsync(context, batchId, operation.Token)) RecordContactBatchDecision(context, batchId);
            if (IsCurrentTransferContext(context))
            {
                // A refresh failure is only logged when the batch is already decided. Otherwise it
                // reaches the outer catch, which shows the retry toast.
                try { await _contactBatchReceive.PollOnceAsync(operation.Token, null); }
                catch (Exception ex) when (ex is not OperationCanceledException && _contactBatchDecided.Contains(batchId))
                { DiagLog.Step("BATCH-RECV", "refresh-after-decision-failed " + ex.GetType().Name); }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { if (IsCurrentTransferContext(context)) ShowToast(Loc.T("Batch_Title"), Loc.T("Batch_RetryPending")); }
        finally
        {
            // Remove returns false on the decline path, so only an accept triggers a second
            // republish.
            if (_contactBatchAccepting.Remove(batchId) && IsCurrentTransferContext(context)) PublishTransferProjection(context);
        }
    }
    /// <summary>
    /// Stale contexts are ignored, so a decision that finishes after an account switch leaves the
    /// new account's state untouched.
    /// </summary>
    internal void RecordContactBatchDecision(TransferOperationContext context, string batchId)
    {
        if (!IsCurrentTransferContext(context)) return;
        _contactBatchDecided.Add(batchId);
        PublishTransferProjection(context);
    }
    /// <summary>
    /// Returns the ContactUserId of the first contact whose participant id or user id matches.
    /// Returns null for a blank participant, a null list, or no match.
    /// </summary>
    internal static string? ResolveContactBatchUserId(string? participant, IEnumerable<ContactListItem> contacts)
    {
        if (string.IsNullOrWhiteSpace(participant) || contacts is null) return null;
        foreach (var contact in contacts)
            if (ParticipantIdsMatch(contact.ParticipantId, participant) || ParticipantIdsMatch(contact.ContactUserId, participant))
                return contact.ContactUserId;
        return null;
    }
    /// <summary>
    /// Lookup order: a matching contact's non-blank label, then displayNames by the trimmed key, by
    /// the parsed id in "D" format, and by the parsed id in "N" format. The first non-blank name
    /// wins.
    /// </summary>
    internal static string? ResolveContactBatchSenderName(
        string? participant,
        IEnumerable<ContactListItem>? contacts,
        IReadOnlyDictionary<string, string>? displayNames = null,
        string? persistedLabel = null)
    {
        if (!string.IsNullOrWhiteSpace(participant))
        {
            if (contacts is not null)
                foreach (var contact in contacts)
                    if ((ParticipantIdsMatch(contact.ParticipantId, participant)
                        || ParticipantIdsMatch(contact.ContactUserId, participant))
                        && !string.IsNullOrWhiteSpace(contact.DisplayLabel))
                        return contact.DisplayLabel;
            if (displayNames is not null)
            {
                var trimmed = participant.Trim();
                if (displayNames.TryGetValue(trimmed, out var exactDisplayName)
                    && !string.IsNullOrWhiteSpace(exactDisplayName))
                    return exactDisplayName;
                if (TryParseParticipantId(trimmed, out var participantId)
                    && displayNames.TryGetValue(participantId.ToString("D"), out var canonicalDisplayName)
                    && !string.IsNullOrWhiteSpace(canonicalDisplayName))
                    return canonicalDisplayName;
                if (TryParseParticipantId(trimmed, out var rawParticipantId)
                    && displayNames.TryGetValue(rawParticipantId.ToString("N"), out var rawDisplayName)
                    && !string.IsNullOrWhiteSpace(rawDisplayName))
                    return rawDisplayName;
            }
        }
        // The persisted label is used only when it is non-blank and differs from the
        // unknown-sender text and from the literal "A contact". For example, "A contact" resolves
        // to the localized unknown-sender text.
        var unknown = Loc.T("Transfers_Offers_UnknownSender");
        return !string.IsNullOrWhiteSpace(persistedLabel)
            && !string.Equals(persistedLabel, unknown, StringComparison.Ordinal)
            && !string.Equals(persistedLabel, "A contact", StringComparison.Ordinal)
            ? persistedLabel : unknown;
    }

    /// <summary>
    /// Blank values never match. " abc " and "ABC" match through trimmed, case-insensitive
    /// comparison. Other pairs match only when both parse as participant ids and the parsed values
    /// are equal.
    /// </summary>
    internal static bool ParticipantIdsMatch(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;
        var rawLeft = left.Trim();
        var rawRight = right.Trim();
        if (string.Equals(rawLeft, rawRight, StringComparison.OrdinalIgnoreCase))
            return true;
        return TryParseParticipantId(rawLeft, out var leftId)
            && TryParseParticipantId(rawRight, out var rightId)
            && leftId == rightId;
    }
    /// <summary>
    /// A default timestamp yields empty text rather than a relative time.
    /// </summary>
    internal static string OwnBatchTimeAgo(DateTimeOffset created) => created == default ? string.Empty : LauncherHelpers.FormatTimeAgo(created);
    /// <summary>
    /// Yields rows lazily in this order: loose rows that belong to no batch, pending own-device v1
    /// groups, v2 batches, v1 batches with no v2 record of the same id, contact batches, then
    /// incoming offers that have no contact record.
    /// </summary>
    private IEnumerable<TransferViewModel> ReceiveHistoryProjection(
        TransferOperationContext context, IEnumerable<TransferViewModel> receivedRows)
    {
        var rows = receivedRows.ToArray();
        var v2 = new ReceivedBatchV2Store().ForOwner(context);
        var contacts = new ReceivedContactBatchStore().ForOwner(context);
        var v1 = new ReceivedBatchV1Store(_receivedStore.BatchJournalRoot).ForOwner(context);
        // Pending groups are attention items grouped by batch id, and only for batches with no v1
        // or v2 journal record yet.
        var pendingV1 = _batchIncomingAttention.ItemsFor(context)
            .Where(item => item.BatchId is not null)
            .GroupBy(item => item.BatchId!)
            .Where(group => v1.All(batch => batch.BatchId != group.Key) && v2.All(batch => batch.Manifest.BatchId != group.Key))
            .ToArray();
        // Every transfer id owned by a batch or pending group is collected here, so those rows
        // appear only as children of their batch.
        var childIds = v2.SelectMany(batch => batch.Manifest.Slots).Select(slot => slot.TransferId)
            .Concat(contacts.SelectMany(batch => batch.Manifest.Slots).Select(slot => slot.TransferId))
            .Concat(v1.SelectMany(batch => batch.Items).Select(item => item.Id))
            .Concat(pendingV1.SelectMany(group => group).Select(item => item.Id))
            .Where(id => id is not null).ToHashSet(StringComparer.Ordinal);
        foreach (var row in rows.Where(row => !childIds.Contains(row.Id))) yield return row;
        foreach (var group in pendingV1)
        {
            var first = group.First();
            // Children follow BatchIndex order. Attention items with no matching received row are
            // dropped.
            var children = group.OrderBy(item => item.BatchIndex).Select(item => rows.FirstOrDefault(row => row.Id == item.Id))
                .Where(row => row is not null).Cast<TransferViewModel>().ToArray();
            // With no children the timestamp stays default, so TimeAgo is empty.
            var created = children.FirstOrDefault()?.CreatedAtUtc ?? default;
            yield return new TransferViewModel
            {
                Id = BatchV2Presentation.HistoryId(context, "own-v1", group.Key),
                BatchRemoteId = group.Key,
                BatchHistoryIdentity = "own-device:" + group.Key,
                Direction = TransferDirection.Received,
                Children = children,
                IsPendingReceive = true,
                DeviceName = children.FirstOrDefault()?.DeviceName ?? first.SenderDeviceName,
                CreatedAtUtc = created,
                TimeAgo = OwnBatchTimeAgo(created),
                SizeText = LauncherHelpers.FormatSize(group.Sum(item => item.SizeBytes)),
                BatchStatus = TransferActivityStatus.Waiting,
                BatchStatusText = Loc.TF("Batch_ReceivedCount", 0, first.BatchItemCount ?? children.Length)
            };
        }
        foreach (var batch in v2) yield return BatchV2Presentation.Row(batch);
        foreach (var batch in v1.Where(batch => v2.All(value => value.Manifest.BatchId != batch.BatchId)))
        {
            var children = batch.Items.Select(receipt =>
            {
                // Uses the existing received row when there is one. The status set on the next
                // line changes that shared row.
                var row = rows.FirstOrDefault(row => row.Id == receipt.Id) ?? new TransferViewModel { Id = receipt.Id, Direction = TransferDirection.Received, FileName = receipt.FileName, SizeBytes = receipt.SizeBytes, SizeText = LauncherHelpers.FormatSize(receipt.SizeBytes) };
                // Precedence: a changed local copy needs attention, no materialized proof is
                // waiting, a confirmed ack is completed, and anything else is unconfirmed.
                row.BatchStatus = receipt.LocalCopyChanged ? TransferActivityStatus.NeedsAttention : !receipt.HasMaterializedProof ? TransferActivityStatus.Waiting : receipt.Ack == ReceivedTransferAckState.Confirmed ? TransferActivityStatus.Completed : TransferActivityStatus.Unconfirmed;
                return row;
            }).ToArray();
            // With three items, two with proof and one of those confirmed, count is 2 and saved is
            // 1. The batch shows Unconfirmed with a received count of 2 of 3.
            var count = batch.Items.Count(receipt => receipt.HasMaterializedProof);
            var saved = batch.Items.Count(receipt => receipt.HasMaterializedProof && receipt.Ack == ReceivedTransferAckState.Confirmed);
            // The batch time comes from the first item's SavedAtUtc and falls back to default when
            // it does not parse.
            var created = DateTimeOffset.TryParse(batch.Items[0].SavedAtUtc, out var parsed) ? parsed : default;
            yield return new TransferViewModel
            {
                Id = BatchV2Presentation.HistoryId(context, "own-v1", batch.BatchId),
                BatchRemoteId = batch.BatchId,
                BatchHistoryIdentity = "own-device:" + batch.BatchId,
                Direction = TransferDirection.Received,
                Children = children,
                CreatedAtUtc = created,
                TimeAgo = OwnBatchTimeAgo(created),
                SizeText = LauncherHelpers.FormatSize(batch.Items.Sum(item => item.SizeBytes)),
                DeviceName = batch.Items[0].SenderDeviceName,
                BatchFolderPath = batch.FinalFolder,
                BatchFolderPublicationProven = batch.Published && count > 0,
                BatchFolderProof = new ReceivedBatchFolderProof(batch.FinalFolder, null, null, batch.Items.ToArray()),
                BatchStatus = batch.Items.Any(item => item.LocalCopyChanged) ? TransferActivityStatus.NeedsAttention : saved == batch.Items.Count ? TransferActivityStatus.Completed : count > 0 ? TransferActivityStatus.Unconfirmed : TransferActivityStatus.Waiting,
                BatchStatusText = Loc.TF("Batch_ReceivedCount", count, batch.Items.Count)
            };
        }
        foreach (var batch in contacts) yield return ContactBatchRow(context, batch);
        // Offers are shown only while the incoming context belongs to the same account context
        // being projected.
        if (_contactBatchIncomingContext is { } incomingContext && incomingContext.Matches(context))
            foreach (var offer in _contactBatchIncoming.Where(incoming => contacts.All(record => record.Manifest.BatchId != incoming.Summary.BatchId)))
                yield return ContactOfferRow(context, offer);
    }
}
