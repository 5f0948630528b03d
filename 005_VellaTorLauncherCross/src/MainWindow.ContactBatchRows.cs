/*
 * Turns received contact batches, both settled ones and still-open offers, into transfer history
 * rows, and publishes batch-received notifications. It also runs the contact clipboard lifecycle:
 * QA hooks, test overrides, source-health states, and teardown when the account or owner changes.
 * Account-generation and transfer-context checks guard work that crosses an await, so results from
 * an earlier account or owner are dropped instead of applied. One cancellation source marks the
 * live clipboard lifecycle. Cancelling replaces that source and clears the per-lifecycle caches,
 * and the account-change and owner-change resets both build on that cancel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System.Net.WebSockets;
using Sentry;
using System.Runtime.InteropServices;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using static VellaTor.Core.Localization.Loc;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a parent row with one child per slot from a stored received batch. The Id uses the
    /// same HistoryId arguments (context, "contact-v1", batch id) as ContactOfferRow, so a settled
    /// batch and its earlier offer row get Ids from identical inputs.
    /// </summary>
    private TransferViewModel ContactBatchRow(TransferOperationContext context,
        ReceivedContactBatchRecord batch)
    {
        // An unparsable creation time becomes DateTimeOffset.MinValue instead of failing the row,
        // and TimeAgo is computed from that value.
        var created = DateTimeOffset.TryParse(batch.Manifest.CreatedAtUtc,
            out var value) ? value : DateTimeOffset.MinValue;
        // The sender name comes from the manifest's sender account, checked against the contact
        // list and display-name cache, with the batch's own sender label passed as well.
        var sender = ResolveContactBatchSenderName(
            batch.Manifest.Selection.SenderAccount, _contactStore.Current.Contacts,
            _contactDisplayNames, batch.SenderLabel);
        // The security review user id is set only when the incoming context matches and that
        // batch's incoming entry carries the key-changed review error. The folder counts as proven
        // only when published with at least one locally verified item. The proof hashes the owner
        // account, relay URL, owner device, manifest identity and publish token joined by
        // newlines, and gathers receipts only from slots that have one. The batch note is used
        // only if every slot has a logical record. Unavailable slots show as Cancelled and all
        // others as Completed.
        return new TransferViewModel
        {
            Id = BatchV2Presentation.HistoryId(context, "contact-v1",
                batch.Manifest.BatchId),
            BatchRemoteId = batch.Manifest.BatchId,
            BatchHistoryIdentity = "contact-account:" + batch.Manifest.BatchId,
            Direction = TransferDirection.Received,
            DeviceName = sender,
            CreatedAtUtc = created,
            TimeAgo = LauncherHelpers.FormatTimeAgo(created),
            BatchFolderPath = batch.FinalFolder,
            BatchSecurityReviewUserId = _contactBatchIncomingContext is { } reviewContext &&
                reviewContext.Matches(context) &&
                _contactBatchIncoming.FirstOrDefault(item =>
                    item.Summary.BatchId == batch.Manifest.BatchId)?.Error ==
                    "manual_e2e_key_changed_review_required"
                    ? ResolveContactBatchUserId(batch.Manifest.Selection.SenderAccount,
                        _contactStore.Current.Contacts)
                    : null,
            BatchFolderPublicationProven = batch.Published && batch.LocalVerifiedCount > 0,
            BatchFolderProof = new ReceivedBatchFolderProof(
                batch.FinalFolder,
                ".vellator-" + batch.PublishToken + ".proof",
                ReceivedBatchV2Store.Hash(batch.OwnerAccountId + "\n" + batch.RelayBaseUrl +
                    "\n" + batch.OwnerDeviceId + "\n" +
                    batch.Manifest.ManifestIdentity + "\n" + batch.PublishToken),
                batch.Slots
                    .Where(slot => slot.Receipt is not null)
                    .Select(slot => slot.Receipt!).ToArray()),
            BatchStatus = ContactBatchHistoryProjection.Parent(batch),
            NoteText = batch.Slots.All(slot => slot.Logical is not null)
                ? batch.Slots[0].Logical!.Note
                : null,
            Children = batch.Slots.Select(slot => new TransferViewModel
            {
                Id = slot.TransferId,
                Direction = TransferDirection.Received,
                FileName = slot.Receipt?.ItemName ?? slot.DisplayName,
                SaveLocation = slot.Receipt?.SavedPath,
                FilePath = slot.Receipt?.SavedPath,
                ReceivedBytes = slot.Receipt?.ReceivedByteCount,
                FileSize = slot.Logical?.CompressedByteCount ?? slot.Receipt?.ReceivedByteCount,
                Status = slot.Kind == ContactBatchSlotKind.Unavailable
                    ? TransferStatus.Cancelled : TransferStatus.Completed,
                NoteText = slot.Logical?.Note
            }).ToArray()
        }.WithLocalizedText(item =>
        {
            // Cancelled items get the generic failure text. Other items get the saved text only
            // when the batch is published and locally verified; otherwise their status text is
            // left unchanged.
            if (item.Status == TransferStatus.Cancelled)
                item.StatusText = Loc.T("Transfer_UnknownFailure");
            else if (batch.Published && batch.LocalVerifiedCount > 0)
                item.StatusText = Loc.T("Batch_ReceivedSaved");
        });
    }

    /// <summary>
    /// Builds a row for a batch that is still offered or already ended but not stored locally.
    /// Until verification succeeds there is no manifest, so manifest-derived values are null.
    /// </summary>
    private TransferViewModel ContactOfferRow(TransferOperationContext context,
        ContactBatchIncoming incoming)
    {
        var manifest = incoming.Verified?.Manifest;
        // A terminal summary status clears IsPendingReceive on the parent and every placeholder
        // child.
        var terminal = ManualContactBatchStatus.IsTerminalParent(incoming.Summary.Status);
        var created = DateTimeOffset.TryParse(incoming.Summary.CreatedAtUtc, out var value)
            ? value : DateTimeOffset.MinValue;
        // The participant reported on the incoming record wins, and the manifest's sender account
        // is used only when that is null.
        var senderParticipant = incoming.SenderParticipant ??
            manifest?.Selection.SenderAccount;
        var sender = ResolveContactBatchSenderName(
            senderParticipant, _contactStore.Current.Contacts, _contactDisplayNames,
            incoming.SenderLabel);
        // The note appears only when the verified item count equals the original count. Accept and
        // decline use the same test: no retry pending, no error, verified, manifest still
        // "offered" with no claim, and the batch in neither the decided set nor the accepting set.
        // Children are placeholders numbered from 1; an OriginalItemCount of 3 gives ids ending
        // ":1", ":2" and ":3". Status text is filled only if still null. Terminal offers map the
        // summary status to the accepted, declined, unavailable (expired or unavailable) or paused
        // flag; the others read as awaiting acceptance.
        return new TransferViewModel
        {
            Id = BatchV2Presentation.HistoryId(context,
                "contact-v1", incoming.Summary.BatchId),
            BatchRemoteId = incoming.Summary.BatchId,
            BatchHistoryIdentity = "contact-account:" + incoming.Summary.BatchId,
            Direction = TransferDirection.Received,
            DeviceName = sender,
            CreatedAtUtc = created,
            IsPendingReceive = !terminal,
            NoteText = incoming.Verified?.Items.Count == incoming.Summary.OriginalItemCount
                ? incoming.Verified.Items[0].Logical.Note
                : null,
            BatchStatus = ContactBatchHistoryProjection.OfferParent(
                incoming.Summary, incoming.Error),
            BatchSecurityReviewUserId = incoming.Error ==
                    "manual_e2e_key_changed_review_required"
                    ? ResolveContactBatchUserId(senderParticipant,
                        _contactStore.Current.Contacts)
                    : null,
            CanAcceptContactBatch = incoming is
                { RetryPending: false, Error: null, Verified: not null } &&
                manifest is { Status: "offered", Claim: null } &&
                !_contactBatchDecided.Contains(incoming.Summary.BatchId) &&
                !_contactBatchAccepting.Contains(incoming.Summary.BatchId),
            CanDeclineContactBatch = incoming is
                { RetryPending: false, Error: null, Verified: not null } &&
                manifest is { Status: "offered", Claim: null } &&
                !_contactBatchDecided.Contains(incoming.Summary.BatchId) &&
                !_contactBatchAccepting.Contains(incoming.Summary.BatchId),
            Children = Enumerable.Range(0, incoming.Summary.OriginalItemCount)
                .Select(index => new TransferViewModel
                {
                    Id = BatchV2Presentation.HistoryId(context,
                        "contact-v1",
                        incoming.Summary.BatchId + ":" + (index + 1).ToString(
                            CultureInfo.InvariantCulture)),
                    Direction = TransferDirection.Received,
                    FileName = Loc.T("Contact_Name"),
                    FileSize = null,
                    Status = TransferStatus.Pending,
                    IsPendingReceive = !terminal
                }).ToArray()
        }.WithLocalizedText(item => item.StatusText ??= terminal
            ? ContactBatchHistoryProjection.StatusText(
                BatchStatusProjection.Unavailable,
                verified: false,
                accepted: incoming.Summary.Status == "accepted",
                declined: incoming.Summary.Status == "declined",
                unavailable: incoming.Summary.Status is "expired" or "unavailable",
                paused: incoming.Summary.Status == "paused")
            : Loc.T("Transfer_AwaitingAcceptance"));
    }

    /// <summary>
    /// Records a batch outcome in the notification outbox and dispatches it to the batch card and,
    /// when suitable, a toast.
    /// </summary>
    private async Task PublishBatchNotificationAsync(TransferOperationContext context,
        string route, string batchId, string outcome, string? senderLabel,
        int originalCount, int localCount)
    {
        // Any exception from the upsert or the dispatch is swallowed, so callers awaiting this
        // never see a failure.
        try
        {
            BatchNotificationEntry? entry = null;
            // The upsert runs inside the generation guard and only if the contact batch context is
            // still current. When either check fails, or no entry comes back, nothing is
            // dispatched.
            if (!_accountGeneration.TryExecuteIfCurrent(context.AccountGeneration, () =>
            {
                if (!ContactBatchContextCurrent(context)) return false;
                entry = _batchNotificationOutbox.Upsert(context, route, batchId, outcome,
                    senderLabel, originalCount, localCount);
                return true;
            }) || entry is null) return;
            // Dispatch is keyed by the entry's StableId. The toast callback hops to the UI thread
            // and shows only if the context is still current and the window is not in the
            // foreground. Every outbox action passed to the last delegate re-checks the generation
            // and context before it runs.
            await _batchNotificationOutbox.DispatchAsync(context, entry.StableId,
                new BatchCardSink(this, context),
                async value => await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (IsCurrentTransferContext(context) && !IsWindowInForeground())
                        ShowToast(Loc.T("Batch_Title"), Loc.TF("Batch_ReceivedCount",
                            value.LocalVerifiedCount, value.OriginalCount));
                }),
                action => _accountGeneration.TryExecuteIfCurrent(
                    context.AccountGeneration, () => ContactBatchContextCurrent(context) &&
                    action()));
        }
        catch (Exception)
        {
        }
    }

    #region Contact clipboard

    /// <summary>
    /// These internal hooks replace default behaviour when set. The ones read in this file
    /// (refresh, clock, identity resolver) fall back to the defaults when null.
    /// </summary>
    internal Action? ContactClipboardStatusRepaintObserver { get; set; }
    internal Func<IClipboard?>? ContactClipboardResolverOverride { get; set; }
    internal Action<Action>? ContactClipboardStatusPostOverride { get; set; }
    internal Func<CancellationToken, Task<ContactClipboardCoordinator>>?
        ContactClipboardCoordinatorFactoryOverride { get; set; }
    internal Func<Task>? ContactClipboardActionRefreshOverride { get; set; }
    internal Func<CancellationToken, Task>? ContactClipboardPreparedCommitBarrier
    { get; set; }
    internal Func<CancellationToken, Task>? ContactClipboardLocalCommitBarrier
    { get; set; }
    internal Func<long>? ContactClipboardNowOverride { get; set; }
    internal Func<Guid, string>? ContactClipboardDisplayIdentityResolverOverride { get; set; }
    internal Func<string, string, IReadOnlyCollection<Guid>, CancellationToken, Task>?
        RecoveredDeviceGrantStepOverride { get; set; }

    /// <summary>
    /// Uses the override clock if present, otherwise the QA scenario clock.
    /// </summary>
    private long ContactClipboardNowUnixMs() =>
        ContactClipboardNowOverride?.Invoke() ?? _contactClipboardQaScenarios.NowUnixMs;

    /// <summary>
    /// Reads an offset only with isolated QA storage and a QA control port configured.
    /// NumberStyles.None rejects signs and spaces, so only non-negative digits parse. The cap is 31
    /// days, 31 × 24 × 60 × 60 × 1000 = 2,678,400,000 ms. Any other case yields 0.
    /// </summary>
    private static long ReadInitialQaClipboardClockOffset()
    {
        if (LauncherRuntimeOptions.HasIsolatedQaStorage &&
            LauncherRuntimeOptions.QaControlPort is { } &&
            long.TryParse(
                Environment.GetEnvironmentVariable(
                    "VELLATOR_QA_CLIPBOARD_CLOCK_OFFSET_MS"),
                NumberStyles.None, CultureInfo.InvariantCulture, out var value) &&
            value <= 31L * 24 * 60 * 60 * 1000)
            return value;
        return 0;
    }

    /// <summary>
    /// The context, lifecycle and generation are captured before any await, and the offers are
    /// copied to an array so later changes cannot alter the snapshot.
    /// </summary>
    internal async Task<object> QaContactClipboardLifecycleStateAsync()
    {
        var context = CaptureTransferContext();
        var lifetime = CaptureContactClipboardLifecycle(out var generation);
        var offers = _contactClipboardOffers.Values.ToArray();
        try
        {
            var coordinator = await CreateContactClipboardCoordinatorAsync(
                lifetime.Token, ContactSecurityReviewOrigin.Clipboard);
            // Journal states are computed off the UI thread, keyed by offer id with ordinal
            // comparison, and the task is tied to the lifecycle token.
            var journals = await Task.Run(() => offers.ToDictionary(
                offer => offer.OfferId,
                offer => coordinator.QaOfferJournalState(offer), StringComparer.Ordinal),
                lifetime.Token);
            // If the lifecycle or transfer context changed during the awaits, the snapshot is
            // discarded and "scope-changed" is returned. Offers without a journal state report
            // "not_applicable", and those without an acknowledgement report "none".
            return IsCurrentContactClipboardLifecycle(lifetime, generation) &&
                IsCurrentTransferContext(context)
                ? new
                {
                    scenarios = _contactClipboardQaScenarios.Snapshot(context),
                    offers = offers.Select(offer => new
                    {
                        id = offer.OfferId,
                        state = journals.GetValueOrDefault(offer.OfferId) ??
                            "not_applicable",
                        acknowledgement =
                            _contactClipboardAcknowledgements.StateFor(offer.OfferId)
                                ?.State ?? "none",
                        status = offer.Status
                    }).ToArray()
                }
                : new { current = false, reason = "scope-changed" };
        }
        catch (ContactSecurityStorageUnavailableException)
        {
            // Storage that cannot be opened is reported as a non-current state instead of an
            // exception.
            return new { current = false, reason = "storage-unavailable" };
        }
    }

    /// <summary>
    /// "release" and "clock" are handled directly. Any other action is treated as a scenario to
    /// arm, and only for an offer id that parses as a Guid and matches a known offer.
    /// </summary>
    internal bool QaConfigureContactClipboardLifecycle(string action,
        string? offerId, string? clockOffset)
    {
        var context = CaptureTransferContext();
        if (action == "release")
            return _contactClipboardQaScenarios.Release(context);
        // The clock offset uses the same unsigned parse, so a negative or signed value returns
        // false without reaching SetClockOffset.
        if (action == "clock")
            return long.TryParse(clockOffset, NumberStyles.None,
                CultureInfo.InvariantCulture, out var offset) &&
                _contactClipboardQaScenarios.SetClockOffset(offset);
        return Guid.TryParse(offerId, out var id) &&
            _contactClipboardOffers.Values.Any(offer => offer.ParsedOfferId == id) &&
            _contactClipboardQaScenarios.Arm(context, id, action);
    }

    private Task<IReadOnlyDictionary<Guid, string>>
        PrepareContactClipboardLabelsAsync(IEnumerable<Guid> participants,
            CancellationToken cancellationToken)
    {
        // Duplicate participants are removed first, so each is resolved once and Dictionary.Add
        // cannot hit a duplicate key.
        var ids = participants.Distinct().ToArray();
        var resolve = ContactClipboardDisplayIdentityResolverOverride ??
            ResolveContactUserId;
        // Resolution runs as a long-running task on the default scheduler. Cancellation is checked
        // before each participant and once more before returning, so a cancelled request throws
        // instead of returning a partial map.
        return Task.Factory.StartNew(() =>
        {
            var result = new Dictionary<Guid, string>();
            foreach (var participant in ids)
            {
                cancellationToken.ThrowIfCancellationRequested();
                result.Add(participant, resolve(participant));
            }
            cancellationToken.ThrowIfCancellationRequested();
            return (IReadOnlyDictionary<Guid, string>)result;
        }, cancellationToken, TaskCreationOptions.DenyChildAttach |
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Tries the lowercase hyphenated Guid key first, then the lowercase 32-digit form without
    /// hyphens, and finally the raw user id.
    /// </summary>
    private string? LookupContactClipboardDisplayName(Guid participant,
        string userId) =>
        _contactDisplayNames.GetValueOrDefault(
            participant.ToString("D").ToLowerInvariant()) ??
        _contactDisplayNames.GetValueOrDefault(
            participant.ToString("N").ToLowerInvariant()) ??
        _contactDisplayNames.GetValueOrDefault(userId);

    private Task RefreshContactClipboardActionSourcesAsync() =>
        ContactClipboardActionRefreshOverride?.Invoke() ?? RefreshAllTransferSourcesAsync();

    /// <summary>
    /// An explicit false capability reports NotSupported for both sources, and a known true
    /// capability reports the stored per-source states. While capability is unknown, an
    /// Unauthorized or Unavailable capability probe is mirrored to both sources; anything else
    /// reads as Loading.
    /// </summary>
    private (TransferSourceRefreshState Sent, TransferSourceRefreshState Incoming)
        ContactClipboardSourceStates => _contactClipboardCapability == false ? (
            TransferSourceRefreshState.NotSupported,
            TransferSourceRefreshState.NotSupported) :
        _contactClipboardCapability is not null ? (
            _contactClipboardSentState, _contactClipboardIncomingState) :
        _contactCapabilityState is TransferSourceRefreshState.Unauthorized
            or TransferSourceRefreshState.Unavailable ? (
        _contactCapabilityState, _contactCapabilityState) : (
        TransferSourceRefreshState.Loading, TransferSourceRefreshState.Loading);

    /// <summary>
    /// 401 and 403 map to Unauthorized. Every other failure, including one without an error, maps
    /// to Unavailable.
    /// </summary>
    private static TransferSourceRefreshState ClassifyContactClipboardResult<T>(
        ContactClipboardWireResult<T> result) =>
        result.Succeeded ? TransferSourceRefreshState.Succeeded :
            result.Error?.Status is System.Net.HttpStatusCode.Unauthorized or
                System.Net.HttpStatusCode.Forbidden
                    ? TransferSourceRefreshState.Unauthorized
                    : TransferSourceRefreshState.Unavailable;

    /// <summary>
    /// Both clipboard sources go back to Loading so the previous account's health is not shown.
    /// </summary>
    private void ResetContactClipboardSourceHealthForAccountChange()
    {
        _contactClipboardSentState = TransferSourceRefreshState.Loading;
        _contactClipboardIncomingState = TransferSourceRefreshState.Loading;
    }

    /// <summary>
    /// The generation is captured before the source is read. Both are later passed back to
    /// IsCurrentContactClipboardLifecycle to detect a change in between.
    /// </summary>
    private CancellationTokenSource CaptureContactClipboardLifecycle(
        out long accountGeneration)
    {
        accountGeneration = _accountGeneration.Capture();
        return Volatile.Read(ref _contactClipboardLifecycleCts);
    }

    /// <summary>
    /// Current only while the window is open, no account teardown is running, the same source
    /// instance is still installed and uncancelled, and the account generation has not moved.
    /// </summary>
    private bool IsCurrentContactClipboardLifecycle(CancellationTokenSource lifecycle,
        long accountGeneration) => !_isClosing &&
        !Volatile.Read(ref _accountTeardownInProgress) &&
        ReferenceEquals(lifecycle, Volatile.Read(ref _contactClipboardLifecycleCts)) &&
        !lifecycle.IsCancellationRequested &&
        _accountGeneration.IsCurrent(accountGeneration);

    /// <summary>
    /// The predicate passed to the store's GetOrCreate is true only while the token is uncancelled,
    /// the window is not closing and no account teardown is running.
    /// </summary>
    private ContactSecurityStore GetOrCreateContactClipboardSecurityStore(
        CancellationToken cancellationToken) =>
        _contactClipboardSecurityStore.GetOrCreate(() =>
            !cancellationToken.IsCancellationRequested &&
            !_isClosing &&
            !Volatile.Read(ref _accountTeardownInProgress));

    /// <summary>
    /// Cryptographic failures never count as expected retirement. Any other exception counts as
    /// expected only when the lifecycle is no longer current or the token was cancelled.
    /// </summary>
    internal static bool IsExpectedContactClipboardRetirement(Exception ex,
        bool lifecycleCurrent, CancellationToken cancellationToken)
    {
        if (ex is System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
        return !lifecycleCurrent || cancellationToken.IsCancellationRequested;
    }

    private void CancelContactClipboardOperations()
    {
        _pendingContactClipboardSend?.SendLease.Retire();
        _pendingContactClipboardSend = null;
        // The new source is installed before the old one is cancelled, so anything reading the
        // field after the swap gets an uncancelled token. Work holding the old one sees
        // cancellation.
        var lifecycle = new CancellationTokenSource();
        var previous = Interlocked.Exchange(
            ref _contactClipboardLifecycleCts, lifecycle);
        previous.Cancel();
        // Per-lifecycle caches, notices and miss counters are cleared so the next lifecycle starts
        // empty.
        _contactClipboardApplyingOffers.Clear();
        _contactClipboardQaScenarios.Reset();
        _contactClipboardAcknowledgements.Reset();
        _contactClipboardIncomingHistoryRows.Clear();
        _contactClipboardLifecycles.Clear();
        _contactClipboardArchivedLifetime.Clear();
        _contactClipboardIncomingMalformedNotices.Clear();
        _contactClipboardSentMalformedNotices.Clear();
        _contactClipboardUnavailableNotices.Clear();
        _contactClipboardSentMisses = 0;
        _contactClipboardIncomingMisses = 0;
    }

    /// <summary>
    /// Account-change teardown. On top of the clipboard cancel, it clears parked seed-log episodes,
    /// key confirmations, the recovery flag and all offer state, then reloads contact offers.
    /// </summary>
    private void CancelContactClipboardLifecycleForAccountChange()
    {
        _parkedSeedLogEpisodes.Clear();
        _contactKeyConfirmations.Clear();
        ClearEncryptionRecoveryRequired();
        CancelContactClipboardOperations();
        ContactClipboardCoordinator.ClearCachedOffers();
        _contactClipboardOffers.Clear();
        _contactClipboardOfferRows.Clear();
        _contactClipboardOfferLabels.Clear();
        _contactClipboardOfferStatus.Clear();
        _contactClipboardOfferStatusRevision.Clear();
        _contactClipboardAuthoritativeSafetyStatus.Clear();
        _contactClipboardStorageUnavailableOffers.Clear();
        _contactClipboardProcessedOffers.Clear();
        _contactClipboardOfferCanAccept.Clear();
        _contactClipboardOfferAckOnly.Clear();
        _contactClipboardOfferActions.Clear();
        _contactClipboardSecurity.Clear();
        _contactClipboardSentRows.Clear();
        _contactClipboardSentOffers.Clear();
        _contactClipboardRowsOwner = null;
        _contactClipboardIncomingOwner = null;
        _pendingContactClipboardSend = null;
        LoadAllContactOffers();
        // Clipboard rows are removed by clearing and refilling the same collection instance, and
        // both views are then reloaded from it.
        var remaining = _transferViewModels.Where(t =>
            !ContactClipboardRowId.IsContactClipboardRow(t.Id)).ToList();
        _transferViewModels.Clear();
        foreach (var row in remaining)
            _transferViewModels.Add(row);
        _transfersView.LoadTransfers(_transferViewModels);
        _manualSendView.LoadRecentSends(_transferViewModels);
    }

    /// <summary>
    /// Sent rows are included only when the sent owner matches the context, and received rows only
    /// when the incoming owner does; a null owner contributes nothing. Sent rows come first.
    /// </summary>
    private IReadOnlyList<TransferViewModel> ContactClipboardRowsForCurrentOwner(
        TransferOperationContext context)
    {
        var sent = _contactClipboardRowsOwner?.Matches(context) is true
            ? _contactClipboardSentRows.Values : Enumerable.Empty<TransferViewModel>();
        var received = _contactClipboardIncomingOwner?.Matches(context) is true
            ? _contactClipboardIncomingHistoryRows.Values
            : Enumerable.Empty<TransferViewModel>();
        return sent.Concat(received).ToList();
    }

    /// <summary>
    /// Owner-change reset. Unlike the account-change path, it also clears unreadable-format
    /// notices, contact offers and both source states, but it leaves the transfer list and views
    /// alone.
    /// </summary>
    private void ResetContactTransferProjectionForOwnerChange()
    {
        _contactKeyConfirmations.Clear();
        CancelContactClipboardOperations();
        ContactClipboardCoordinator.ClearCachedOffers();
        _contactClipboardOffers.Clear();
        _contactClipboardOfferRows.Clear();
        _contactClipboardOfferLabels.Clear();
        _contactClipboardOfferStatus.Clear();
        _contactClipboardOfferStatusRevision.Clear();
        _contactClipboardAuthoritativeSafetyStatus.Clear();
        _contactClipboardStorageUnavailableOffers.Clear();
        _contactClipboardProcessedOffers.Clear();
        _contactClipboardOfferCanAccept.Clear();
        _contactClipboardOfferAckOnly.Clear();
        _contactClipboardOfferActions.Clear();
        _contactClipboardUnreadableFormatNoticed.Clear();
        _contactClipboardSecurity.Clear();
        _contactClipboardSentRows.Clear();
        _contactClipboardSentOffers.Clear();
        _contactClipboardRowsOwner = null;
        _contactClipboardIncomingOwner = null;
        _contactClipboardSentState = TransferSourceRefreshState.Loading;
        _contactClipboardIncomingState = TransferSourceRefreshState.Loading;
        _contactOffers.Clear();
        LoadAllContactOffers();
    }

    #endregion
}
