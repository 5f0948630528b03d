/*
 * Builds clipboard payloads for manual sends and looks after received and sent files for the main
 * window. The two clipboard builders read from the clipboard copy service and reject an empty
 * clipboard, content that could not be read or is too large, or non-image content where the
 * channel policy requires images. Each rejection writes a localized status message, and rejected
 * image payloads are cleared first. Accepted payloads are bound for transport. Other helpers
 * refresh the send labels and overlay, show a read-only preview dialog only while the window is
 * visible, active and not minimized, copy received files into history "logs" or "files" folders,
 * and securely delete archived or expired sent files.
 */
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
        /// <summary>
        /// Sets the form text first, then gives both buttons their policy's disabled-state text.
        /// </summary>
        private void ApplyInitialText(Button sendButton, Button resendButton)
        {
            ApplyTransferFormText();
            ApplyContactResolutionButtonText(sendButton, ClipboardFileSendPolicy.DisabledButtonText);
            ApplyContactResolutionButtonText(resendButton, ClipboardFolderResendPolicy.DisabledButtonText);
        }

        private byte[]? TryBuildClipboardSendPayload()
        {
            if (ManualSendChannelMode == ManualSendChannelModeType.Clipboard)
            {
                return null;
            }

            // Reading is capped at MaxSendBytes. A null result covers both an unreadable clipboard
            // and one that is too large, and the status chosen below tells these apart.
            var payload = _clipboardCopyService.TryGetClipboardPayload(TransferController.MaxSendBytes);
            if (payload == null)
            {
                // If the policy says to skip an empty clipboard, the status reports it as empty.
                // Otherwise, if the service saw files but returned no payload, the size limit is
                // reported. If no files were seen, the last read failure message is shown, or a
                // generic no-file message when there is none.
                _status.Text =
                    ClipboardFileSendPolicy.Evaluate(ManualSendChannelMode, _clipboardCopyService.HadAnyFiles)
                    == ClipboardFileSendPolicy.Action.SkipEmptyClipboard
                        ? Loc.T("Status_ClipboardEmpty")
                        : _clipboardCopyService.HadAnyFiles
                            ? Loc.T("Status_ClipboardTooLarge")
                            : _clipboardCopyService.LastReadFailureMessage ?? Loc.T("Status_ClipboardNoFile");
                return null;
            }

            // The policy gets whether the file name looks like an image. On rejection the payload
            // is cleared before it is dropped, so its bytes do not stay in memory.
            if (ClipboardFileSendPolicy.RequiresImageFormat(
                    ManualSendChannelMode,
                    ClipboardCopyService.LooksLikeImageFile(payload.FileName)))
            {
                payload.Clear();
                _status.Text = Loc.T("Status_ClipboardNotImage");
                return null;
            }

            // The bytes returned are the bound form produced by the policy, not necessarily the
            // raw payload.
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
            // A null list and an empty list are both treated as nothing to send.
            if (items == null || items.Count == 0)
            {
                _status.Text =
                    ClipboardFileSendPolicy.Evaluate(ManualSendChannelMode, _clipboardCopyService.HadAnyFiles)
                    == ClipboardFileSendPolicy.Action.SkipEmptyClipboard
                        ? Loc.T("Status_ClipboardEmpty")
                        : (_clipboardCopyService.LastReadFailureMessage ?? Loc.T("Status_ClipboardCouldNotRead"));
                return null;
            }

            // The policy is given false if any item's name does not look like an image. For
            // example, two PNGs and one PDF give false, so a single item decides for the whole
            // list.
            if (ClipboardFileSendPolicy.RequiresImageFormat(
                    ManualSendChannelMode,
                    items.All(item => ClipboardCopyService.LooksLikeImageFile(item.FileName))))
            {
                // On rejection every item's payload is cleared, including the ones that were
                // images.
                foreach (var item in items)
                {
                    item.Payload.Clear();
                }

                _status.Text = Loc.T("Status_ClipboardNotImage");
                return null;
            }

            // Each item reports its countdown text under its zero-based position before it is
            // bound, so the first item is 0 and the third is 2.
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
            // In clipboard mode the summary shows the cached text preview shortened to 40
            // characters, or an empty string if there is none. Otherwise it shows the file format
            // label followed by the service's format choice.
            var text = ManualSendChannelMode == ManualSendChannelModeType.Clipboard
                ? Loc.F("ManualSend_ClipboardSummaryFmt",
                    ClipboardCopyService.ShortText(_clipboardCopyService.CachedTextPreview ?? string.Empty, 40))
                : $"{Loc.T("ManualSend_FormatFile")} {_clipboardCopyService.FormatChoiceText(imageAllowed: true)}";
            _manualSendView.SetSendSummaryText(text);
        }

        private void RefreshSendClipboardOverlay()
        {
            // The service's own overlay texts win. When they are null, fallbacks are chosen by
            // whether clipboard content exists.
            _manualSendView.SetClipboardOverlay(
                _clipboardCopyService.OverlaySummaryText ?? Loc.T("Status_ClipboardNoData"),
                _clipboardCopyService.OverlayClipboardMessage
                    ?? (_clipboardCopyService.HasClipboardContent
                        ? Loc.T("Status_ClipboardOverlay_SendReady")
                        : Loc.T("Status_ClipboardOverlay_Empty")));
        }

        /// <summary>
        /// Returns true only when content exists and fits MaxSendBytes. Passing showStatus false
        /// lets callers probe without overwriting the status line.
        /// </summary>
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
            // The body is the service's info text cut to the preview character limits for text and
            // images, falling back to the empty-clipboard message.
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

            // The OK button is located by its position as the third child, index 2. Reordering the
            // children would make this cast fail.
            if (dialog.Content is Border { Child: StackPanel sp })
            {
                ((Button)sp.Children[2]).Click += (_, _) => dialog.Close();
            }

            var owner = this;
            // The dialog is built but never shown if the window is closing, not visible, not
            // active, or minimized.
            if (_isClosing || owner is not { IsVisible: true, IsActive: true } || owner.WindowState == WindowState.Minimized)
            {
                return;
            }

            // Preflight/show race against backgrounded or minimized windows.
            try
            {
                // The listed exceptions from showing the dialog are swallowed. The finally block
                // closes the dialog whether it ended normally or failed.
                await dialog.ShowDialog(owner);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
                or ObjectDisposedException)
            {
            }
            finally
            {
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
                // canonicalFileName overrides the source file name. Names starting with "[LOG]",
                // in any letter case, go to the logs history folder, and all others go to files.
                var folderName = canonicalFileName ?? Path.GetFileName(sourcePath);
                var inboxDir = _tbDataRootService.GetHistoryDir(folderName.StartsWith("[LOG]", StringComparison.OrdinalIgnoreCase) ? "logs" : "files");

                string targetPath;
                if (resolveOnCollision)
                {
                    // Picks a non-colliding path in the inbox, so an existing file with the same
                    // name is never replaced.
                    targetPath = GetUniqueInboxPath(inboxDir, folderName);
                }
                else
                {
                    // Contact-batch children use HTTP transfer IDs as the stable path. Keep
                    // the expected name even if another unrelated file is present so that a
                    // later receive cannot create a batch-skewed process-local copy.
                    targetPath = Path.Combine(inboxDir, folderName);
                }

                // A target outside the current Files directory is logged and skipped, not copied.
                if (!IsCurrentFilesDirectory(targetPath))
                {
                    EmitConsoleLog("RECEIVE", $"Skipping stale Files inbox copy: {folderName}");
                    return;
                }

                // The overwrite flag equals resolveOnCollision. On the fixed-name path overwrite
                // is false, so an existing file makes File.Copy throw an IOException, which is
                // logged below.
                File.Copy(sourcePath, targetPath, resolveOnCollision);
            }
            catch (Exception ex)
            {
                // Every failure is logged and swallowed, so a failed inbox copy never interrupts
                // the caller.
                EmitConsoleLog("ERROR", $"Failed to copy file to inbox: {ex.Message}");
            }
        }

        private static void SecureArchiveFile(string filePath)
        {
            // Only files outside the managed tray folder are securely deleted. Inbox copies are
            // left in place.
            if (File.Exists(filePath) && !IsInboxCopy(filePath))
            {
                FileHelpers.DeleteSingleFileSecure(filePath, deleteParentDirIfEmpty: false);
            }
        }

        private static bool IsInboxCopy(string path)
        {
            string managedInbox = GetTrayDir();
            // The appended separator stops a sibling folder that shares the prefix, such as a
            // "tray2" next to "tray", from matching. The comparison is ordinal and case-sensitive.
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

                // For example, with a 60-minute retention at 12:00 UTC the cutoff is 11:00, and
                // files last written before then are deleted.
                var expirationTime = DateTime.UtcNow.AddMinutes(-OutgoingRetentionMinutes);
                foreach (var filePath in Directory.GetFiles(managedSentDir))
                {
                    // Each file is handled in its own try block, so one file that cannot be
                    // deleted does not stop the rest.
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
                // The comparison is strict, so a file written exactly at the cutoff is kept until
                // the next pass.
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
