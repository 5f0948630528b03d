using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

internal sealed partial class ContactBatchPollingService : IDisposable
{
    private readonly Func<CancellationToken, Task<ContactBatchReceiveSession?>> _capture;
    private readonly Func<TransferOperationContext, IReadOnlyList<ContactBatchIncoming>, Task> _offers;
    private readonly Func<TransferOperationContext, ReceivedContactBatchRecord, Task> _outcome;
    private readonly ReceivedTransferStore _items;
    private readonly ReceivedContactBatchStore _batches;
    private readonly CancellationTokenSource _stop = new();
    // One sweep at a time.
    private readonly SemaphoreSlim _pollGate = new(1, 1);
    private readonly HashSet<string> _failureEpisodes = new(StringComparer.Ordinal);
    // Transport strikes are counted once per account poll: repeated reports
    // within the same poll do not add strikes, so an episode opens only after
    // three polls have reported the same code.
    private readonly Dictionary<string, (int Count, long Poll)> _transportStrikes = new(StringComparer.Ordinal);
    // How many consecutive receiver-busy statuses a batch has been refused,
    // and when it may next be confirmed with the server.
    private readonly Dictionary<string, int> _busyStrikes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _historyNextCheck = new(StringComparer.Ordinal);
    // Account-state refusals only leave a breadcrumb when the host reports
    // that state's episode as already open.
    internal Func<TransferOperationContext?, string, bool> ManualPollEpisodeOpen { get; set; }
        = (_, _) => false;
    private long _pollNumber;
    private TransferOperationContext? _snapshotContext;
    private IReadOnlyList<ContactBatchIncoming> _snapshot = Array.Empty<ContactBatchIncoming>();
    private string? _historyCursor;
    // Bounds the history reconciliation's per-call work: it asks for a page
    // of history, not an account-wide sweep of every retained record.
    internal const int HistoryBatchLimit = 4;
    // Injectable so the failure class and its suppression are observable
    // without process-global telemetry. The default is the neutral notice path.
    internal Action<string, string, string[]?> NoticeSink { get; set; }
        = VellaTor.Core.Diagnostics.Telemetry.CaptureNotice;
    // Reports coalesce: the first report of a distinct code stays visible;
    // repeats of that code are suppressed.
    internal const int TransportNoticeThreshold = 3;
    private readonly Task _loop;

    internal ContactBatchPollingService(
        Func<CancellationToken, Task<ContactBatchReceiveSession?>> capture,
        Func<TransferOperationContext, IReadOnlyList<ContactBatchIncoming>, Task> offers,
        Func<TransferOperationContext, ReceivedContactBatchRecord, Task> outcome,
        ReceivedTransferStore? items = null,
        ReceivedContactBatchStore? batches = null,
        bool startLoop = true,
        bool? enabled = null)
    {
        // enabled is the window's name for startLoop; when given it decides.
        startLoop = enabled ?? startLoop;
        _capture = capture; _offers = offers; _outcome = outcome;
        _items = items ?? new ReceivedTransferStore();
        _batches = batches ?? new ReceivedContactBatchStore();
        // When startLoop is false no background polling happens, and only explicit calls do work.
        _loop = startLoop ? Task.Run(LoopAsync) : Task.CompletedTask;
    }

