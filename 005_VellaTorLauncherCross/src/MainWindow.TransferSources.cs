/*
 * Keeps the transfers screen's data sources refreshed and merges their rows into the single list
 * the views show. RefreshAllTransferSourcesAsync attaches callers to one running refresh per
 * matching context. The core pass starts the contact-offer request, then holds
 * _transfersRefreshGate while it fetches each source in a fixed order, and it stops early once the
 * window is closing or the captured context is no longer current. EnsureTransferSourceOwner clears
 * every per-source snapshot when the owning context changes, and CommitTransferSource records each
 * source's outcome. PublishTransferProjection merges the rows, and ApplyTransfersSourceHealth
 * turns the source states into the screen state and reports loading that has stalled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// If a refresh for a matching context is still running, its task is returned and no new one
    /// starts. Otherwise a new completion is stored under the lock before any work begins, so a
    /// second caller that arrives in the meantime joins this refresh rather than starting a
    /// duplicate.
    /// </summary>
    private Task RefreshAllTransferSourcesAsync()
    {
        var context = CaptureTransferContext();
        TaskCompletionSource newRefresh;
        lock (_allTransferSourcesRefreshGate)
        {
            if (_allTransferSourcesRefresh is { Completion.IsCompleted: false } inFlight &&
                inFlight.Context.Matches(context))
            {
                return inFlight.Completion;
            }

            // RunContinuationsAsynchronously stops awaiting callers' continuations from running
            // inline on the thread that completes the refresh, which may be inside the refresh's
            // own call chain.
            newRefresh = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _allTransferSourcesRefresh = (context, newRefresh.Task);
        }

        // The returned task is discarded on purpose: callers see the outcome only through
        // newRefresh. CompleteAllTransferSourcesRefreshAsync catches every exception, so this task
        // never faults unobserved.
        _ = CompleteAllTransferSourcesRefreshAsync(newRefresh);
        return newRefresh.Task;
    }

    private async Task CompleteAllTransferSourcesRefreshAsync(TaskCompletionSource completion)
    {
        try
        {
            // Any failure of the core pass is set on the shared task, so every caller that joined
            // this refresh sees the same exception.
            await RefreshAllTransferSourcesCoreAsync();
            completion.TrySetResult();
        }
        catch (Exception ex)
        {
            completion.TrySetException(ex);
        }
    }

    /// <summary>
    /// The context is captured once, and it is checked again after each await because closing or a
    /// context switch can happen while the pass is suspended. An early return leaves the later
    /// sources unfetched for a context that is no longer current.
    /// </summary>
    private async Task RefreshAllTransferSourcesCoreAsync()
    {
        if (_isClosing || _signOutInProgress)
            return;
        var context = CaptureTransferContext();

        // The contact request begins, and the contact sections are marked loading, before the gate
        // is awaited. The screen therefore shows loading even while another pass still holds the
        // gate.
        var contactRequest = await BeginContactTransferRefreshAsync(context);
        if (_isClosing || !IsCurrentTransferContext(context))
            return;

        // RefreshTransfersAsync takes the same gate, so two transfers passes never run at the same
        // time.
        await _transfersRefreshGate.WaitAsync();
        try
        {
            if (_isClosing || !IsCurrentTransferContext(context))
                return;

            await RefreshTransfersPassAsync();
            if (_isClosing || !IsCurrentTransferContext(context))
                return;

            await RefreshAccountBatchHistoryAsync(CaptureFolderE2eLifecycleToken(), true);
            if (_isClosing || !IsCurrentTransferContext(context))
                return;

            // Whitespace and trailing slashes are removed from the typed server address before it
            // is resolved. force: true makes the capability check run during a full refresh.
            var resolvedServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(
                (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
            await RefreshContactSendCapabilityAsync(resolvedServerUrl, force: true);
            if (_isClosing || !IsCurrentTransferContext(context))
                return;
            // A contact-offer source still marked Loading is begun over: a request
            // already superseded could never commit and would leave the section
            // stuck on its loading placeholder.
            var currentContext = CaptureTransferContext();
            if (!_contactOfferSource.IsCurrent(contactRequest, currentContext) &&
                _contactOfferSource.StateFor(currentContext) == TransferSourceRefreshState.Loading)
                contactRequest = _contactOfferSource.Begin(currentContext);
            await PollContactOffersCoreAsync(contactRequest);
            if (_isClosing || !IsCurrentTransferContext(context))
                return;
            await PollContactClipboardOffersAsync();
            if (_isClosing || !IsCurrentTransferContext(context))
                return;
            await PollContactClipboardSentCoreAsync(allowCapabilityProbe: true);
        }
        finally
        {
            // The gate is released in finally, so an exception or an early return never leaves it
            // held. A held gate would block every later refresh.
            _transfersRefreshGate.Release();
        }
    }

    /// <summary>
    /// Returns default, meaning no request, when closing or when the context is stale. The owner
    /// handoff has to run on the UI thread, so it is called directly when already there and
    /// marshalled through InvokeAsync otherwise. If the owner it returns no longer matches the
    /// captured context, no request is begun for the wrong owner.
    /// </summary>
    private async Task<TransferSourceRequest> BeginContactTransferRefreshAsync(TransferOperationContext context)
    {
        if (_isClosing || !IsCurrentTransferContext(context))
            return default;
        // Set before the handoff so the contact capability shows loading even when the owner has
        // not changed, because the handoff only resets this state on an owner change.
        _contactCapabilityState = TransferSourceRefreshState.Loading;
        var owner = Dispatcher.UIThread.CheckAccess()
            ? EnsureTransferSourceOwner()
            : await Dispatcher.UIThread.InvokeAsync(EnsureTransferSourceOwner);
        if (_isClosing || !context.Matches(owner) || !IsCurrentTransferContext(context))
            return default;
        var request = _contactOfferSource.Begin(context);
        _contactClipboardSentState = TransferSourceRefreshState.Loading;
        _contactClipboardIncomingState = TransferSourceRefreshState.Loading;
        // The loading states just set are pushed to the screen before the request is handed back
        // to the caller.
        await RefreshTransfersSourceHealthAsync();
        return request;
    }

    // The central per-source owner handoff. When the relay, account or device
    // changes, every per-source snapshot and contact capability is reset so
    // rows and capabilities of an earlier owner are never carried over.
    private TransferOperationContext EnsureTransferSourceOwner()
    {
        // Same owner: the method returns without resetting anything, so repeated refreshes keep
        // the rows already fetched.
        var context = CaptureTransferContext();
        if (_transferSourceOwner is { } previous && previous.Matches(context))
            return context;

        ClearEncryptionRecoveryRequired();
        CancelContactOfferActionsForContextChange();
        // Contact rows and cached capabilities are cleared only when there is something to clear:
        // an earlier owner, any contact rows, or a cached capability server URL. The very first
        // owner with nothing cached skips this block.
        if (_transferSourceOwner is not null || _contactOffers.Count > 0 ||
            _contactClipboardOffers.Count > 0 || _contactClipboardOfferRows.Count > 0 ||
            _contactClipboardSentRows.Count > 0 || _contactSendCapabilityServerUrl is not null)
        {
            ResetContactTransferProjectionForOwnerChange();
            _contactOfferSource.Reset();
            _contactSendCapability = null;
            _contactClipboardCapability = null;
            _contactClipboardImagesCapability = null;
            _fileNotesCapability = null;
            _contactSendCapabilityServerUrl = null;
            _contactSendCapabilityNegativeUntil = default;
            _contactClipboardCapabilityExpiresAtUtc = default;
            _fileNotesCapabilityNegativeUntil = default;
            _contactCapabilityState = TransferSourceRefreshState.Loading;
        }

        // These resets run on every owner change whether or not the contact block ran. Fetch
        // bookkeeping returns to "nothing asked yet", so stall tracking starts over for the new
        // owner.
        _manualTransferSource.Reset();
        _clipboardTransferSource.Reset();
        _shareLinkSource.Reset();
        ResetBatchHistorySources();
        _transferSourceOwner = context;
        _transferFetchPassBegun = false;
        _lastFetchedTransferSources = TransferRefreshSources.NothingAskedYet;
        _transferSourceSettled.Reset();
        _transfersLoadingStallReported = false;
        _transfersLoadingSinceUtc = null;
        return context;
    }

    /// <summary>
    /// Nothing is recorded and false is returned when TryCommit refuses the request for the current
    /// context. Of the snapshots, only manual, clipboard and share-link update
    /// _lastFetchedTransferSources; any other snapshot commits without touching that record.
    /// </summary>
    private bool CommitTransferSource<T>(
        TransferSourceSnapshot<T> source,
        TransferSourceRequest request,
        TransferSourceRefreshState state,
        IEnumerable<T>? rows = null)
    {
        var context = CaptureTransferContext();
        if (!source.TryCommit(request, context, state, rows))
            return false;
        if (ReferenceEquals(source, _manualTransferSource))
            _lastFetchedTransferSources = _lastFetchedTransferSources with { Manual = state };
        else if (ReferenceEquals(source, _clipboardTransferSource))
            _lastFetchedTransferSources = _lastFetchedTransferSources with { Clipboard = state };
        else if (ReferenceEquals(source, _shareLinkSource))
            _lastFetchedTransferSources = _lastFetchedTransferSources with { ShareLinks = state };
        return true;
    }

    /// <summary>
    /// Sources are concatenated in a fixed order: pending and received incoming rows, outgoing
    /// batches, manual sent rows, clipboard, share links, then contact clipboard. DistinctBy keeps
    /// the first row for each id, so an earlier source wins when ids repeat. Stuck incoming rows
    /// are then passed to AfterVerified alongside the merged rows.
    /// </summary>
    private void PublishTransferProjection(TransferOperationContext context)
    {
        if (!IsCurrentTransferContext(context))
            return;
        NoteUnattributedReceivedHistoryOnce();
        var receivedRows = _receivedStore.ForOwner(context).Select(BuildReceivedTransferRow);
        var rows = IncomingRefusalPresentation.AfterVerified(ReceiveHistoryProjection(
                context,
                PendingIncomingRows(context).Concat(receivedRows))
            .Concat(OutgoingBatchRows(context))
            .Concat(ManualSentRowsForProjection(
                _manualTransferSource.StateFor(context),
                _manualTransferSource.RowsFor(context),
                () => LastKnownManualSentRows(context)))
            .Concat(_clipboardTransferSource.RowsFor(context))
            .Concat(HydrateShareLinkTransferRows(_shareLinkSource.RowsFor(context)))
            .Concat(ContactClipboardRowsForCurrentOwner(context))
            .DistinctBy(row => row.Id, StringComparer.Ordinal),
            StuckIncomingRows(context))
            .ToList();
        // Recipient twins are removed, and the list is sorted newest first by CreatedAtUtc.
        rows = BatchSendPresentation.WithoutRecipientTwins(rows)
            .OrderByDescending(row => row.CreatedAtUtc)
            .ToList();
        // Only rows with a non-blank counterpart user id get an email looked up. Other rows keep
        // whatever email they already have.
        foreach (var row in rows)
        {
            if (!string.IsNullOrWhiteSpace(row.CounterpartUserId))
                row.CounterpartEmail = LookupContactEmail(row.CounterpartUserId);
        }

        // A sent row whose source still reports "pending" (compared case-insensitively) shows the
        // status stored in _refusedWithdrawTransferStatus. Any other status from the source is
        // left unchanged.
        foreach (var row in rows)
        {
            if (row.IsSent && _refusedWithdrawTransferStatus.TryGetValue(row.Id, out var status) &&
                string.Equals(row.Status, "pending", StringComparison.OrdinalIgnoreCase))
                row.Status = status;
        }

        // The third argument tells ApplySnapshot whether the view models already shown belong to
        // this same owner. The callback retires a row's clipboard-history actions.
        TransferRows.ApplySnapshot(
            _transferViewModels,
            rows,
            _transferProjectionOwner?.Matches(context) == true,
            row => row.RetireClipboardHistoryActions());
        // The owner is recorded after the snapshot is applied, so the next publish compares
        // against the owner whose rows are now shown.
        _transferProjectionOwner = context;
        var previewContext = context;
        var accountToken = _auth.CaptureAccountLifecycleToken();
        // A row that no longer offers a preview has a visible preview retired. A row that does
        // offer one is configured only while its preview is not visible, with a loader bound to
        // this context and account token. Rows that are already expanded are expanded again.
        foreach (var row in _transferViewModels)
        {
            if (!ClipboardHistorySource.OffersPreview(row.HistorySource, row.Status))
            {
                if (row.ClipboardPreview.IsVisible)
                    row.ClipboardPreview.Retire();
            }
            else
            {
                var historySource = row.HistorySource;
                if (historySource is not null && !row.ClipboardPreview.IsVisible)
                {
                    row.ClipboardPreview.Configure(
                        ct => LoadClipboardHistoryAsync(historySource, previewContext, ct),
                        accountToken);
                }
            }
            if (row.IsDetailsExpanded)
                _ = row.ClipboardPreview.SetExpandedAsync(true);
        }
        // Health is applied last so the screen state is computed from the new row count.
        _transfersView.LoadTransfers(_transferViewModels);
        _manualSendView.LoadRecentSends(_transferViewModels);
        LoadAllContactOffers();

        ApplyTransfersSourceHealth();
    }

    // Rebuilds the projection after a culture switch so translated statuses
    // follow the newly active language.
    private void RelocalizeTransferProjection()
    {
        // Queued at Background so the new translations are in place before a
        // single status is rewritten.
        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing)
                return;
            PublishTransferProjection(CaptureTransferContext());
            RelocalizeSingleCollectionStatus();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Fetches only the transfers pass, under the same gate as the full refresh. Closing and
    /// sign-out are checked again after the wait because waiting for the gate can take a while.
    /// </summary>
    private async Task RefreshTransfersAsync()
    {
        if (_isClosing || _signOutInProgress)
            return;

        await _transfersRefreshGate.WaitAsync();
        try
        {
            if (_isClosing || _signOutInProgress)
                return;

            await RefreshTransfersPassAsync();
        }
        finally
        {
            _transfersRefreshGate.Release();
        }
    }

    /// <summary>
    /// Ready or NotSupported means the live list is complete as it stands. In any other state,
    /// last-known rows whose ids are not already present are appended after the live rows and
    /// marked IsLastKnownOnly. Example: live {a} with last known {a, b} gives a from the live
    /// source, then b marked last known.
    /// </summary>
    internal static IReadOnlyList<TransferViewModel> ManualSentRowsForProjection(
        TransferSourceRefreshState state,
        IReadOnlyList<TransferViewModel> live,
        Func<IEnumerable<TransferViewModel>> lastKnown)
    {
        if (state is TransferSourceRefreshState.Ready or TransferSourceRefreshState.NotSupported)
            return live;
        var liveIds = live.Select(row => row.Id).ToHashSet(StringComparer.Ordinal);
        var rows = live.ToList();
        foreach (var retained in lastKnown())
        {
            // Locally saved sent history fills in rows the live source did
            // not deliver; they are marked as last known only.
            if (!liveIds.Add(retained.Id))
                continue;
            retained.IsLastKnownOnly = true;
            rows.Add(retained);
        }

        return rows;
    }

    /// <summary>
    /// GetOrBuild receives the context, the store version, the alias stamp, the display-name map
    /// and the current tick count, plus a builder that materialises the static overload's rows
    /// using nickname lookup and local-path resolution.
    /// </summary>
    private IEnumerable<TransferViewModel> LastKnownManualSentRows(TransferOperationContext context)
        => _lastKnownRows.GetOrBuild(
            context, SentHistoryLocalStore.Version, SentHistoryLocalStore.AliasStamp(), _contactDisplayNames,
            Environment.TickCount64,
            () => LastKnownManualSentRows(
                context,
                LookupContactNickname,
                id => ResolveExistingLocalPath(SentFileLocalStore.TryGet(id))).ToList());

    /// <summary>
    /// Every stored sent transfer for this owner becomes a row through BuildManualTransferRow, with
    /// false and the context's device id passed in.
    /// </summary>
    internal static IEnumerable<TransferViewModel> LastKnownManualSentRows(
        TransferOperationContext context,
        Func<string, string> lookupNickname,
        Func<string, string> resolveSentLocalPath)
        => SentHistoryLocalStore.ForOwner(context).Select(transfer =>
            BuildManualTransferRow(transfer, false, context.DeviceId, lookupNickname, resolveSentLocalPath).Row);

    // Rows loaded by this refresh come first; earlier rows whose id is not in
    // the loaded set are kept after them.
    internal static IReadOnlyList<(DateTimeOffset CreatedAtUtc, TransferViewModel Row)> RetainLastKnownTransferRows(
        IEnumerable<(DateTimeOffset CreatedAtUtc, TransferViewModel Row)> loaded,
        IEnumerable<(DateTimeOffset CreatedAtUtc, TransferViewModel Row)> previous)
    {
        // Example: loaded [x, y] with previous [y, z] gives [x, y, z], where y is the loaded copy.
        var merged = loaded.ToList();
        var loadedIds = merged.Select(row => row.Row.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var retained in previous)
        {
            if (loadedIds.Add(retained.Row.Id))
                merged.Add(retained);
        }

        return merged;
    }

    // Tells the user once about received files that are not attributed to
    // any account.
    private void NoteUnattributedReceivedHistoryOnce()
    {
        // The flag is set only when unattributed entries exist, so while the store has none, later
        // calls check it again.
        if (_unattributedReceivedHistoryNoted)
            return;
        var unattributed = _receivedStore.Unattributed();
        if (unattributed.Count == 0)
            return;
        _unattributedReceivedHistoryNoted = true;
        AppendUserLog(
            $"{unattributed.Count} received file(s) were recorded before this build began noting which " +
            "account received them, so they are no longer listed under any account. The files themselves are " +
            $"untouched in {ResolveReceivedFolder()}.");
    }

    // True only when this pass has begun and the source owner still matches
    // the current context.
    internal static bool FetchPassAskedFor(
        TransferOperationContext? owner, TransferOperationContext current, bool passBegun)
        => passBegun && owner is { } asked && asked.Matches(current);

    // Fetched source states count only for the current owner; for any other
    // owner nothing has been asked yet.
    internal static TransferRefreshSources FetchedTransferSourcesFor(
        TransferOperationContext? owner, TransferOperationContext current, TransferRefreshSources lastFetched)
        => owner is { } fetched && fetched.Matches(current)
            ? lastFetched
            : TransferRefreshSources.NothingAskedYet;

    // When signed out, an empty or ready list is shown as unauthenticated;
    // every other composed state is kept as it is.
    internal static TransfersState SignedOutTransfersState(TransfersState composed, bool signedIn)
        => !signedIn && composed is TransfersState.Empty or TransfersState.Ready ? TransfersState.Unauthenticated : composed;

    /// <summary>
    /// Fetched states count only for the current owner. Contact, batch and recovery states are
    /// overlaid on them, and the result is composed against settled memory keyed by relay, account,
    /// device and account generation. The stall report uses the plain reducer result rather than
    /// the settled state.
    /// </summary>
    private void ApplyTransfersSourceHealth()
    {
        var (contactSent, contactIncoming) = ContactClipboardSourceStates;
        var context = CaptureTransferContext();
        var sources = FetchedTransferSourcesFor(_transferSourceOwner, context, _lastFetchedTransferSources) with
        {
            ContactSent = contactSent,
            ContactIncoming = contactIncoming,
            ContactOffers = ContactOfferSourceStateFor(context),
            BatchRecovery = BatchRecoveryStateForCurrentProfile(context),
            OwnBatches = _ownBatchHistorySource.StateFor(context),
            ContactBatches = _contactBatchHistorySource.StateFor(context)
        };
        var settledState = TransferScreenComposition.Compose(
            _transferSourceSettled,
            new TransferSourceSettledMemory.TransferOperationContextKey(
                context.RelayBaseUrl, context.AccountId, context.DeviceId, context.AccountGeneration),
            sources,
            _transferViewModels.Count);
        var state = SignedOutTransfersState(settledState, IsSignedIn);
        ReportTransfersLoadingSources(
            TransferRefreshStateReducer.Reduce(sources, _transferViewModels.Count), sources);
        // _transfersView can be null, and then no screen state is set.
        _transfersView?.SetScreenState(state);
    }

    /// <summary>
    /// Any state other than Loading clears the loading-episode tracking, so the next loading
    /// episode starts from a fresh timestamp and a fresh watch.
    /// </summary>
    private void ReportTransfersLoadingSources(TransfersState state, TransferRefreshSources sources)
    {
        if (state != TransfersState.Loading)
        {
            _lastTransfersLoadingSources = null;
            _transfersLoadingSinceUtc = null;
            _transfersLoadingWatch.Reset();
            return;
        }

        var loadingSources = sources.ToString();
        var nowUtc = DateTimeOffset.UtcNow;
        // ??= keeps the first timestamp of the current loading episode.
        _transfersLoadingSinceUtc ??= nowUtc;
        _transfersLoadingWatch.Observe(
            sources, nowUtc, FetchPassAskedFor(_transferSourceOwner, CaptureTransferContext(), _transferFetchPassBegun));
        var stalled = _transfersLoadingWatch.StalledSources(nowUtc, TimeSpan.FromSeconds(30));
        // The 30-second log entry is written only when the set of stalled sources differs from the
        // one last logged, so an unchanged stall is not logged again on every health pass.
        if (stalled.Length > 0 &&
            !string.Equals(stalled, _lastTransfersLoadingSources, StringComparison.Ordinal))
        {
            _lastTransfersLoadingSources = stalled;
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("TRANSFERS", $"list still loading after 30 s: {stalled} ({loadingSources})");
        }

        // Reported once per loading episode when the list is still loading
        // after three minutes.
        if (!_transfersLoadingStallReported && _transfersLoadingWatch.StalledSources(nowUtc, TimeSpan.FromMinutes(3)).Length > 0)
        {
            _transfersLoadingStallReported = true;
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "Transfers stayed in its loading state for over three minutes: " + loadingSources,
                "transfers-sources",
                new[] { "transfers-loading-stalled" });
        }
    }

    /// <summary>
    /// Runs the health pass on the UI thread and exposes its completion as a Task that callers can
    /// await from any thread.
    /// </summary>
    private Task RefreshTransfersSourceHealthAsync()
        => Dispatcher.UIThread.InvokeAsync(ApplyTransfersSourceHealth).GetTask();

    // The per-source refresh books belong to the account that was signed in:
    // reset them so the next account's first load does not inherit them.
    private void ResetTransferSourceHealthForAccountChange()
    {
        _lastFetchedTransferSources = TransferRefreshSources.NothingAskedYet;
        _transferFetchPassBegun = false;
        _transferSourceSettled.Reset();
        _transfersLoadingStallReported = false;
        _transfersLoadingSinceUtc = null;
        _transfersLoadingWatch.Reset();
        _refusedWithdrawTransferStatus.Clear();
        _manualTransferSource.Reset();
        _clipboardTransferSource.Reset();
        _shareLinkSource.Reset();
        ResetBatchHistorySources();
        // With the owner set to null, the next EnsureTransferSourceOwner treats any context as new
        // and runs a full handoff.
        _transferSourceOwner = null;
        _contactOfferSource.Reset();
        CancelContactOfferActionsForContextChange();
        _contactCapabilityState = TransferSourceRefreshState.Loading;
        ResetContactClipboardSourceHealthForAccountChange();
    }

    // Refreshes the share links once the deferred key clearing has finished.
    private void OnUiDeferredKeyClearCompleted()
    {
        // Posted to the UI thread. The share-link refresh's task is not awaited.
        Dispatcher.UIThread.Post(() =>
        {
            // Queued: closing or sign-out may have happened since scheduling.
            if (_isClosing || !IsSignedIn)
                return;

            RefreshShareLinksAsync(null, true, null);
        });
    }
}
