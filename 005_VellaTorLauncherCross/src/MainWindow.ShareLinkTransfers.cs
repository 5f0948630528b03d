/*
 * Refreshes the relay's share-link list, turns share-link summaries into transfer rows, and
 * handles the copy, revoke, clipboard copy-again and clipboard-delete actions on the send and
 * transfers screens. RefreshShareLinksAsync runs behind a semaphore gate. After each awaited step
 * it checks that the window is open and that the transfer context and generation are still
 * current, then commits the outcome into _shareLinkSource and can republish the transfer
 * projection. Row building comes in two stages: BuildShareLinkTransferRows makes plain rows, and
 * HydrateShareLinkTransferRows overlays URL, path, name and size from the owner copy or the local
 * store when secrets can be read. Each action handler captures a transfer context before awaiting
 * and skips its toast once that context changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.State;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross;
using Avalonia.Win32.Interop;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Input;
using global::Avalonia.Media.Imaging;
using global::Avalonia.Layout;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using Microsoft.Win32;
using QRCoder;
using SkiaSharp;
using static VellaTor.Core.Localization.Loc;
using Globalization = System.Globalization;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fetches the device's share links and commits a state (Succeeded, Unauthenticated, Failed or
    /// a classified HTTP state) into _shareLinkSource. It returns either that state with the rows
    /// the source holds for the context, or Superseded when a newer context, generation or request
    /// has taken over. A null expectedGeneration skips the generation check, and
    /// fetchCreatorAccess=false leaves owner copies exactly as the server sent them.
    /// </summary>
    private async Task<ShareLinkRefreshResult> RefreshShareLinksAsync(
        long? expectedGeneration = null,
        bool updateTransferRows = true,
        TransferSourceRequest? sourceRequest = null,
        bool fetchCreatorAccess = true)
    {
        // A caller-supplied request lets a larger refresh share one request with this one;
        // otherwise a new request is begun for this context.
        var context = EnsureTransferSourceOwner();
        var request = sourceRequest ?? _shareLinkSource.Begin(context);
        // Evaluated again after every await, so a refresh whose context went stale while waiting
        // on the network stops touching UI state.
        bool IsCurrentSnapshotContext() =>
            !_isClosing &&
            (expectedGeneration is not { } current ||
                _auth.IsTransferGenerationCurrent(current)) &&
            IsCurrentTransferContext(context);
        // Serializes refreshes. The wait sits before the try, so Release in finally runs only
        // after the gate was actually acquired.
        await _shareLinksRefreshGate.WaitAsync();
        try
        {
            // Unlike IsCurrentSnapshotContext, this entry check also confirms that the request
            // still matches a freshly captured context.
            if (_isClosing ||
                (expectedGeneration is { } expected &&
                    !_auth.IsTransferGenerationCurrent(expected)) ||
                !IsCurrentTransferContext(context) ||
                !_shareLinkSource.IsCurrent(request, CaptureTransferContext()))
                return ShareLinkRefreshResult.Superseded;
            // Trailing slashes are trimmed so the appended "/share-links" path never ends up with
            // a double slash.
            var serverUrl = (ServerUrlTextBox.Text ?? string.Empty)
                             .Trim()
                             .TrimEnd('/');
            // An empty or non-absolute server URL counts as Unauthenticated rather than Failed,
            // and the rows already held for the context are returned.
            if (string.IsNullOrWhiteSpace(serverUrl) ||
                !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            {
                var state = TransferSourceRefreshState.Unauthenticated;
                CommitTransferSource(_shareLinkSource, request, state);
                if (updateTransferRows) PublishTransferProjection(context);
                return new(state, _shareLinkSource.RowsFor(context));
            }
            // The bearer is resolved against the API base derived from the server URL, while the
            // list request below uses serverUrl itself.
            var accountBearer = await ResolveAccountBearerAsync(
                RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));
            if (string.IsNullOrWhiteSpace(accountBearer))
            {
                var state = TransferSourceRefreshState.Unauthenticated;
                CommitTransferSource(_shareLinkSource, request, state);
                if (updateTransferRows) PublishTransferProjection(context);
                return new(state, _shareLinkSource.RowsFor(context));
            }
            // Ten-second timeout. The client is disposed at the end of the try, after owner-copy
            // resolution has also used it.
            using var http = BuildAccountBearerClient(
                accountBearer, TimeSpan.FromSeconds(10), serverUrl);
            // Asks for at most 100 links for this device, with the device id escaped for the query
            // string.
            var listUrl = serverUrl + "/share-links?deviceId=" +
                Uri.EscapeDataString(_deviceId) + "&limit=100";
            using var resp = await http.GetAsync(listUrl);
            // The status code is logged, and ClassifyTransferResponse maps it to the committed
            // state, e.g. an auth rejection versus a generic failure.
            if (!resp.IsSuccessStatusCode)
            {
                AppendLog($"[sharelink] list HTTP {(int)resp.StatusCode}");
                var state = ClassifyTransferResponse(resp.StatusCode);
                CommitTransferSource(_shareLinkSource, request, state);
                if (updateTransferRows) PublishTransferProjection(context);
                return new(state, _shareLinkSource.RowsFor(context));
            }
            // Property names match case-insensitively, so camelCase and PascalCase payloads both
            // bind.
            var read = await TransferSourceReader.ReadAsync<ShareLinksResponse>(
                resp,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A read that did not succeed commits the reader's own state and does not treat it as
            // an empty list.
            if (read.State != TransferSourceRefreshState.Succeeded)
            {
                CommitTransferSource(_shareLinkSource, request, read.State);
                if (updateTransferRows) PublishTransferProjection(context);
                return new(read.State, _shareLinkSource.RowsFor(context));
            }
            var links = read.Payload?.Links;
            if (read.Payload is not null &&
                (links is null ||
                    !TransferSourcePayloadValidator.IsValidShareLinks(links)))
            {
                CommitTransferSource(
                    _shareLinkSource,
                    request,
                    TransferSourceRefreshState.Failed);
                if (updateTransferRows) PublishTransferProjection(context);
                return new(
                    TransferSourceRefreshState.Failed,
                    _shareLinkSource.RowsFor(context));
            }
            // A successful read with no payload ends up committing an empty list of links.
            links ??= [];
            // Owner copies are only resolved when the context has an account id; without one the
            // links keep whatever OwnerCopy the server sent.
            // A refresh that skips creator access keeps the OwnerCopy the server sent.
            if (fetchCreatorAccess && !string.IsNullOrWhiteSpace(context.AccountId))
                links = await ShareLinkOwnerCopySync.ResolveAsync(
                    http, serverUrl, context.AccountId, links,
                    read.Payload?.OwnerCopies,
                    ShareLinkLocalStore.TryGet,
                    ResolveAccountKeyForSnapshot,
                    IsCurrentSnapshotContext,
                    MacOwnKeyCustody.IsCurrentProcessCustody);
            // Captured once, so every view model's expiry text, status and active or expired flags
            // are judged against the same instant.
            var now = DateTimeOffset.UtcNow;
            // ActionsEnabled stays true for a revoked link only when its owner-copy URL is
            // non-empty, its clipboard class is at most Text, and its length fits TextCharLimit,
            // where a limit of 0 means no cap. ShortUrl strips LinkUrlPrefix.Length characters,
            // with Math.Min keeping Substring in range for URLs shorter than the prefix.
            // FileNameVisible applies the same class and length test to the owner copy's file
            // name.
            var snapshotViewModels = links
                .Select(link => new ShareLinkSummaryViewModel
                {
                    Id = link.Id,
                    FileName = link.OriginalFileName,
                    CreatedText = FormatTimeAgo(link.CreatedAtUtc),
                    ExpiresText = VellaTor.Core.Localization.Loc.TF(
                        "Main_ExpiresIn",
                        FormatTimeRemaining(link.ExpiresAtUtc - now)),
                    StatusText = FormatShareLinkStatus(link, now),
                    DownloadText = FormatDownloadsUsed(link),
                    ActionsEnabled = !link.RevokedAtUtc.HasValue
                        || (link.OwnerCopy?.Url?.Length > 0
                            && link.OwnerCopy.ClipboardClass
                                <= TransferClipboardClass.Text
                            && ClipboardPayloadLimits.TextCharLimit is int limit
                            && (limit is 0
                                || (link.OwnerCopy.Url?.Length ?? 0) <= limit)),
                    IsActive = !link.RevokedAtUtc.HasValue && link.ExpiresAtUtc > now,
                    IsRevoked = link.RevokedAtUtc is not null,
                    IsExpired = !link.RevokedAtUtc.HasValue && link.ExpiresAtUtc <= now,
                    Url = link.OwnerCopy?.Url,
                    ShortUrl = link.OwnerCopy?.Url is { Length: > 0 } url
                        ? url.Substring(
                            Math.Min(
                                ShareLinkPolicyIdentifiers.LinkUrlPrefix.Length,
                                url.Length))
                        : null,
                    FileNameVisible = link.OwnerCopy is null ||
                        (link.OwnerCopy.ClipboardClass
                            <= TransferClipboardClass.Text &&
                            ClipboardPayloadLimits.TextCharLimit is int fileNameLimit &&
                            (fileNameLimit is 0 ||
                                (link.OwnerCopy.OriginalFileName?.Length ?? 0) <= fileNameLimit)),
                })
                .ToList();
            // The results are built after awaits, so they are discarded if the window started
            // closing, the generation moved, or another request replaced this one.
            if (!IsCurrentSnapshotContext() ||
                !_shareLinkSource.IsCurrent(
                    request, CaptureTransferContext()))
                return ShareLinkRefreshResult.Superseded;
            // A commit that the source refuses also counts as superseded, and nothing is loaded
            // into the views.
            if (!CommitTransferSource(
                    _shareLinkSource,
                    request,
                    TransferSourceRefreshState.Succeeded,
                    links))
                return ShareLinkRefreshResult.Superseded;
            // Summary such as "total=3 revoked=1 named=2", where "named" counts links whose owner
            // copy has a non-empty URL.
            var counts =
                $"total={links.Count()} " +
                $"revoked={links.Count(link => link.RevokedAtUtc.HasValue)} " +
                $"named={links.Count(link => link.OwnerCopy is { Url.Length: > 0 })}";
            // Logged only when the counts differ from the last committed list, so repeated
            // identical refreshes add no diagnostic lines.
            if (!string.Equals(counts, _lastShareLinkListCounts, StringComparison.Ordinal))
            {
                _lastShareLinkListCounts = counts;
                DiagLog.Step("SHARELINK", $"list committed {counts}");
            }
            // Each revoked link is marked unavailable. Every view model passed here has IsRevoked
            // set to true.
            foreach (var vm in snapshotViewModels.Where(vm => vm.IsRevoked))
                ApplyConfirmedShareLinkUnavailable(vm.Id, vm.IsRevoked);
            // The send view gets the view models, while the committed links feed the transfer
            // projection.
            _manualSendView.LoadShareLinks(snapshotViewModels);
                    if (updateTransferRows) PublishTransferProjection(context);
            // Relay usage is refreshed while the gate is still held, so a queued refresh waits for
            // this one to finish.
            await RefreshRelayUsageAsync();
            // Returns the summaries with any resolved owner copies, not the view models.
            return new(TransferSourceRefreshState.Succeeded, links);
        }
        catch (Exception ex)
        {
            // An exception from a stale context is swallowed without logging or committing. Only a
            // current context records Failed and republishes.
            if (IsCurrentSnapshotContext())
            {
                AppendUserLog($"Could not refresh share links: {ex.GetType().Name}");
                CommitTransferSource(
                    _shareLinkSource,
                    request,
                    TransferSourceRefreshState.Failed);
                if (updateTransferRows) PublishTransferProjection(context);
            }
            return new(TransferSourceRefreshState.Failed, _shareLinkSource.RowsFor(context));
        }
        finally
        {
            _shareLinksRefreshGate.Release();
        }
    }

    /// <summary>
    /// Turns summaries into sent-link rows, newest first, with ids "share-link:" + link id, which
    /// the hydration and replace code strip or match on. Revocation takes precedence over expiry,
    /// and expiry is judged against UtcNow at each call. A blank recipient shows publicLinkLabel
    /// and sets IsPublicLinkAudience. ExpiresAtUtc is stored as a round-trip "O" string.
    /// </summary>
    internal static IReadOnlyList<TransferViewModel> BuildShareLinkTransferRows(
        IEnumerable<ShareLinkSummary> links,
        string publicLinkLabel)
    {
        return links
            .OrderByDescending(link => link.CreatedAtUtc)
            .Select(link => new TransferViewModel
            {
                Id = "share-link:" + link.Id,
                Direction = TransferDirection.Sent,
                ContentKind = TransferContentKind.Link,
                FileName = link.OriginalFileName,
                DeviceName = string.IsNullOrWhiteSpace(link.RecipientEmail)
                    ? publicLinkLabel
                    : link.RecipientEmail,
                IsPublicLinkAudience = string.IsNullOrWhiteSpace(link.RecipientEmail),
                SizeText = LauncherHelpers.FormatSize(link.SizeBytes),
                SizeBytes = link.SizeBytes,
                TimeAgo = LauncherHelpers.FormatTimeAgo(link.CreatedAtUtc),
                CreatedAtUtc = link.CreatedAtUtc,
                LinkId = link.Id,
                Status = link.RevokedAtUtc is not null
                    ? "revoked"
                    : link.ExpiresAtUtc <= DateTimeOffset.UtcNow ? "expired" : "active",
                ExpiresAtUtc = link.ExpiresAtUtc.ToString("O"),
                DownloadCount = link.DownloadCount,
                MaxDownloads = link.MaxDownloads,
                NoteText = link.NoteText,
            })
            .ToList();
    }

    /// <summary>
    /// Instance wrapper that supplies the localized public-link label, the real local store and the
    /// process key-custody check.
    /// </summary>
    private IReadOnlyList<TransferViewModel>
        HydrateShareLinkTransferRows(IEnumerable<ShareLinkSummary> links)
    {
        return HydrateShareLinkTransferRows(links,
            T("Main_ShareLinkPublic"),
            ShareLinkLocalStore.TryGet,
            MacOwnKeyCustody.IsCurrentProcessCustody);
    }

    /// <summary>
    /// Prefers the server's owner copy and reads the local store only when that is absent.
    /// canReadSecrets is checked before and after the lookup, so custody lost mid-read yields null
    /// instead of the content.
    /// </summary>
    internal static ShareLinkLocalContent? ResolveShareLinkLocalContent(
        ShareLinkSummary link,
        Func<string, ShareLinkLocalStore.Entry?> readLocal,
        Func<bool> canReadSecrets)
    {
        if (!canReadSecrets())
            return null;
        var local = link.OwnerCopy is null ? readLocal(link.Id) : null;
        var content = link.OwnerCopy ?? (local is null
            ? null
            : new ShareLinkLocalContent(
                local.Url,
                local.SourcePath,
                local.OriginalFileName,
                local.PlainSizeBytes));
        return canReadSecrets() ? content : null;
    }

    /// <summary>
    /// The delegates are injected so this static overload can run without the window, the real
    /// store or the custody check.
    /// </summary>
    internal static IReadOnlyList<TransferViewModel>
        HydrateShareLinkTransferRows(
            IEnumerable<ShareLinkSummary> links,
            string publicLinkLabel,
            Func<string, ShareLinkLocalStore.Entry?> readLocal,
            Func<bool> canReadSecrets)
    {
        // Materialized once so the rows and the lookup use the same set. Duplicate link ids make
        // ToDictionary throw.
        var summaries = links.ToArray();
        var summariesById = summaries.ToDictionary(
            link => link.Id, StringComparer.Ordinal);
        var rows = BuildShareLinkTransferRows(summaries, publicLinkLabel);
        for (var i = rows.Count - 1; i >= 0; i--)
        {
            // Recovers the link id from the row id, e.g. "share-link:abc" gives "abc", relying on
            // the prefix BuildShareLinkTransferRows adds.
            var shareId = rows[i].Id["share-link:".Length..];
            var content = ResolveShareLinkLocalContent(
                summariesById[shareId], readLocal, canReadSecrets);
            // Without readable content, LocalPath and LinkUrl become null, so the copy-link
            // handler shows its unavailable toast.
            rows[i].LocalPath = ResolveExistingLocalPath(content?.SourcePath);
            rows[i].LinkUrl = content?.Url;
            var fileName = content?.OriginalFileName;
            // Only a non-empty local name replaces the server's OriginalFileName.
            if (string.IsNullOrEmpty(fileName) is false)
                rows[i].FileName = fileName;
            // When the plaintext size is known, it replaces the server's size in both the number
            // and the formatted text.
            if (content?.PlainSizeBytes is { } plainSize)
            {
                rows[i].SizeBytes = plainSize;
                rows[i].SizeText = LauncherHelpers.FormatSize(plainSize);
            }
        }
        return rows;
    }


    /// <summary>
    /// Ignores stale generations, then swaps every "share-link:" row for a fresh hydrated set and
    /// leaves other transfer rows untouched.
    /// </summary>
    private void ReplaceShareLinkTransfers(
        IEnumerable<ShareLinkSummary> links, long generation)
    {
        if (!IsCurrentTransfersRefresh(generation))
            return;
        // Remove existing share link rows
        for (int i = _transferViewModels.Count - 1; i >= 0; i--)
        {
            // Iterating from the end keeps the remaining indices valid while removing.
            if (_transferViewModels[i].Id.StartsWith(
                    "share-link:", StringComparison.Ordinal))
                _transferViewModels.RemoveAt(i);
        }
        // Add current share links at the top (sent direction)
        foreach (var vm in HydrateShareLinkTransferRows(links).Reverse())
        {
            // Inserting the reversed list at index 0 restores newest-first order at the top: rows
            // C,B,A are inserted as A, B, C and end up as C,B,A.
            _transferViewModels.Insert(0, vm);
        }
        // The view is reloaded with the whole collection, not just the changed rows.
        _transfersView.LoadTransfers(_transferViewModels);
    }

    /// <summary>
    /// A missing top level gives a null clipboard, and TrySetTextAsync's result alone decides
    /// between the copied and failed toasts.
    /// </summary>
    private async void OnSendViewCopyShareLink(object? sender, ShareLinkSummaryViewModel vm)
    {
        if (string.IsNullOrWhiteSpace(vm.Url))
        {
            ShowToast(T("Main_ToastTitle_Link"), T("Main_LinkUrlUnavailable"));
            return;
        }

        var success = await ClipboardCopy.TrySetTextAsync(
            TopLevel.GetTopLevel(this)?.Clipboard,
            vm.Url);
        ShowToast(T("Main_ToastTitle_Link"),
            T(success ? "Main_LinkCopiedToClipboard" : "Main_CopyFailed"));
    }


    /// <summary>
    /// LinkUrl is set only when hydration could read the link's content, so rows without secrets
    /// reach the unavailable toast.
    /// </summary>
    private async void OnTransfersCopyLink(object? sender, TransferViewModel row)
    {
        if (string.IsNullOrWhiteSpace(row.LinkUrl))
        {
            ShowToast(T("Main_ToastTitle_Link"), T("Main_LinkUrlUnavailable"));
            return;
        }
        var success = await ClipboardCopy.TrySetTextAsync(
            TopLevel.GetTopLevel(this)?.Clipboard, row.LinkUrl);
        ShowToast(T("Main_ToastTitle_Link"),
            T(success ? "Main_LinkCopiedToClipboard" : "Main_CopyFailed"));
    }

    /// <summary>
    /// Returns silently without a link id or server URL. The context is captured before the
    /// confirmation dialog so a switch during the dialog aborts the revoke.
    /// </summary>
    private async void OnTransfersRevokeLink(object? sender, TransferViewModel row)
    {
        if (string.IsNullOrWhiteSpace(row.LinkId)) return;
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl)) return;

        var shareId = row.LinkId;
        var context = CaptureTransferContext();
        var confirmed = await ConfirmShareLinkRevokeAsync(row.FileName);
        if (_isClosing || !IsCurrentTransferContext(context) || !confirmed) return;

        try
        {
            var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
            var accessToken = await ResolveAccountBearerAsync(apiBase);
            if (_isClosing || !IsCurrentTransferContext(context)) return;

            // The token may be empty; the coordinator reports that as NoSession instead of the
            // handler checking it here.
            var outcome = await _shareLinkCoordinator.RevokeAsync(
                serverUrl, shareId, accessToken);
            // Once the lifecycle has ended, no toast is shown because the account or window it
            // belonged to is gone.
            if (_isClosing || !IsCurrentTransferContext(context) ||
                outcome.LifecycleEnded)
            {
                return;
            }
            if (outcome.NoSession)
            {
                ShowToast(T("Main_ToastTitle_Relay"), T("Main_SignInToRevoke"));
                return;
            }
            if (!outcome.Ok)
            {
                ShowToast(T("Main_ToastTitle_Relay"),
                    TF("Main_RevokeFailedHttp", (int)outcome.Status));
                return;
            }

            // The relay card and the revocation state are updated locally before the refresh, so
            // the UI reflects the revoke even if the refresh is superseded. A row without a size
            // counts as 0 bytes.
            ApplyShareLinkRevokedToRelayCard(row.SizeBytes ?? 0);
            ApplyConfirmedShareLinkRevocation(shareId);
            AppendUserLog($"[sharelink] revoked id={shareId} (transfers screen)");
            // Full refresh with default arguments, which also republishes the transfer rows.
            await RefreshShareLinksAsync();
        }
        catch (Exception ex)
        {
            // Failures are always logged, but the toast appears only while the same context is
            // current.
            DiagLog.Fail("SHARELINK", "revoke", "exception", ex);
            if (!_isClosing && IsCurrentTransferContext(context))
            {
                ShowToast(T("Main_ToastTitle_Relay"),
                    TF("Main_RevokeError", SendFailureText.PlainCause(ex)));
            }
        }
    }

    /// <summary>
    /// An async void event adapter, so that tests or other callers can await the Task-returning
    /// method.
    /// </summary>
    private async void OnTransfersCopyClipboardAgain(
        object? sender,
        TransferViewModel row)
    {
        await CopyTransferClipboardHistoryAsync(row);
    }

    /// <summary>
    /// Rows without a history source or with an already cancelled action token are ignored. Own
    /// events are tied to the folder E2E lifecycle and contact items to the account lifecycle, each
    /// linked with the row's action token.
    /// </summary>
    internal async Task CopyTransferClipboardHistoryAsync(TransferViewModel row)
    {
        if (_isClosing || row.HistorySource is not { } historySource) return;
        var actionToken = row.ClipboardHistoryActionToken;
        if (actionToken.IsCancellationRequested) return;
        var context = CaptureTransferContext();
        using var lifetime = CancellationTokenSource
            .CreateLinkedTokenSource(
                actionToken,
                historySource is ClipboardHistorySource.OwnEvent
                    ? CaptureFolderE2eLifecycleToken()
                    : _auth.CaptureAccountLifecycleToken());
        bool CurrentActionContext() =>
            !_isClosing
            && !lifetime.IsCancellationRequested
            && IsCurrentTransferContext(context);
        try
        {
            if (!CurrentActionContext()) return;
            // Own events are copied through clipboard sync, accepted contact items through the
            // contact path, and any other source fails as "content_unavailable".
            var result = historySource switch
            {
                ClipboardHistorySource.OwnEvent self =>
                    await _clipboardSync.CopyHistoryEventAsync(
                        self.EventId, lifetime.Token,
                        CaptureFolderE2eLifecycleToken()),
                ClipboardHistorySource.AcceptedContact contact =>
                    await CopyContactClipboardHistoryAsync(
                        context, contact.Record, CurrentActionContext,
                        lifetime.Token),
                _ => ClipboardHistoryActionResult.Failure("content_unavailable")
            };
            // A success still shows its toast after a context switch, unless the window is
            // closing; a failure shows one only while the context is current.
            if (_isClosing || (!result.Succeeded && !CurrentActionContext())) return;
            // A plain-text fallback gets its own success message so the user knows the formatting
            // was dropped.
            ShowToast(T("Main_ToastTitle_Send"),
                T(result.Succeeded
                    ? result.WasPlainTextFallback
                        ? "Clipboard_PastedPlainTextFallback"
                        : "Transfers_CopyAgain_Success"
                    : "Transfers_CopyAgain_Failed"));
        }
        catch (Exception ex)
        {
            // An exception from a stale or cancelled action is dropped without telemetry or toast.
            if (!CurrentActionContext()) return;
            Telemetry.CaptureError(
                "Copying one selected Clipboard history item failed.", ex);
            ShowToast(T("Main_ToastTitle_Send"),
                T("Transfers_CopyAgain_Failed"));
        }
    }

    /// <summary>
    /// Accepted contact items lose only their local content and always ask for confirmation.
    /// CanDeleteRow requires the projection owner, the context and the row's presence in the
    /// current collection to agree.
    /// </summary>
    private async void OnTransfersDeleteClipboard(
        object? sender,
        TransferViewModel row)
    {
        if (row.HistorySource is not { } historySource) return;
        var localContentOnly =
            historySource is ClipboardHistorySource.AcceptedContact;
        var context = CaptureTransferContext();
        if (!ClipboardHistoryDeletion.CanDeleteRow(
                _transferProjectionOwner, context, _transferViewModels.Contains(row)))
            return;
        // Cancelled by an account lifecycle change, by the row's own action token, or by an edit
        // to the server URL field.
        using var lifetime = CancellationTokenSource
            .CreateLinkedTokenSource(
                _auth.CaptureAccountLifecycleToken(),
                row.ClipboardHistoryActionToken);
        bool CurrentActionContext() =>
            !_isClosing
            && !lifetime.IsCancellationRequested
            && IsCurrentTransferContext(context);
        // Editing the server address mid-delete cancels the operation. The handler is detached in
        // finally so it cannot outlive this call.
        EventHandler<TextChangingEventArgs> settingsServerChanged = (_, _) =>
            lifetime.Cancel();
        ServerUrlTextBox.TextChanging += settingsServerChanged;
        try
        {
            if (!CurrentActionContext()) return;
            // Arguments in order: the item key, whether to confirm (forced for contact items,
            // otherwise from the stored preference), the confirmation dialog, the per-source
            // delete, the preference persister, the currency check and the token.
            var outcome = await _clipboardHistoryDeletion.DeleteAsync(
                historySource.ActionKey,
                localContentOnly ||
                ClipboardHistoryDeletion.ShouldConfirm(
                    _settingsService.Raw?.ClipboardHistoryDeletePreference,
                    context),
                ShowClipboardDeleteConfirmationAsync,
                async deleteToken => historySource switch
                {
                    // An own event is deleted on the server; an accepted contact item loses only
                    // its local content.
                    ClipboardHistorySource.OwnEvent own =>
                        (await _clipboardSync.DeleteHistoryEventAsync(own.EventId, deleteToken)).Succeeded,
                    ClipboardHistorySource.AcceptedContact contact =>
                        _contactClipboardHistory.DeleteContent(context, contact.Record.Participant,
                            contact.Record, ContactClipboardNowUnixMs(), deleteToken),
                    _ => false
                },
                async () =>
                {
                    // The preference is saved only while the context is current. A save that
                    // completes after the context changed reports false.
                    if (!CurrentActionContext()) return false;
                    var moved =
                        await PersistClipboardDeletePreferenceAsync(lifetime.Token);
                    return moved && CurrentActionContext();
                },
                CurrentActionContext,
                lifetime.Token);
            // Cancelled or stale deletes end silently with no toast and no refresh.
            if (!CurrentActionContext() || lifetime.IsCancellationRequested ||
                outcome == ClipboardHistoryDeleteOutcome.Cancelled)
                return;
            if (outcome == ClipboardHistoryDeleteOutcome.Failed)
            {
                ShowToast(T("Main_ToastTitle_Send"),
                    T("Transfers_Delete_Failed"));
                return;
            }
            // The item is gone but the choice to skip confirmation was not saved, so a notice is
            // recorded and the success toast below changes wording.
            if (outcome == ClipboardHistoryDeleteOutcome.DeletedPreferenceNotSaved)
            {
                Telemetry.CaptureNotice(
                    "Clipboard item was deleted, but the local delete-confirmation choice was not persisted.",
                    "launcher-clipboard",
                    new[] { "clipboard-delete-preference-not-saved" });
            }
            // The contact row is rebuilt locally with HasLocalContent false. A new incoming
            // generation is begun, and when no lifecycle is recorded under the offer id (format
            // "D"), a History-phase default is used.
            if (historySource is ClipboardHistorySource.AcceptedContact accepted)
            {
                _contactClipboardIncomingGeneration.Begin();
                var lifecycle = _contactClipboardLifecycles
                    .GetValueOrDefault(accepted.Record.OfferId.ToString("D")) ??
                    new(ContactClipboardPresentationPhase.History,
                        accepted.Record.Status,
                        accepted.Record.TextKey,
                        false, false, null);
                _contactClipboardIncomingHistoryRows[row.Id] =
                    BuildContactClipboardHistoryRow(
                        accepted.Record with { HasLocalContent = false },
                        null,
                        lifecycle,
                        new Dictionary<Guid, string>());
                // Republished at once so the row reflects the removed content before the refresh
                // completes.
                PublishTransferProjection(context);
            }
            // The message depends on whether only local content was removed, the preference failed
            // to save, or the server delete fully succeeded.
            ShowToast(T("Main_ToastTitle_Send"),
                T(localContentOnly
                    ? "Transfers_DeleteLocalContent_Success"
                    : outcome == ClipboardHistoryDeleteOutcome.DeletedPreferenceNotSaved
                        ? "Transfers_DeleteConfirm_PreferenceFailed"
                        : "Transfers_Delete_Success"));
            // Reloads transfers so server-side deletions disappear from the list.
            await RefreshTransfersAsync();
        }
        catch (Exception ex)
        {
            // Always reported to telemetry, but the toast is skipped once the action is stale or
            // cancelled.
            Telemetry.CaptureError(
                "Deleting one selected Clipboard history item failed.", ex);
            if (CurrentActionContext() && !lifetime.IsCancellationRequested)
            {
                ShowToast(T("Main_ToastTitle_Send"),
                    T("Transfers_Delete_Failed"));
            }
        }
        finally
        {
            ServerUrlTextBox.TextChanging -= settingsServerChanged;
        }
    }
}
