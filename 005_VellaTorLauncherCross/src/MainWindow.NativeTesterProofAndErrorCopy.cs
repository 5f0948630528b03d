/*
 * Handles the action buttons in the folder-detail overlay and builds a proof of the most recent
 * manual send for the native tester. CopyFolderErrorDetailClicked reads an action from the clicked
 * button's Tag and routes it, for the folder open in the overlay, to other overlays, recovery,
 * rebinding, a clipboard copy or a resync. RefreshNativeTesterManualProofAsync gets an identity
 * proof and checks that the stored session and transfer context agree with it. It then hashes the
 * last manual send's file, looks that send up on the relay, fetches the matching sent record and
 * reads the recipient journal. After each await it re-checks that the account refresh is still
 * current, and it returns null on a stale state, a mismatch or any exception.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.DependencyInjection;
using Sentry;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.DesktopUpdate;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using AvaloniaColor = Avalonia.Media.Color;
using AvaloniaHorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using AvaloniaOrientation = Avalonia.Layout.Orientation;
using AvaloniaVerticalAlignment = Avalonia.Layout.VerticalAlignment;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared click handler for every folder-detail action button. The button's Tag decides which
    /// action runs.
    /// </summary>
    private async void CopyFolderErrorDetailClicked(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the sender is an enabled Button, its Tag maps to a known action, and
        // a folder is open in the detail overlay.
        if (sender is not Button button ||
            !TryGetFolderDetailAction(button.Tag, out var action) ||
            !button.IsEnabled ||
            string.IsNullOrWhiteSpace(_folderDetailOpenFolderId))
        {
            return;
        }

        // Copied to a local so that the actions after each await use the folder shown at click
        // time, even if the overlay's field changes meanwhile.
        var folderId = _folderDetailOpenFolderId;
        // May be null. Only the OpenFolder case uses it, and that case silently does nothing when
        // no row matches.
        var folder = _folders.FirstOrDefault(row => row.FolderId == folderId);
        switch (action)
        {
            // Both actions hide the detail overlay before the scope overlay opens, so the two
            // overlays are never shown together.
            case FolderStatusActionId.OpenDevices:
            case FolderStatusActionId.OpenFolderScope:
                FolderDetailOverlay.IsVisible = false;
                await OpenScopeOverlayAsync(folderId, false);
                break;
            case FolderStatusActionId.StopSyncingHere:
                FolderDetailOverlay.IsVisible = false;
                OpenRemoveFolderOverlay(folderId);
                break;
            case FolderStatusActionId.OpenFolder:
                // When the folder row is missing, nothing happens. When the open attempt fails, a
                // telemetry notice with the path is recorded and a toast is shown.
                if (folder is not null && !FolderOpener.TryOpen(folder.LocalPath))
                {
                    Telemetry.CaptureNotice(
                        $"Could not open folder from folder detail: {folder.LocalPath}",
                        "folder-open-ui",
                        "folder-open-failed-folder-detail");
                    ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Folders_OpenFolderFailed"));
                }
                break;
            case FolderStatusActionId.ReviewNameProblems:
                // Scrolls the overlay to the name-problems section. The overlay stays open.
                FolderDetailNameProblemsSection.BringIntoView();
                break;
            case FolderStatusActionId.ReviewLocalChanges:
                // Closes the detail overlay through its own close handler before the local-changes
                // review starts.
                CloseFolderDetailClicked(sender, e);
                await ReviewFolderLocalChangesAsync(folderId);
                break;
            case FolderStatusActionId.ShowConflictCopies:
                ReviewFolderConflictsClicked(sender, e);
                break;
            case FolderStatusActionId.OpenRecovery:
                await OpenRecoverDeletedDialogAsync(folderId);
                // Rebuilds the detail view after the dialog so it shows whatever the recovery
                // changed.
                PopulateFolderDetail(folderId);
                break;
            case FolderStatusActionId.ReselectFolder:
                await RebindFolderToExistingLocalCopyAsync(folderId);
                // Rebuilds the detail view so it shows the new binding after the rebind.
                PopulateFolderDetail(folderId);
                break;
            case FolderStatusActionId.CopyDiagnostics:
                // The clipboard is null when there is no top-level window. The text comes from the
                // folder's view-model diagnosis. The copy runs only when both exist and the text
                // is not blank, otherwise the click has no effect.
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                var diagnosticText = _folderViewModels
                    .FirstOrDefault(row => row.FolderIdValue == folderId)
                    ?.StatusDiagnosis?
                    .TechnicalDetails;
                if (clipboard is not null && !string.IsNullOrWhiteSpace(diagnosticText))
                {
                    await ClipboardCopy.TrySetTextAsync(clipboard, diagnosticText!);
                }
                break;
            case FolderStatusActionId.CheckAgain:
                // A root-binding refusal gets a binding recheck instead of a resync. In both cases
                // the detail view is rebuilt afterwards.
                if (HasRootBindingRefusal(folderId))
                {
                    await RecheckRootBindingAsync(folderId);
                }
                else
                {
                    RequestFolderResync(folderId);
                }
                PopulateFolderDetail(folderId);
                break;
        }
    }

    /// <summary>
    /// Returns null when the identity proof is missing, the session or context does not match it,
    /// the refresh goes stale during an await, or anything throws. Missing manual parts alone do
    /// not make it null.
    /// </summary>
    internal async Task<NativeTesterManualProof?> RefreshNativeTesterManualProofAsync(
        string profilePath,
        string challenge,
        DateTimeOffset processStartedAtUtc,
        string? transferId)
    {
        var identity = await GetNativeTesterIdentityProofAsync(
            challenge,
            profilePath,
            processStartedAtUtc);
        if (identity is null)
        {
            return null;
        }

        var generation = _accountGeneration.Capture();
        var rawEndpoint = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        var session = _auth.ReadAccountSession();
        var context = CaptureTransferContext();
        // Requires an unexpired access token. The context's owner account, relay and device, and
        // the session's device, must all equal the identity proof's values under ordinal
        // comparison.
        if (session is null
            || string.IsNullOrWhiteSpace(session.AccessToken)
            || session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow
            || !string.Equals(context.OwnerAccountId, identity.AccountId, StringComparison.Ordinal)
            || !string.Equals(context.OwnerRelay, identity.Endpoint, StringComparison.Ordinal)
            || !string.Equals(context.DeviceId, identity.DeviceId, StringComparison.Ordinal)
            || !string.Equals(session.DeviceId, identity.DeviceId, StringComparison.Ordinal))
        {
            return null;
        }

        // True only when the captured refresh can still complete and yields a non-null current
        // session. It is called after every await that follows.
        bool IsRefreshStillCurrent() =>
            CanCompleteAuthenticatedAccountRefresh(
                generation,
                rawEndpoint,
                context,
                out var currentSession) &&
            currentSession is not null;

        try
        {
            ManualSendRequest? manualRequest;
            NativeTesterManualOperation? manualOperation = null;
            // The field is read once. The later ReferenceEquals check detects a newer send
            // replacing it while the file was being hashed.
            manualRequest = _lastManualSendRequest;
            // The destination counts only when a target is set and it is a contact or a device.
            var manualDestinationIsCurrent = manualRequest?.Target is
            {
                IsSet: true,
                Kind: ManualSendTargetKind.Contact or ManualSendTargetKind.Device
            };
            if (manualDestinationIsCurrent &&
                NativeTesterIdentityServer.IsValidTransferId(manualRequest!.ClientTransferId))
            {
                // A null result means no operation is built, and the server lookups below are
                // skipped.
                var manualHash = await NativeTesterIdentityService.HashSmallFileAsync(
                    manualRequest.FilePath);
                if (!IsRefreshStillCurrent())
                {
                    return null;
                }
                if (manualHash is not null && ReferenceEquals(manualRequest, _lastManualSendRequest))
                {
                    // The kind is written as "contact" or "device". A receiver device id is sent
                    // only for device targets.
                    manualOperation = new NativeTesterManualOperation(
                        manualRequest.ClientTransferId,
                        manualRequest.FileName,
                        manualHash.Value.ContentHash,
                        manualHash.Value.SizeBytes,
                        manualRequest.Target.IsContact ? "contact" : "device",
                        manualRequest.Target.RecipientUserId,
                        manualRequest.Target.IsContact ? null : manualRequest.Target.ReceiverDeviceId);
                }
            }

            NativeTesterManualLookup? manualLookup = null;
            NativeTesterManualSent? manualSent = null;
            if (manualOperation is not null)
            {
                // One client and one 12-second timeout serve both requests, so the limit covers
                // the lookup and the sent fetch together.
                using var client = NativeTesterIdentityService.CreateClient(session.AccessToken);
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));

                // The client transfer id is escaped into the query string.
                var lookupUri = new Uri(
                    $"{identity.Endpoint}/manual-transfers/lookup?clientTransferId={Uri.EscapeDataString(manualOperation.ClientTransferId)}");
                // The lookup passes the identity's device id. The sent fetch below passes null
                // instead.
                using var lookup = await NativeTesterIdentityService.FetchJsonAsync(
                    client,
                    lookupUri,
                    timeout.Token,
                    identity.DeviceId);
                if (!IsRefreshStillCurrent())
                {
                    return null;
                }
                if (lookup is not null)
                {
                    var lookupRoot = lookup.RootElement;
                    var operationId = NativeTesterIdentityService.OptionalString(lookupRoot, "operationId");
                    var status = NativeTesterIdentityService.OptionalString(lookupRoot, "status");
                    // The lookup is accepted only when the server echoes the same operation id and
                    // reports a status. Otherwise manualLookup stays null.
                    if (string.Equals(operationId, manualOperation.ClientTransferId, StringComparison.Ordinal) &&
                        status is not null)
                    {
                        manualLookup = new NativeTesterManualLookup(
                            true,
                            DateTimeOffset.UtcNow,
                            operationId,
                            status,
                            NativeTesterIdentityService.OptionalString(lookupRoot, "activityId"),
                            NativeTesterIdentityService.OptionalInt64(lookupRoot, "sizeBytes"),
                            NativeTesterIdentityService.OptionalString(lookupRoot, "contentHash"));
                    }
                }
                var activityId = manualLookup?.ActivityId;
                // The sent record is fetched only for a valid activity id from the lookup. When
                // the caller passed a transferId, the activity id must equal it.
                if (activityId is not null &&
                    NativeTesterIdentityServer.IsValidTransferId(activityId) &&
                    (transferId is null ||
                        string.Equals(activityId, transferId, StringComparison.Ordinal)))
                {
                    var sentUri = new Uri(
                        $"{identity.Endpoint}/manual-transfers/sent?ids={Uri.EscapeDataString(activityId)}");
                    using var sent = await NativeTesterIdentityService.FetchJsonAsync(
                        client,
                        sentUri,
                        timeout.Token,
                        null);
                    if (!IsRefreshStillCurrent())
                    {
                        return null;
                    }
                    // Only an array with exactly one row is considered. An empty array or one with
                    // several rows leaves manualSent null.
                    if (sent is not null &&
                        sent.RootElement.ValueKind == JsonValueKind.Array &&
                        sent.RootElement.GetArrayLength() == 1)
                    {
                        var row = sent.RootElement[0];
                        var id = NativeTesterIdentityService.OptionalString(row, "id");
                        var status = NativeTesterIdentityService.OptionalString(row, "status");
                        var sizeBytes = NativeTesterIdentityService.OptionalInt64(row, "sizeBytes");
                        var contentHash = NativeTesterIdentityService.OptionalString(row, "contentHash");
                        var senderDeviceId = NativeTesterIdentityService.OptionalString(row, "senderDeviceId");
                        // The row needs a matching id, a status, a non-negative size and a content
                        // hash, and it must have been sent by this identity's device. A row with
                        // sizeBytes of -1, for example, is rejected.
                        if (string.Equals(id, activityId, StringComparison.Ordinal) &&
                            status is not null &&
                            sizeBytes.HasValue &&
                            sizeBytes.Value >= 0 &&
                            contentHash is not null &&
                            string.Equals(senderDeviceId, identity.DeviceId, StringComparison.Ordinal))
                        {
                            manualSent = new NativeTesterManualSent(
                                true,
                                DateTimeOffset.UtcNow,
                                id,
                                status,
                                sizeBytes.Value,
                                contentHash,
                                NativeTesterIdentityService.OptionalString(row, "downloadedAtUtc"),
                                NativeTesterIdentityService.OptionalString(row, "counterpartUserId"),
                                NativeTesterIdentityService.OptionalString(row, "receiverDeviceId"));
                        }
                    }
                }
            }

            // This check runs on every path, including the one where no manual operation was built
            // and no request was made.
            if (!IsRefreshStillCurrent())
            {
                return null;
            }

            // The journal is read for the captured context and the caller's transferId, which may
            // be null.
            var recipientJournal = await ReadNativeTesterJournalAsync(context, transferId);
            if (!IsRefreshStillCurrent())
            {
                return null;
            }
            // The product is stamped with the current time. Its operation, lookup and sent parts
            // may each be null independently.
            return new NativeTesterManualProof(
                identity,
                new NativeTesterManualProduct(
                    DateTimeOffset.UtcNow,
                    manualOperation,
                    manualLookup,
                    manualSent,
                    recipientJournal));
        }
        catch
        {
            // Any exception, including cancellation when the 12-second timeout fires, turns into a
            // null proof.
            return null;
        }
    }
}