    public void Dispose()
    {
        _stop.Cancel();
        // The token source is disposed only after the loop task finishes. This keeps the loop from
        // observing a disposed token while it is still awaiting.
        _loop.ContinueWith(
            _ => _stop.Dispose(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private async Task LoopAsync()
    {
        try
        {
            // The first poll waits 6 seconds after start, and later polls run on 30-second ticks.
            // Because each poll is awaited before the next tick wait, polls from this loop never
            // overlap.
            await Task.Delay(TimeSpan.FromSeconds(6), _stop.Token).ConfigureAwait(false);
            using var ticks = new PeriodicTimer(TimeSpan.FromSeconds(30));
            while (true)
            {
                // Cancellation caused by stopping ends the loop. Other failures are classified
                // below, and the loop keeps ticking either way.
                try { await PollOnceAsync(_stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
                // Any other cancellation skips this poll without a notice.
                catch (OperationCanceledException) { }
                // 404 and 503 are recognized conditions; no notice is raised.
                catch (ManualTransferE2eHttpException e) when (
                    e.Status is HttpStatusCode.NotFound or HttpStatusCode.ServiceUnavailable) { }
                catch (Exception err)
                {
                    Report(
                        "contact-batch-poll-retry-pending",
                        err,
                        transport: true,
                        cause: DescribeCause(err));
                }
                // The wait ends with a cancellation exception when stopping, which the outer catch
                // absorbs. A false result also ends the loop.
                if (!await ticks.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false)) { return; }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }

    // Revisits one page of this account's own batch records, skipping those
    // whose next check is not yet due.
    private async Task ReconcileHistoryAsync(ContactBatchReceiveSession session, CancellationToken ct)
    {
        var (journals, nextCursor) = _batches.ForOwnerPage(session.Context, _historyCursor, HistoryBatchLimit);
        // The cursor advances before the page is processed. A page abandoned midway because the
        // account changed is not revisited until the cursor wraps round to it.
        _historyCursor = nextCursor;
        foreach (var journal in journals)
        {
            // The account is rechecked before each record, so no reconcile runs against an account
            // that has been switched away from.
            if (!await session.Current(ct).ConfigureAwait(false)) { return; }
            var id = journal.Manifest.BatchId;
            // Batches with no recorded time are always due. A failed reconcile leaves the previous
            // time unchanged.
            if (_historyNextCheck.TryGetValue(id, out var due) && due > DateTimeOffset.UtcNow) { continue; }
            var result = await ContactBatchReceiver.ReconcileKnownAsync(
                session.Client, session.Control, id,
                session.Context, _items, _batches,
                ct, session.Current, session.Mutate,
                record => _outcome(session.Context, record), false).ConfigureAwait(false);
            if (result.Error is null && result.Receipt is { } receipt)
            {
                // A successful reconcile resets the busy count, so refusals must be consecutive to
                // reach the threshold.
                _busyStrikes.Remove(id);
                var settled = ManualContactBatchStatus.IsTerminalParent(receipt.Manifest.Status)
                    || receipt.Manifest.Slots.All(slot => ContactBatchReceiver.IsTerminal(slot.State));
                // A settled batch, meaning a terminal parent status or every slot terminal, waits
                // 5 minutes. An unsettled one gets zero delay and is due again on its next page
                // visit.
                _historyNextCheck[id] = DateTimeOffset.UtcNow.AddMinutes(settled ? 5 : 0);
                continue;
            }
            NoteStatusFailure(id, result.Error);
        }
    }

    private static bool IsPollFailure(Exception error) =>
        error is ManualTransferE2eException or ManualTransferE2eHttpException or
            HttpRequestException or IOException or InvalidDataException or
            JsonException or CryptographicException or OperationCanceledException;

    // Once the caller's action is cancelled or the account has moved, nothing
    // is retried.
    internal async Task ReviewAsync(TransferOperationContext expected, Func<bool> current,
        Func<Task> review, Action retry, CancellationToken ct)
    {
        try
        {
            // The check runs both before and after the review, so nothing proceeds once the
            // caller's action is cancelled or the account has moved.
            if (ct.IsCancellationRequested || !current()) { return; }
            await review();
            if (ct.IsCancellationRequested || !current()) { return; }
            // A retry is requested only when the targeted poll returns true and the context is
            // still current afterwards.
            if (await PollOnceAsync(ct, expected) && !ct.IsCancellationRequested && current()) { retry(); }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested || !current()) { }
        catch (Exception error)
        {
            Telemetry.CaptureError("Contact batch security review failed.", error);
            // A failed review still retries, but only under the same cancellation and currency
            // conditions.
            if (!ct.IsCancellationRequested && current()) { retry(); }
        }
    }

    internal async Task<ContactBatchReceiveResult> AcceptAsync(
        TransferOperationContext expected,
        string batchId,
        CancellationToken ct)
    {
        var session = await _capture(ct).ConfigureAwait(false);
        // A missing session and a session from another account produce the same
        // account_context_changed result.
        if (session is null || !session.Context.Matches(expected)
            || !await session.Current(ct).ConfigureAwait(false)) { return new(null, "account_context_changed"); }
        var manifest = await session.Client.GetManifestAsync(session.Control, batchId, ct).ConfigureAwait(false);
        // The account is checked again after the manifest fetch, because the switch may have
        // happened during that await.
        if (!await session.Current(ct).ConfigureAwait(false)) { return new(null, "account_context_changed"); }
        // Fail before receiving anything if the route returned another
        // batch's manifest.
        if (!string.Equals(manifest.BatchId, batchId, StringComparison.Ordinal))
        { return new(null, "manual_e2e_batch_membership_invalid"); }
        var sender = session.SenderLabel(manifest.Selection.SenderAccount);
        return await Receive(session, manifest, sender, true, ct).ConfigureAwait(false);
    }

    internal async Task<bool> DeclineAsync(
        TransferOperationContext expected,
        string batchId,
        CancellationToken ct)
    {
        var session = await _capture(ct).ConfigureAwait(false);
        if (session is null || !session.Context.Matches(expected)
            || !await session.Current(ct).ConfigureAwait(false)) { return false; }
        // The response body is not inspected. A true result means only that the request completed
        // without throwing.
        await ContactBatchReceiver.RequestJsonAsync<JsonElement>(
            session.Control, session.Client.BaseUrl, HttpMethod.Post,
            $"/{Uri.EscapeDataString(batchId)}/decline", null, ct).ConfigureAwait(false);
        return true;
    }

    private async Task<ContactBatchReceiveResult> Receive(
        ContactBatchReceiveSession session,
        ManualContactBatchManifest manifest,
        string sender,
        bool accept,
        CancellationToken ct)
    {
        IDisposable? operation = null;
        // The verified operation hands back a disposable through ref. The using block disposes it
        // after the receive completes, and it tolerates null.
        var transfer = session.Client.CreateVerifiedOperation(out operation);
        using (operation)
        {
            return await ContactBatchReceiver.ReceiveAsync(
                transfer, session.Control, manifest, session.ReceivedRoot, session.Context, _items, _batches,
                ct, session.Current, session.Mutate, sender, accept,
                record => _outcome(session.Context, record)).ConfigureAwait(false);
        }
    }

    // Lets the poll and offer episodes report themselves again; status and
    // delivery codes keep their episodes.
    private void ClearPollEpisodes()
    {
        // Clearing both the episode and the strike count lets these two codes notify again. The
        // next failure restarts at one strike.
        foreach (var code in new[] { "contact-batch-poll-retry-pending", "contact-batch-offer-retry-pending" })
        {
            _failureEpisodes.Remove(code);
            _transportStrikes.Remove(code);
        }
    }

    // A cause in the notice, never a bare "retry pending" the operator cannot
    // act on.
    internal static string DescribeCause(Exception? error) => error switch
    {
        ManualTransferE2eException e => $"e2e_{e.Code}",
        ManualTransferE2eHttpException e => $"http_{(int)e.Status}",
        not null => error.GetType().Name,
        _ => "unspecified",
    };

    /// <summary>
    /// 5xx responses, 408 and 429 count as transport failures, along with network, IO and
    /// cancellation errors. Other HTTP statuses notify without strikes.
    /// </summary>
    internal static bool IsTransportFailure(Exception? error) =>
        error is HttpRequestException or IOException or OperationCanceledException
        || error is ManualTransferE2eHttpException h
            && ((int)h.Status >= 500
                || h.Status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests);

    /// <summary>
    /// Both causes count as expected transient states rather than failures of the batch itself.
    /// </summary>
    internal static bool IsExpectedBatchBusy(string? cause) =>
        cause is "batch_receiver_busy" or "account_context_changed";

    // Sign-in, local key recovery and own-device approval refusals are
    // account state rather than poll failures.
    internal static bool IsAccountStateRefusal(Exception? error) =>
        error is ManualTransferE2eException e
        && (e.Code == "manual_e2e_sign_in_required"
            || ManualTransferE2eRefusal.NeedsLocalKeyRecovery(e.Code)
            || ManualTransferE2eRefusal.NeedsOwnDeviceApproval(e.Code, e.AccountScoped));

    internal void NoteStatusFailure(string batchId, string? error)
    {
        if (IsExpectedBatchBusy(error))
        {
            // Only the busy and account-changed causes accumulate strikes per batch. Any other
            // status error reports on its first occurrence.
            _busyStrikes[batchId] = _busyStrikes.TryGetValue(batchId, out var n) ? n + 1 : 1;
            // The third consecutive busy refusal of a batch is reported, and so is every one after
            // it. The notice still shows once because the episode set dedupes the code.
            if (_busyStrikes[batchId] < TransportNoticeThreshold) { return; }
        }
        Report("contact-batch-status-retry-pending", null, true, error);
    }

    internal void Report(
        string code,
        Exception? error = null,
        bool transport = true,
        string? cause = null)
    {
        cause ??= DescribeCause(error);
        // An account-state refusal is suppressed only when the host says its fingerprinted episode
        // is already open. Otherwise it continues to the transport and notice checks like any
        // other failure.
        if (IsAccountStateRefusal(error)
            && error is ManualTransferE2eException refusal
            && ManualPollEpisodeOpen(_snapshotContext,
                ManualTransferE2eRefusal.FingerprintCode(refusal.Code)))
        {
            VellaTor.Core.Diagnostics.Telemetry.AddBreadcrumb(
                "Contact batch poll waiting on account state; cause=" + cause,
                "launcher-transfers");
            return;
        }
        // When transport is false, or the error is null, the strike counting is skipped entirely.
        // A status report passes a null error, so it reaches the episode set directly.
        if (transport && IsTransportFailure(error))
        {
            (int Count, long Poll) strike = _transportStrikes.TryGetValue(code, out var s) ? s : (0, -1L);
            // A strike is added only when the stored poll number differs from the current one. So
            // three reports of one code in a single poll leave Count at 1, while reports in polls
            // 7, 8 and 9 reach 3.
            if (strike.Poll != _pollNumber) { strike = (strike.Item1 + 1, _pollNumber); }
            _transportStrikes[code] = strike;
            // Below the threshold the failure is silent. On the third distinct poll it falls
            // through to the episode check, and later polls keep counting past 3 without
            // resetting.
            if (strike.Item1 < TransportNoticeThreshold) { return; }
        }
        // HashSet.Add returns false for a code already present, so each code raises at most one
        // notice until ClearPollEpisodes removes it. Status and delivery codes are never removed
        // here.
        if (_failureEpisodes.Add(code))
            NoticeSink("A contact batch needs retry or attention; its original identity and local files were retained. cause=" + cause,
                "launcher-transfers", [code, cause]);
    }
}
