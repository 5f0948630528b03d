using System.Net;
using System.Text.Json;
using Avalonia.Controls;
using VellaTor.Core.Localization;
using VellaTor.Core.Queue;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Helpers;
using Avalonia.Layout;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow
    {
        private async Task ReceiveContactBatchParticipantAsync(
            TransferViewModel item,
            ReceivedTransferRecord record)
        {
            var transferContext = RequireTransferContext();
            var fileOperationContext = transferContext.FileOperationContext;
            // Same account, caller and file-operation scope as the current transfer, but with the
            // contact-batch lifecycle token, so ending that lifecycle cancels every participant
            // receive it started.
            var lifecycleContext = new TransferOperationContext(
                transferContext.AccountBoundToken,
                _contactBatchIntermediateLifecycle.Token,
                transferContext.CallerToken,
                fileOperationContext,
                transferContext.Account.GenerationToken);
            var participantCancellation = lifecycleContext.LinkedCancellationTokenSource(_lifetimeCancellation.Token);
            var cancellation = participantCancellation.Token;
            // Participant receives run one at a time. The semaphore is released in the outer
            // finally on every path.
            await _contactBatchReceiveSerial.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                var accountGeneration = lifecycleContext.AccountGeneration;
                var paired = _manualSendView.GetSelectedPairedInboxConversationKey();
                if (paired is null || !IsCurrentTransferContext(lifecycleContext))
                {
                    return;
                }

                var server = NormalizeServerAddress(ServerUrlTextBox.Text);
                var prepared = await _manualTransferE2eClientCache.AcquireAndPrepareAsync(
                    _auth,
                    server,
                    paired,
                    ManualTransferOperationPurpose.Receive,
                    cancellation).ConfigureAwait(false);
                var participantLease = prepared.AcquireParticipantLease();
                // If the context already owns a client lease, this extra lease is dropped at once.
                // Otherwise the context tracks it, so the lease is released together with the
                // context.
                if (lifecycleContext.OwnsClientLease)
                {
                    participantLease.Dispose();
                }
                else
                {
                    lifecycleContext.TrackClientLease(participantLease);
                }

                var participantLifecycle = lifecycleContext.LinkedCancellationTokenSource(participantCancellation.Token);
                cancellation = participantLifecycle.Token;
                var context = new ContactBatchParticipantContext(
                    lifecycleContext,
                    accountGeneration,
                    CaptureContactBatchContacts(),
                    CaptureContactBatchDisplayNames(),
                    cancellation);
                // Checked after the awaited prepare, since the account or session can change while
                // it was pending.
                if (!ContactBatchContextCurrent(lifecycleContext))
                {
                    throw new ManualTransferE2eException("manual_e2e_session_changed");
                }

                var participant = VaultIdentity.DecodeUuid(paired);
                var owner = _auth.ExactIdentity.OwnerIdText;
                var device = _auth.ExactIdentity.DeviceIdText;
                // Any use of the pending participant bearer has to pass both the
                // account-generation gate and the session check. It is cleared in the inner
                // finally, whether the receive succeeds or fails.
                prepared.ReadPendingCollectionParticipantBearer(
                    server,
                    owner,
                    device,
                    participant,
                    cancellation,
                    action => _accountGeneration.TryExecuteIfCurrent(
                        context.AccountGeneration,
                        () => ContactBatchContextCurrent(lifecycleContext)
                            && action()));
                try
                {
                    using var manifestResponse = SendContactBatchHttpAsync(
                        prepared,
                        server,
                        context,
                        () => new HttpRequestMessage(
                            HttpMethod.Get,
                            server.TrimEnd('/') + "/api/transfers/" + Uri.EscapeDataString(ManualTransferEncryption.RequireGuid(record.TransferId).ToString("D")) + "/record-body"),
                        cancellation).GetAwaiter().GetResult();
                    var body = manifestResponse.Content.ReadAsStringAsync(cancellation)
                        .GetAwaiter().GetResult();
                    // 5xx, 408 and 429 are marked transient so callers can retry. Any other
                    // non-success status is a permanent relay rejection.
                    if (!manifestResponse.IsSuccessStatusCode)
                    {
                        throw new ManualTransferE2eException(
                            "manual_e2e_manifest_unavailable",
                            "HTTP " + (int)manifestResponse.StatusCode + ": " + body,
                            IsTransientManifestStatus(manifestResponse.StatusCode),
                            nativeCode: "relay_rejected");
                    }

                    // The stored snapshot is loaded before decryption so the coordinator can merge
                    // this manifest with earlier progress. The snapshot is disposed whether or not
                    // persisting succeeds.
                    var persistedBatch = await _receivedContactBatchStore.GetSnapshotAsync(
                        owner,
                        device,
                        participant,
                        ManualTransferEncryption.RequireGuid(record.TransferId),
                        cancellation).ConfigureAwait(false);
                    var manifest = prepared.DecryptContactBatchManifest(body, record);
                    ReceivedContactBatchRecord batch;
                    try
                    {
                        batch = await _contactBatchReceiveCoordinator.PersistVerifiedAsync(
                            persistedBatch,
                            manifest,
                            recordId => Task.Run(
                                () => prepared.DecryptDurablePayloadClaim(recordId),
                                cancellation),
                            cancellation).ConfigureAwait(false);
                    }
                    finally
                    {
                        persistedBatch?.Dispose();
                    }

                    // Checked again after persisting, since the verified batch must not be
                    // published into a session that changed during the await.
                    if (!ContactBatchContextCurrent(lifecycleContext))
                    {
                        throw new ManualTransferE2eException("manual_e2e_session_changed");
                    }

                    var terminal = batch.HasTerminalChildren;
                    // A batch with terminal children is disposed here, and publication then
                    // touches only batch.Slots and the manifest. Only a non-terminal batch is
                    // handed on for durable persistence.
                    if (terminal)
                    {
                        batch.Dispose();
                    }

                    var created = record.CreatedAtUtc;
                    // Runs only inside the generation-gated commit below, so the history rows and
                    // inbox copies change only when the account still matches.
                    Action publication = () =>
                    {
                        ReconcileContactBatchParent(manifest, batch, context, terminal);
                        foreach (var slot in (terminal
                            ? Array.Empty<ReceivedContactBatchSlot>()
                            : batch.Slots)
                            .OrderBy(value => value.Index))
                        {
                            var (child, index) = ProjectContactBatchReceiveSlot(slot, batch, created);
                            _activeTransfers[child.Id] = child;
                            var existing = _receivedTransfers.FirstOrDefault(value => value.Id == child.Id);
                            if (existing is not null)
                            {
                                existing.SizeBytes = child.SizeBytes;
                                existing.SizeText = child.SizeText;
                                existing.NoteText = child.NoteText;
                                existing.BatchStatus = child.BatchStatus;
                                existing.BatchStatusText = child.BatchStatusText;
                                existing.LocalPath = child.LocalPath;
                                existing.IsPendingReceive = terminal;
                                existing.LocalFileMissing = child.LocalFileMissing;
                            }
                            else
                            {
                                _receivedTransfers.Add(child);
                            }

                            var offer = _incomingContactBatchOffers.Offers.FirstOrDefault(value =>
                                value.Summary.BatchId == batch.Manifest.BatchId);
                            if (slot.Logical is not null && offer is not null)
                            {
                                _incomingContactBatchOffers.RecordResolvedSlot(
                                    offer,
                                    slot.Index,
                                    batch.Manifest.Selection.Items[slot.Index],
                                    slot.Logical);
                            }

                            // Copying to the inbox needs a materialized proof and a file that
                            // exists. A path already inside the inbox is skipped so a file is not
                            // copied onto itself.
                            if (slot.Receipt?.HasMaterializedProof == true
                                && File.Exists(slot.Receipt.LocalPath)
                                && !IsInboxCopy(slot.Receipt.LocalPath))
                            {
                                CopyFileToInbox(slot.Receipt.LocalPath, index, resolveOnCollision: false);
                            }
                        }

                        // Runs once per terminal slot. The "Once" in the cleanup call's name
                        // suggests repeated calls for the same record do nothing.
                        foreach (var slot in terminal ? batch.Slots : Array.Empty<ReceivedContactBatchSlot>())
                        {
                            OfferLocalFileCleanupOnce(record);
                        }

                        RequestTransferSummaryRefresh();
                    };
                    var sqliteCommitted = terminal
                        ? await _accountGeneration.TryExecuteIfCurrentAsync(accountGeneration, publication).ConfigureAwait(false)
                        : await _contactBatchReceiveCoordinator.PersistVerifiedAndPublishIfCurrentAsync(
                            batch,
                            accountGeneration,
                            owner,
                            device,
                            participant,
                            Encryption.ExportPrivateKeyBase64(),
                            _manualTransferQuarantine,
                            publication,
                            cancellation).ConfigureAwait(false);
                    // False means the account generation moved before commit, so nothing was
                    // published. That is treated as a session change.
                    if (!sqliteCommitted)
                    {
                        throw new ManualTransferE2eException("manual_e2e_session_changed");
                    }
                }
                finally
                {
                    prepared.ClearPendingCollectionParticipant(participant);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the receive without a status message.
                return;
            }
            catch (Exception ex)
            {
                if (NetworkErrorHelper.IsNetworkError(ex))
                {
                    _status.Text = Loc.T("Status_NoInternet");
                    EmitConsoleLog("NETWORK", "Contact batch participant receive failed: " + ex.Message);
                }
                else
                {
                    _status.Text = Loc.T("Status_SendError") + ex.Message;
                    EmitConsoleLog("MANUAL", "Contact batch participant receive failed: " + ex.Message);
                }
            }
            finally
            {
                _contactBatchReceiveSerial.Release();
            }
        }

        private static bool IsTransientManifestStatus(HttpStatusCode status) =>
            status is >= HttpStatusCode.InternalServerError
                or HttpStatusCode.RequestTimeout
                or HttpStatusCode.TooManyRequests;

        private (TransferViewModel Child, int Index) ProjectContactBatchReceiveSlot(
            ReceivedContactBatchSlot slot,
            ReceivedContactBatchRecord batch,
            DateTimeOffset created)
        {
            // A slot with no relay transfer id gets a synthetic "contact-child:<batchId>:<index>"
            // id, e.g. batch "b1", slot 2 gives "contact-child:b1:2".
            var row = new TransferViewModel
            {
                Id = batch.Manifest.Slots[slot.Index].TransferId
                    ?? "contact-child:" + batch.Manifest.BatchId + ":" + slot.Index,
                Direction = TransferDirection.Received,
                FileName = batch.Manifest.Selection.Items[slot.Index].FileName,
                CreatedAtUtc = created,
                SizeBytes = slot.Logical?.Length,
                SizeText = slot.Logical is { } logicalProjection
                    ? LauncherHelpers.FormatSize(logicalProjection.Length)
                    : "",
                NoteText = batch.Slots.All(value => value.Logical is not null)
                    ? slot.Logical?.Note
                    : null,
                LocalPath = slot.Receipt?.HasMaterializedProof == true
                    && File.Exists(slot.Receipt.LocalPath)
                    ? slot.Receipt.LocalPath
                    : null,
                LocalFileMissing = slot.Receipt?.Materialized == true
                    && !File.Exists(slot.Receipt.LocalPath),
                BatchStatus = ContactBatchHistoryProjection.Child(batch, slot)
            }.WithLocalizedText(child => child.BatchStatusText =
                ContactBatchHistoryProjection.ChildLabel(batch, slot));
            return (row, slot.Index);
        }

        /// <summary>
        /// Throws if the session changed, and does nothing when no parent row exists. The parent
        /// row keeps no size or note of its own, and its status comes from the children.
        /// </summary>
        private void ReconcileContactBatchParent(
            ManualContactBatchManifest manifest,
            ReceivedContactBatchRecord batch,
            ContactBatchParticipantContext context,
            bool terminal)
        {
            if (!ContactBatchContextCurrent(context.TransferContext))
            {
                throw new ManualTransferE2eException("manual_e2e_session_changed");
            }

            var row = _receivedTransfers.FirstOrDefault(value => value.Id == manifest.BatchId);
            if (row is null)
            {
                return;
            }

            bool hasLocalTampering = batch.Slots.Any(slot =>
                slot.Status == TransferActivityStatus.RecipientScanTamperingDetected);
            row.IsPendingReceive = !terminal;
            row.SizeBytes = null;
            row.SizeText = "";
            row.NoteText = null;
            // A terminal parent status set for the whole batch takes precedence over the status
            // derived from the slots.
            row.BatchStatus = ManualContactBatchStatus.IsTerminalParent(batch.BatchStatus)
                ? batch.BatchStatus
                : batch.Status;
            row.BatchStatusText = ContactBatchHistoryProjection.Headline(batch);
            _activeTransfers[row.Id] = row;
            if (hasLocalTampering)
            {
                _status.Text = BuildTransferSummaryStatus(Loc.T("Status_ReceivedToInbox"));
                OnTransferActivityChanged(TransferState.Completed);
            }
        }

        /// <summary>
        /// MainWindow owns the one encrypted contact collection consumed by
        /// contact batches. Keep this bridge explicit so the child-extraction
        /// view model stays unaware of saved mappings.
        /// </summary>
        private Task<Guid> AddNewContactFromBatchRecipientAsync(
            string participantIdentityKeysJson,
            IReadOnlyDictionary<string, string> batchDisplayNames) =>
            _contactStore.AddNewContactFromParticipantAsync(
                _auth,
                participantIdentityKeysJson,
                CancellationToken.None,
                batchDisplayNames);

        private string? FindSavedContactForBatchParticipant(string participantIdentityKeysJson) =>
            _contactStore.FindForParticipant(participantIdentityKeysJson);

        private void ConsumeBatchRecipientFromManualView(Guid contactId) =>
            _manualSendView.ConsumeBatchRecipient(contactId);

        private void ApplyInitialText(Button sendButton, Button resendButton)
        {
            ApplyTransferFormText();
            ApplyContactResolutionButtonText(sendButton, ClipboardFileSendPolicy.DisabledButtonText);
            ApplyContactResolutionButtonText(resendButton, ClipboardFolderResendPolicy.DisabledButtonText);
        }

        private byte[]? TryBuildClipboardSendPayload()
        {
            // Clipboard-channel mode returns null here, so only file-style clipboard sends build a
            // payload.
            if (ManualSendChannelMode == ManualSendChannelModeType.Clipboard)
            {
                return null;
            }

            var payload = _clipboardCopyService.TryGetClipboardPayload(TransferController.MaxSendBytes);
            if (payload == null)
            {
                _status.Text =
                    ClipboardFileSendPolicy.Evaluate(ManualSendChannelMode, _clipboardCopyService.HadAnyFiles)
                    == ClipboardFileSendPolicy.Action.SkipEmptyClipboard
                        ? Loc.T("Status_ClipboardEmpty")
                        : _clipboardCopyService.HadAnyFiles
                            ? Loc.T("Status_ClipboardTooLarge")
                            : _clipboardCopyService.LastReadFailureMessage ?? Loc.T("Status_ClipboardNoFile");
                return null;
            }

            if (ClipboardFileSendPolicy.RequiresImageFormat(
                    ManualSendChannelMode,
                    ClipboardCopyService.LooksLikeImageFile(payload.FileName)))
            {
                // A rejected payload is cleared before returning so its bytes are not left behind.
                payload.Clear();
                _status.Text = Loc.T("Status_ClipboardNotImage");
                return null;
            }

            var approvedPayload = ClipboardFileSendPolicy.BindForTransport(payload);
            return approvedPayload;
        }

        private IReadOnlyList<ClipboardFileSendItem>? TryBuildClipboardSendItems()
        {
            if (ManualSendChannelMode == ManualSendChannelModeType.Clipboard)
            {
                return null;
            }

            var items = _clipboardCopyService.TryGetManualFileSendItems();
            if (items == null || items.Count == 0)
            {
                _status.Text =
                    ClipboardFileSendPolicy.Evaluate(ManualSendChannelMode, _clipboardCopyService.HadAnyFiles)
                    == ClipboardFileSendPolicy.Action.SkipEmptyClipboard
                        ? Loc.T("Status_ClipboardEmpty")
                        : (_clipboardCopyService.LastReadFailureMessage ?? Loc.T("Status_ClipboardCouldNotRead"));
                return null;
            }

            if (ClipboardFileSendPolicy.RequiresImageFormat(
                    ManualSendChannelMode,
                    items.Any(item => ClipboardCopyService.LooksLikeImageFile(item.FileName))))
            {
                // Every item's payload is cleared when the image check rejects the set, not only
                // the items that failed.
                foreach (var item in items)
                {
                    item.Payload.Clear();
                }

                _status.Text = Loc.T("Status_ClipboardNotImage");
                return null;
            }

            // The countdown is reported per item in clipboard order, starting at index 0.
            int idx = 0;
            foreach (var item in items)
            {
                OnTransferCountdownChanged(idx, item.CountdownText);
                idx++;
                ClipboardFileSendPolicy.BindForTransport(item.Payload);
            }

            return items;
        }

        private void RefreshSendClipboardLabel(bool imageFormat)
        {
            _manualSendView.SetManualFileFormatHint(_clipboardCopyService.HadAnyFiles, imageFormat);
            RefreshSendSummaryUI();
        }

        private void RefreshSendSummaryUI()
        {
            var text = ManualSendChannelMode == ManualSendChannelModeType.Clipboard
                ? Loc.F("ManualSend_ClipboardSummaryFmt",
                    ClipboardCopyService.ShortText(_clipboardCopyService.CachedTextPreview ?? string.Empty, 40))
                : $"{Loc.T("ManualSend_FormatFile")} {_clipboardCopyService.FormatChoiceText(imageAllowed: true)}";
            _manualSendView.SetSendSummaryText(text);
        }

        private void RefreshSendClipboardOverlay()
        {
            _manualSendView.SetClipboardOverlay(
                _clipboardCopyService.OverlaySummaryText ?? Loc.T("Status_ClipboardNoData"),
                _clipboardCopyService.OverlayClipboardMessage
                    ?? (_clipboardCopyService.HasClipboardContent
                        ? Loc.T("Status_ClipboardOverlay_SendReady")
                        : Loc.T("Status_ClipboardOverlay_Empty")));
        }

        private bool EnsureClipboardPayloadWithinTransferLimit(bool showStatus = true)
        {
            if (!_clipboardCopyService.HasClipboardContent)
            {
                if (showStatus)
                {
                    _status.Text = Loc.T("Status_ClipboardEmpty");
                }

                return false;
            }

            if (!_clipboardCopyService.FitsInLimit(TransferController.MaxSendBytes))
            {
                if (showStatus)
                {
                    _status.Text = Loc.T("Status_ClipboardTooLarge");
                }

                return false;
            }

            return true;
        }

        private async Task ShowClipboardPreviewDialogAsync()
        {
            if (!_clipboardCopyService.HasClipboardContent)
            {
                _status.Text = Loc.T("Status_ClipboardEmpty");
                return;
            }

            if (!EnsureClipboardPayloadWithinTransferLimit())
            {
                return;
            }

            var summary = _clipboardCopyService.OverlaySummaryText ?? Loc.T("Status_ClipboardNoData");
            var body = _clipboardCopyService.OverlayInfoText(ClipboardPreviewTextChars, ClipboardPreviewImageChars)
                       ?? Loc.T("Status_ClipboardEmpty");

            var dialog = new Window
            {
                Title = Loc.T("Send_ClipboardPreviewBtn"),
                Width = 440,
                Height = 400,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Content = new Border
                {
                    Padding = new Avalonia.Thickness(16, 14, 16, 14),
                    Child = new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = summary,
                                FontWeight = Avalonia.Media.FontWeight.SemiBold
                            },
                            new ScrollViewer
                            {
                                MaxHeight = 280,
                                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                                Content = new TextBox
                                {
                                    Text = body,
                                    IsReadOnly = true,
                                    AcceptsReturn = true,
                                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                    MinHeight = 160,
                                    FontFamily = new Avalonia.Media.FontFamily(
                                        _themeService.CurrentSkin?.FontFamily ?? "Consolas")
                                }
                            },
                            new Button
                            {
                                Content = "OK",
                                Width = 90,
                                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                            }
                        }
                    }
                }
            };

            // The OK button is the third child of the panel, so the handler depends on the order
            // of the Children list above.
            if (dialog.Content is Border { Child: StackPanel sp })
            {
                ((Button)sp.Children[2]).Click += (_, _) => dialog.Close();
            }

            var owner = this;
            // No dialog is shown for a closing, hidden, inactive or minimized owner, since
            // ShowDialog could fail or leave the dialog ownerless.
            if (_isClosing || owner is not { IsVisible: true, IsActive: true } || owner.WindowState == WindowState.Minimized)
            {
                return;
            }

            // Preflight/show race against backgrounded or minimized windows.
            try
            {
                await dialog.ShowDialog(owner);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
                or ObjectDisposedException)
            {
            }
            finally
            {
                // Close also runs if showing threw, so a half-opened dialog is not left open.
                dialog.Close();
            }
        }

        private void CopyFileToInbox(
            string sourcePath,
            int? batchNumber = null,
            bool resolveOnCollision = true,
            string? canonicalFileName = null)
        {
            try
            {
                var folderName = canonicalFileName ?? Path.GetFileName(sourcePath);
                // Names starting with "[LOG]" (case-insensitive) go to the logs history dir. Every
                // other name goes to files.
                var inboxDir = _tbDataRootService.GetHistoryDir(folderName.StartsWith("[LOG]", StringComparison.OrdinalIgnoreCase) ? "logs" : "files");

                string targetPath;
                if (resolveOnCollision)
                {
                    targetPath = GetUniqueInboxPath(inboxDir, folderName);
                }
                else
                {
                    // Contact-batch children use HTTP transfer IDs as the stable path. Keep
                    // the expected name even if another unrelated file is present so that a
                    // later receive cannot create a batch-skewed process-local copy.
                    targetPath = Path.Combine(inboxDir, folderName);
                }

                if (!IsCurrentFilesDirectory(targetPath))
                {
                    EmitConsoleLog("RECEIVE", $"Skipping stale Files inbox copy: {folderName}");
                    return;
                }

                // Overwrite follows resolveOnCollision. With the stable batch path, an existing
                // file makes File.Copy throw, and the catch only logs it.
                File.Copy(sourcePath, targetPath, resolveOnCollision);
            }
            catch (Exception ex)
            {
                EmitConsoleLog("ERROR", $"Failed to copy file to inbox: {ex.Message}");
            }
        }

        /// <summary>
        /// Files already inside the managed inbox are never deleted here.
        /// </summary>
        private static void SecureArchiveFile(string filePath)
        {
            if (File.Exists(filePath) && !IsInboxCopy(filePath))
            {
                FileHelpers.DeleteSingleFileSecure(filePath, deleteParentDirIfEmpty: false);
            }
        }

        private static bool IsInboxCopy(string path)
        {
            string managedInbox = GetTrayDir();
            // A trailing separator is appended so a sibling directory whose name only starts with
            // the inbox name does not count as inside the inbox.
            return path.StartsWith(managedInbox + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        private static void CleanupExpiredSentFiles()
        {
            try
            {
                if (!Directory.Exists(managedSentDir))
                {
                    return;
                }

                // Files last written before now minus OutgoingRetentionMinutes are deleted. For
                // example, with 60, anything last written over an hour ago goes.
                var expirationTime = DateTime.UtcNow.AddMinutes(-OutgoingRetentionMinutes);
                foreach (var filePath in Directory.GetFiles(managedSentDir))
                {
                    // Each file is handled by its own try, so one locked file does not stop the
                    // rest of the sweep.
                    CleanupExpiredFileIfDue(filePath, expirationTime);
                }
            }
            catch
            {
                // Ignore I/O errors
            }
        }

        private static void CleanupExpiredFileIfDue(string filePath, DateTime expirationTime)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);
                if (fileInfo.LastWriteTimeUtc < expirationTime)
                {
                    FileHelpers.DeleteSingleFileSecure(filePath, deleteParentDirIfEmpty: false);
                }
            }
            catch
            {
                // Ignore I/O errors
            }
        }
    }
}
