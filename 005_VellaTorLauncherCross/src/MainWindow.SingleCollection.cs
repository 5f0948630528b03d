using System.Web;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow
    {
        /// <summary>
        /// The one orchestration pass both desktop and cross-platform routes
        /// share: build the wire collection, (on the cross platform) wrap it
        /// in the durable store, send it and reconcile success.
        /// </summary>
        private async Task SubmitSingleCollectionFromViewAsync(
            IReadOnlyList<string> files,
            string target,
            string? note)
        {
            var cancellation = _manualTransferTransactionCancellation?.Token ?? CancellationToken.None;
            var context = RequireTransferContext();
            cancellation.ThrowIfCancellationRequested();
            if (!IsCurrentTransferContext(context))
            {
                throw new OperationCanceledException(cancellation);
            }

            _singleCollectionCancellation = null;
#if DESKTOP_WINDOW_ICONS
            // Desktop has no durable store to resume from: submit in place,
            // keeping the Cancel affordance until the submission settles.
            try
            {
                await SubmitDesktopCollectionAsync(files, target, note).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                if (cancellation.IsCancellationRequested || _isClosing || !IsCurrentTransferContext(context))
                {
                    throw;
                }

                OnSingleCollectionFailed("CollectionCancelled");
            }
            finally
            {
                if (IsCurrentTransferContext(context))
                {
                    _manualSendView.SetManualCollectionCancelRelevant(false);
                }
            }
#else
            var pending = new PendingSingleCollection(
                new VellaTor.Launcher.Cross.Services.SingleTransferCollection(
                    files,
                    target,
                    note),
                context,
                context.FileOperationGeneration,
                _manualSendView.DraftRevision,
                (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'),
                DeliveryReceiptScope());
            _pendingSingleCollection = pending;
            // Once a durable record exists the submission is resumable, so
            // cancellation becomes the intentional giving-up gesture rather
            // than disappearing behind the collection.
            _manualSendView.SetManualCollectionCancelRelevant(true);
            try
            {
                // Awaited on the UI thread: the run and its change callback paint the send view.
                await ContinueSingleCollectionAsync(pending, cancellation);
            }
            catch (OperationCanceledException)
            {
                if (!IsCurrentCollectionContext(pending) || cancellation.IsCancellationRequested)
                {
                    // Cancellation means give up, so release the record here
                    // to match every other abandonment.
                    if (IsCurrentCollectionContext(pending))
                    {
                        await AbandonLocalSendAsync((pending.Collection, ExportRootFor("files"))).ConfigureAwait(false);
                    }
                    throw;
                }

                OnSingleCollectionFailed("CollectionCancelled");
            }
            finally
            {
                // A parked wait/reauth can be interrupted by account
                // sign-out/switch, which just released the record to
                // checked-out output: the continue here must not archive
                // entities reserved by the new account.
                if (IsCurrentCollectionContext(pending))
                {
                    _pendingSingleCollection = null;
                    await _collectionStore
                        .CheckInKeepingStateAsync(
                            pending.Collection.CollectionId,
                            pending.Generation,
                            files,
                            ExportRootFor("files"),
                            CancellationToken.None)
                        .ConfigureAwait(false);
                    // The await above may resume off the UI thread; the view is touched on it.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => _manualSendView.SetManualCollectionCancelRelevant(false));
                }
            }
#endif
        }

        private async Task ContinueSingleCollectionAsync(
            PendingSingleCollection pending,
            CancellationToken cancellation)
        {
            var context = pending.Context;
            var transactionCancellation = cancellation;
            var accountContent = await CaptureTransmittableAccountContentAsync(context, transactionCancellation);
            if (accountContent.ContactsBytes is not null || accountContent.DisplayNamesBytes is not null)
            {
                await BeginPreparedAccountContentTransactionAsync(
                    context,
                    accountContent,
                    transactionCancellation);
            }

            bool IsCurrent() =>
                IsCurrentTransferContext(pending.Context)
                && _accountGeneration.IsCurrent(pending.Generation);

            async Task<VellaTor.Launcher.Cross.Services.FileSendOutcome> sendFileAsync(
                VellaTor.Launcher.Cross.Services.FileSendRequest request,
                CancellationToken ct)
            {
                ct.ThrowIfCancellationRequested();
                if (!IsCurrent())
                {
                    throw new OperationCanceledException(ct);
                }

                if (!_manualSendView.CanSendFileNote(request.NoteText))
                {
                    // Refresh may already have flipped this collection's
                    // note eligibility off. Non-transient: waiters and
                    // durable rescans must not spin on this.
                    throw new SingleCollectionNoteUnsupportedException();
                }

                var outcome = await _fileSendCoordinator.SendAsync(
                    pending.ServerUrl,
                    request.FilePath,
                    request.FileName,
                    request.Target,
                    request.ClientTransferId,
                    _ => { },
                    request.NoteText,
                    null,
                    request.ExpectedContentFingerprint);
                if (!IsCurrent())
                {
                    throw new OperationCanceledException(ct);
                }

                if (outcome.Ok)
                {
                    var transferId = VellaTor.Launcher.Cross.Services.ManualTransferDeliveryReceipt.TryGetTransferId(outcome.SuccessJson);
                    if (transferId is not null)
                    {
                        SentFileLocalStore.Record(transferId, request.FilePath);
                        _outstandingDeliveryReceipts.Track(
                            pending.ReceiptScope,
                            transferId);
                    }
                }

                return outcome;
            }

            // The collection's phase lives in the account-gated history row
            // plus this list; switching to contacts/folders and back redraws
            // it through the normal filter, so the view model's transfers
            // list stays unpolluted.
            var result = await _singleCollectionController.ContinueAsync(
                pending.Collection,
                sendFileAsync,
                changed =>
                {
                    if (!IsCurrent())
                    {
                        return;
                    }

                    _manualSendView.SetSendInProgress(SingleCollectionText(changed, true), false);
                    _singleCollectionStatusRevision = _manualSendView.StatusRevision;
                },
                cancellation);
            if (!IsCurrentCollectionContext(pending)
                || !_singleCollectionController.IsActive
                || !ReferenceEquals(_singleCollectionController.Current, result.Collection))
            {
                throw new OperationCanceledException(cancellation);
            }

            if (result.AllSucceeded)
            {
                ExpireLocalPlaintextAfterCompletedSend(
                    pending.Collection,
                    _manualSendView.SelectedTransferDestination);
                _fileTabController.Clear();
                _manualSendView.ClearFilesAndNote();
                _singleCollectionStatusRevision = 0L;
                FinishSingleCollectionSuccess();
            }
            else
            {
                OnSingleCollectionFailed(FailureCode(result));
            }
        }
    }
}
