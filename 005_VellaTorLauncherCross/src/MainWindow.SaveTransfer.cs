/*
 * Saves an incoming relay transfer to a place the user picks, and stores a folder override through
 * a queued settings save. OnSaveTransferClick runs a fixed order: pick the destination, download
 * into a staging file beside it, hash and validate, record a journal receipt, move the file into
 * place, record the native commit, then ack the relay. If a step fails before the ack, the relay
 * is not acked and its copy stays for a retry. Both methods capture the transfer context before
 * awaiting and check it again afterwards, so results from a stale account context are dropped.
 * TrySaveExplicitFolderOverrideAsync does its work inside the coordinator's queue: it reloads
 * settings, tries a merged save, and falls back to a gated record save.
 */
using System;
using System.Net.Http;
using Avalonia.Controls;
using VellaTor.Core.Localization;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using Avalonia.Platform.Storage;

#pragma warning disable CS0618

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Explicit, user-initiated acceptance of a relay transfer: downloads it
    /// into a user-picked location, verifies it by content, and only then
    /// acks.
    /// </summary>
    private async void OnSaveTransferClick(object? sender, RoutedEventArgs e)
    {
        // The transfer id travels in the button's Tag. A sender that is not such a button, or an
        // id that no longer matches an incoming card, ends the handler with no message.
        if (sender is not Button { Tag: string transferId }) return;
        var item = _incomingTransfers.FirstOrDefault(t => t.TransferId == transferId);
        if (item is null) return;

        // Ask where this file should land.
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        // These are captured before the picker awaits, so every later check compares against the
        // state at click time.
        var providedContext = CaptureTransferContext();
        var providedLifecycle = CaptureFolderE2eLifecycleToken();

        IStorageFile? picked = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = item.FileName,
            Title = Loc.T("Main_Picker_SaveReceivedFile")
        });
        if (picked is null) return;

        // The picked file may have no local path. Staging and File.Move both need one, so that
        // case stops before anything is downloaded.
        var localPath = picked.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(localPath))
        {
            SendStatusText.Text = Loc.TF("Send_Reject_NoLocalPath", picked.Name);
            SendProgressPanel.IsVisible = true;
            ReportReceiveFailure(
                $"Manual Save of '{item.FileName}' could not resolve a local path for the chosen destination, so the file was not downloaded.",
                "manual-save-no-local-path");
            return;
        }

        // For example, "C:\x\a.pdf" gives "C:\x\a.pdf.vellator-pending-<32 hex>.tmp". The random
        // Guid keeps two saves to the same target apart, and the shared directory keeps the final
        // move on one volume.
        var stagingPath = $"{localPath}.vellator-pending-{Guid.NewGuid():N}.tmp";
        // The catch blocks use this flag to decide whether the staging file may still be deleted.
        var committed = false;
        // Whitespace and trailing slashes are trimmed before resolving. An empty box passes "".
        var baseUrl = RelayEndpointResolver.ResolveApiBaseUrl(ServerUrlTextBox.Text?.Trim().TrimEnd('/') ?? "");
        try
        {
            // Item1 supplies tokens, Item2 refreshes them, and Item3 builds an HttpClient with the
            // relay timeout.
            var bearers = CreateManualTransferBearerProviders(baseUrl, providedLifecycle, true);
            Func<Task<string>> tokenProvider = () => bearers.Item1();
            Func<string, HttpClient> httpFactory = token => bearers.Item3(token, RelayRequestTimeout);

            // The body streams only into the staging file, so the chosen destination stays
            // untouched until the bytes verify.
            var download = await Core.Transfers.ManualTransferReceiver.DownloadAsync(
                baseUrl, transferId, tokenProvider, httpFactory,
                async (stream, ct) =>
                {
                    await using var staging = File.Create(stagingPath);
                    await stream.CopyToAsync(staging, ct);
                },
                providedLifecycle,
                refreshAccessTokenAsync: bearers.Item2);
            if (!download.Ok)
            {
                // A partial staging file may exist here and is removed. NoSession picks different
                // text and a failure key, otherwise a key such as "manual-save-http-404".
                TryDeleteReceivedPartial(stagingPath);
                SendStatusText.Text = download.NoSession
                    ? Loc.T("Main_SessionTokenRequired")
                    : Loc.TF("Main_DownloadFailedHttp", (int)download.Status);
                SendProgressPanel.IsVisible = true;
                ReportReceiveFailure(
                    download.NoSession
                        ? $"Manual Save of '{item.FileName}' has no usable session."
                        : $"Manual Save of '{item.FileName}' failed: HTTP {(int)download.Status}.",
                    download.NoSession ? "manual-save-no-session" : $"manual-save-http-{(int)download.Status}");
                return;
            }

            string computedHash;
            long total;
            // The length and hash are taken from the bytes on disk, so the verified content is
            // exactly what gets moved. Convert.ToHexString yields uppercase hex.
            await using (var staged = File.OpenRead(stagingPath))
            {
                total = staged.Length;
                computedHash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(staged));
            }
            // The measured values are checked against the size and hash the incoming card
            // advertised.
            var validation = Core.Transfers.ReceivedTransferValidator.Validate(total, computedHash, item.SizeBytes, item.ContentHash);
            if (!validation.IsValid)
            {
                TryDeleteReceivedPartial(stagingPath);
                SendStatusText.Text = Loc.TF("Main_ReceivedFileFailedVerify", item.FileName);
                SendProgressPanel.IsVisible = true;
                VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail("RECV", "verify", $"{validation.Reason} file={item.FileName} id={transferId} — NOT acked (manual save)");
                ReportReceiveFailure(
                    $"Manually saved bytes for '{item.FileName}' failed verification ({validation.Reason}); NOT acked, so the relay copy survives for a retry.",
                    $"manual-save-verify-{validation.Kind}");
                return;
            }

            // The receipt is written before the move and carries the user-chosen file name, not
            // the sender's.
            var receipt = new ReceivedTransferRecord(
                TransferId: transferId,
                FileName: Path.GetFileName(localPath),
                SenderDeviceName: item.SenderDeviceName,
                SizeBytes: item.SizeBytes,
                ReceivedAtUtc: DateTimeOffset.UtcNow.ToString("O"),
                LocalPath: localPath,
				OwnerAccountId: providedContext.OwnerAccountId,
				OwnerRelay: providedContext.OwnerRelay,
                AckState: ReceivedTransferAckState.LocalCommitted,
                NoteText: item.NoteText,
				RecipientDeviceId: providedContext.DeviceId,
				AccountGeneration: providedContext.AccountGeneration,
				ContentHash: computedHash,
				ManifestHash: null,
				ChunkSize: null,
				ContentHashVerified: true);
			// If the journal write fails, the staging file is deleted, so no unrecorded file
			// reaches the destination.
			bool recorded = TryMutateReceivedReceipt(providedContext, providedLifecycle, () => _receiptJournal.Record(receipt));
			if (!recorded)
			{
				TryDeleteReceivedPartial(stagingPath);
			}
			if (!recorded)
			{
				// A changed account context or a cancelled lifecycle makes this failure stale, so
				// nothing is shown.
				if (!IsCurrentTransferContext(providedContext) || providedLifecycle.IsCancellationRequested)
				{
					return;
				}

				SendStatusText.Text = Loc.TF("Main_ReceivedFileReceiptNotRecorded", item.FileName);
				SendProgressPanel.IsVisible = true;
				ReportReceiveFailure(
					$"Manually saved '{item.FileName}' but the local receipt journal could not be written, so the relay was NOT acked and its copy is left in place.",
					"manual-save-journal-write-failed");
				return;
			}
			// overwrite: true replaces any existing file at the path the user picked.
			File.Move(stagingPath, localPath, overwrite: true);
			// From here on the saved file must survive exceptions; the catch blocks only delete
			// the staging file while this is still false.
			committed = true;

            // The commit is recorded before the ack, so it is in place even if acking fails.
            await GetManualTransferE2eClient().RecordNativeCommitAsync(transferId, localPath, providedLifecycle);

            // A failed ack does not undo the save. The receipt keeps its LocalCommitted state
            // because MarkAcked is skipped.
            var ack = await Core.Transfers.ManualTransferReceiver.AckAsync(
                baseUrl, transferId, tokenProvider, httpFactory,
                providedLifecycle,
                refreshAccessTokenAsync: bearers.Item2);
            if (!ack.Ok)
            {
                ReportReceiveFailure(
                    $"Manually saved '{item.FileName}' but the ack failed: HTTP {(int)ack.Status}. The delivery receipt is recorded as owed and is retried on later polls.",
                    $"manual-save-ack-http-{(int)ack.Status}");
            }
            else if (TryMutateReceivedReceipt(
                providedContext,
                providedLifecycle,
                () => _receiptJournal.MarkAcked(transferId)))
            {
                // Failure entries with the manual-save- prefix are cleared only when the ack and
                // the journal update both succeed.
                ClearReceiveFailures("manual-save-");
            }

            // After an account switch, the UI is left alone. The saved file and its receipt
            // remain.
            if (!IsCurrentTransferContext(providedContext)) return;
            // Drop the incoming card, refresh history, and notify the user.
            _incomingTransfers.Remove(item);
            IncomingEmptyText.IsVisible = _incomingTransfers.Count == 0;
            RetireHandledTransferAttention(transferId);
            NotifyFileReceived(transferId, item.FileName, item.SenderDeviceName);
            await RefreshTransfersAsync();
        }
        catch (OperationCanceledException) when (providedLifecycle.IsCancellationRequested)
        {
            if (!committed)
            {
                TryDeleteReceivedPartial(stagingPath);
            }
        }
        catch (Exception ex)
        {
            // Once the file has been moved, an exception must not delete it, so cleanup depends on
            // committed.
            if (!committed)
            {
                TryDeleteReceivedPartial(stagingPath);
            }

            SendStatusText.Text = Loc.TF("Main_DownloadError", SendFailureText.PlainCause(ex));
            SendProgressPanel.IsVisible = true;
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Fail("RECV", "manual-save", "exception", ex);
            VellaTor.Core.Diagnostics.Telemetry.CaptureError(
                $"Manual Save of '{item.FileName}' threw; the file stays pending on the relay.", ex);
        }
    }

    /// <summary>
    /// Persists a folder override and returns whether the settings write was confirmed. It
    /// refreshes folder views only if the binding and context are still current.
    /// </summary>
    private async Task<bool> TrySaveExplicitFolderOverrideAsync(
        FolderEntry folderOverride,
        string? expectedPreviousBindingPath,
        Func<bool>? bindingCurrent,
		TransferOperationContext? expectedContext)
    {
        // A null bindingCurrent means no binding check. Only an explicit false rejects.
        if (bindingCurrent?.Invoke() == false) return false;
        if (_accountTeardownInProgress ||
			(expectedContext.HasValue && !IsCurrentTransferContext(expectedContext.Value)))
            return false;

        // Entries are normalized in place before the settings record captures them.
        _folders = NormalizeFolderEntries(_folders);

        // The record counts as pristine only when no verified user exists and the email step was
        // skipped.
        bool pristine = string.IsNullOrEmpty(_verifiedUserId)
            ? _settingsService.Raw?.EmailSkipped == true
            : false;
        var record = CaptureSettingsRecord(
            pristine,
            _settingsService.Raw?.BackupNudgeDismissed ?? false);

		// The closure may run after other queued saves, so it checks the context again before and
		// after loading.
		bool confirmed = await _receivedFolderSaveCoordinator.EnqueueVerifiedSave(async () =>
		{
			// With no expected context, the context current when the queued work runs is used.
			var writeContext = expectedContext ?? CaptureTransferContext();
			if (!IsCurrentTransferContext(writeContext)) return false;
            var accountFacts = CurrentSettingsFacts();
            bool loaded = await _settingsService.LoadIntoAsync(
                accountFacts,
                () => bindingCurrent?.Invoke() ?? true);
			if (!IsCurrentTransferContext(writeContext)) return false;
			// The record is captured again after loading so BackupNudgeDismissed reflects the
			// reloaded settings. The pristine flag carries over.
			record = CaptureSettingsRecord(
				record.IsPristine(),
				_settingsService.Raw?.BackupNudgeDismissed ?? false);
            bool merged = false;
            // A merge is tried only after a successful load. If it fails and the binding and
            // context still hold, a gated plain save is used.
            if (loaded)
                merged = await TrySaveMergedFolderSettingsAsync(
                    folderRecord: record,
                    expectedPreviousBindingPath: expectedPreviousBindingPath,
                    bindingCurrent: bindingCurrent,
                    trustRelayCommittedMerge: true,
					expectedContext: writeContext);
            if (merged) return true;
            if (!(bindingCurrent?.Invoke() ?? true) ||
                !IsCurrentTransferContext(writeContext)) return false;
            return await _settingsService.SaveRecordGatedAsync(
                record,
                () => bindingCurrent?.Invoke() ?? true);
        });

        // Views refresh only for a confirmed save whose binding and context are still current.
        if (confirmed && (bindingCurrent?.Invoke() ?? true) &&
			(!expectedContext.HasValue || IsCurrentTransferContext(expectedContext.Value)))
            RefreshFolderViewModels();
        return confirmed;
    }
}
