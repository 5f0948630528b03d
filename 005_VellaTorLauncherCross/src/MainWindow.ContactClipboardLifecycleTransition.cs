// Held out of the build: an older sent-offer refresh; nothing calls it (PollContactClipboardSentCoreAsync does this job) and it reads a 'client' with GetOutgoingContactClipboardOffersAsync that exists nowhere.
using System.Net.Http;
using System.Net.Http.Json;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Localization;
using VellaTor.Core.Crypto;
using Avalonia.Media.Imaging;
using System.Runtime.InteropServices;
using Avalonia.Media;
namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Refreshes sent clipboard offers in the background and commits them on the UI thread only
    /// while the lifecycle, sent generation and transfer context are all still current.
    /// </summary>
    private void ScheduleContactClipboardLifecycleTransition(
        TransferOperationContext sourceContext,
        long accountGeneration,
        long sourceGeneration)
    {
        var lifecycle = _contactClipboardLifecycleCancellation;
        bool IsCurrent() =>
            IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration) &&
            _contactClipboardSentGeneration.IsCurrent(sourceGeneration) &&
            IsCurrentTransferContext(sourceContext);
        _ = Task.Run(async () =>
        {
            // This early check avoids a network call for a lifecycle or generation that is already
            // stale. The full context check runs again on the UI thread before committing.
            if (!IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration) ||
                !_contactClipboardSentGeneration.IsCurrent(sourceGeneration))
                return;
            try
            {
                ContactClipboardOfferSelection selection;
                try
                {
                    selection = ContactClipboardOfferSelection.Select(
                        await Task.Run(() => client.GetOutgoingContactClipboardOffersAsync(lifecycle.Token), lifecycle.Token).ConfigureAwait(false));
                }
                catch (OperationCanceledException) when (lifecycle.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception)
                {
                    // A failed fetch becomes an empty selection with no rejected items. The sent
                    // rows are then cleared and the state is reported as loaded.
                    selection = new ContactClipboardOfferSelection([], [], false);
                }
                var now = Loc.NowUnixMs();
                var contactRows = new List<TransferViewModel>(selection.Offers.Count);
                // Row ids are matched case-insensitively, so ids that differ only by case collapse
                // into one offer.
                var contactOffersByRowId = new Dictionary<string, ContactClipboardOfferDto>(StringComparer.OrdinalIgnoreCase);
                foreach (var offer in selection.Offers)
                {
                    // The row window is one day: 24 * 60 * 60 * 1000 = 86,400,000 ms.
                    var projected = ProjectContactClipboardOfferRow(offer, now, 24L * 60L * 60L * 1_000L);
                    contactRows.Add(projected);
                    contactOffersByRowId[projected.Id] = offer;
                }
                Dispatcher.UIThread.Post(() =>
                {
                    if (!IsCurrent()) return;
                    // Sent rows and offers are replaced as a whole rather than merged, so offers
                    // missing from this fetch disappear.
                    _contactClipboardSentRows.Clear();
                    _contactClipboardSentOffers.Clear();
                    foreach (var row in contactRows) _contactClipboardSentRows[row.Id] = row;
                    foreach (var row in contactOffersByRowId) _contactClipboardSentOffers[row.Key] = row.Value;
                    _contactClipboardRowsOwner = sourceContext;
                    // Any rejected (malformed) item marks the sent source as failed even though
                    // the valid rows are still published.
                    _contactClipboardSentState = selection.RejectedItems.Count > 0
                        ? TransferSourceRefreshState.Failed
                        : TransferSourceRefreshState.Loaded;
                    PublishTransferProjection(sourceContext);
                    ReportContactClipboardMalformedOffers(selection, false);
                });
            }
            catch (OperationCanceledException) when (lifecycle.IsCancellationRequested) { }
            catch (Exception ex)
            {
                App.Log($"[ClipboardTransfer] Lifecycle transition failed with {ex.GetType().Name}; pending metadata was retained.");
            }
        }, lifecycle.Token);
    }
}
