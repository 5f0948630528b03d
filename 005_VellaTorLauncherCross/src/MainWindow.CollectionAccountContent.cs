using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Members of MainWindow that its pieces call and no piece declares (the single-collection send):
/// the account content a collection send carries into the durable collection store, the store's
/// abandonment and completion steps, and the export root a collection's output is checked out to.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Captures the account content the collection send started under carries: the contact list
    /// and the contact display names as they stand now, serialized. The window state is read
    /// before the first await (the caller starts on the UI thread); a context that is no longer
    /// current captures nothing.
    /// </summary>
    private async Task<TransmittableAccountContent> CaptureTransmittableAccountContentAsync(
        TransferOperationContext context,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsCurrentTransferContext(context))
        {
            return TransmittableAccountContent.None;
        }

        var contacts = _contactStore.Current.Contacts.ToArray();
        var displayNames = new Dictionary<string, string>(_contactDisplayNames, StringComparer.Ordinal);
        return await Task.Run(
            () => new TransmittableAccountContent(
                contacts.Length == 0 ? null : JsonSerializer.SerializeToUtf8Bytes(contacts),
                displayNames.Count == 0 ? null : JsonSerializer.SerializeToUtf8Bytes(displayNames)),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Begins the collection store's account-content transaction with the prepared content: it is
    /// written for the context's owner and committed only while the context is still the current
    /// one, so a sign-out/switch during the write never leaves the old account's contacts in the
    /// new account's slot.
    /// </summary>
    private async Task BeginPreparedAccountContentTransactionAsync(
        TransferOperationContext context,
        TransmittableAccountContent content,
        CancellationToken cancellationToken)
    {
        var committed = await _collectionStore.BeginAccountContentAsync(
            context.TransportIdentity,
            context.AccountGeneration,
            content.ContactsBytes,
            content.DisplayNamesBytes,
            () => IsCurrentTransferContext(context),
            cancellationToken).ConfigureAwait(false);
        if (!committed)
        {
            // The session that started the send is gone; the send must not go on under it.
            throw new OperationCanceledException(cancellationToken);
        }
    }

    /// <summary>
    /// Every file of the collection was sent: the durable record stops naming the local plaintext
    /// paths and the account content the send prepared is deleted, so nothing of it outlives the
    /// send on this device.
    /// </summary>
    private void ExpireLocalPlaintextAfterCompletedSend(
        SingleTransferCollection collection,
        ManualSendTarget destination)
    {
        ArgumentNullException.ThrowIfNull(collection);
        try
        {
            _collectionStore.ExpirePlaintext(collection.CollectionId, _accountGeneration.Capture());
            DiagLog.Step("SEND", $"individual-collection-plaintext-expired count={collection.Count} destination={destination.Kind}");
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // The send itself succeeded; a record that could not be rewritten is pruned later.
            DiagLog.Warn("SEND", $"individual-collection-plaintext-expiry-failed {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Gives a local collection send up: its durable record is released to the checked-out output
    /// under <paramref name="send"/>'s export root, so nothing resumes it and a later check-in
    /// keeps it released.
    /// </summary>
    private async Task AbandonLocalSendAsync((SingleTransferCollection Collection, string ExportRoot) send)
    {
        ArgumentNullException.ThrowIfNull(send.Collection);
        try
        {
            await _collectionStore.ReleaseAsync(
                send.Collection.CollectionId,
                send.ExportRoot,
                CancellationToken.None).ConfigureAwait(false);
            DiagLog.Step("SEND", $"individual-collection-abandoned sent={send.Collection.SentCount}/{send.Collection.Count}");
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            DiagLog.Warn("SEND", $"individual-collection-release-failed {ex.GetType().Name}");
        }
    }

    /// <summary>The data root's history folder of <paramref name="kind"/> ("files", "logs"), where output is checked out to.</summary>
    private string ExportRootFor(string kind)
        => (_tbDataRootService ??= new DataRootService()).GetHistoryDir(kind);
}
