/*
 * Runs the client side of cross-device sync checks against the account's server. A participation
 * timer polls /sync-check/pending and posts this device's folder state for each round, while an
 * automatic timer starts a shallow round, waits, and polls it once. PollAsync turns the server's
 * per-device reports into a verdict and publishes at most one diagnostic outcome per round id.
 * Every network step depends on an account binding: ResumeAccountWork captures a generation for
 * the signed-in principal and creates a cancellation source, and SuspendAccountWork cancels it.
 * Requests re-check the principal, generation and server URL around each await. No request runs
 * until ResumeAccountWork has succeeded, because ResolveAccountContext returns null without a
 * bound, uncancelled source.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Cross-device sync-status client. Two roles share one transport: an initiator creates a
/// round and polls for the verdict, while participating clients poll for pending rounds and
/// report their local folder state (the launcher's reporting runs on its existing heartbeat
/// for fresh clients, with a thin timer of its own for long-lived sessions).
/// </summary>
public sealed partial class SyncCheckService
{
    /// <summary>
    /// Supplies the server URL, the session owner used as principal id, the relay tokens and the
    /// device id sent in headers.
    /// </summary>
    private readonly AuthTokenService _auth;
    private readonly System.Action<string>? _log;
    /// <summary>
    /// Folder ids that already raised a divergence notice under the current binding. Resume and
    /// suspend both clear it, so each folder raises at most one notice per binding.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _capturedDivergence =
        new(System.StringComparer.Ordinal);
    /// <summary>
    /// Same once-per-binding bookkeeping as above, but for comparison-format notices.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _capturedComparisonFormats =
        new(System.StringComparer.Ordinal);

    /// <summary>
    /// Receives (message, category, fingerprint) for each verdict notice. It defaults to the
    /// telemetry notice capture and can be replaced internally.
    /// </summary>
    internal System.Action<string, string, string> VerdictNoticeSink { get; set; } =
        (message, category, fingerprint) => VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            message, category, fingerprint);

    /// <summary>
    /// Besides driving polls, a non-null value makes BindAccountGeneration throw.
    /// </summary>
    private System.Threading.Timer? _participationTimer;
    private System.Threading.Timer? _automaticTimer;
    /// <summary>
    /// CaptureVerdictTelemetry only acts for a handle reference-equal to this one. Every resume and
    /// suspend resets it to null, so a handle from an earlier binding never matches.
    /// </summary>
    private SyncCheckRoundHandle? _telemetryHandle;
    /// <summary>
    /// Round ids whose outcome was already published, guarded by its own lock in
    /// TryMarkOutcomePublished.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _publishedOutcomeRounds =
        new(System.StringComparer.Ordinal);
    /// <summary>
    /// Cancellation source for the bound account. It is null while suspended, and cancelling it
    /// aborts every linked request in flight.
    /// </summary>
    private System.Threading.CancellationTokenSource? _accountWorkCancellation;
    /// <summary>
    /// Guards the cancellation source, the bound snapshot, the telemetry handle and both notice
    /// sets, so a rebind swaps them together.
    /// </summary>
    private readonly object _accountCancellationGate = new();
    private AccountGenerationGate _accountGeneration = new();
    private AccountGenerationSnapshot? _boundAccount;
    /// <summary>
    /// A 0/1 flag set with Interlocked, so a timer tick that arrives while a poll is still running
    /// returns at once.
    /// </summary>
    private int _participating;
    /// <summary>
    /// Called once per report to get this device's folder states. When it is null, reports carry an
    /// empty folder list.
    /// </summary>
    public System.Func<System.Collections.Generic.IReadOnlyList<SyncCheckFolderInput>>? FolderSnapshotProvider { get; set; }

    public SyncCheckService(AuthTokenService auth, System.Action<string>? log = null)
    {
        _auth = auth;
        _log = log;
    }

    /// <summary>
    /// Must run before StartParticipation, because once the timer exists, swapping the gate would
    /// strand snapshots captured from the old one.
    /// </summary>
    internal void BindAccountGeneration(AccountGenerationGate accountGeneration)
    {
        if (_participationTimer is not null)
        {
            throw new System.InvalidOperationException(
                "Account generation must be bound before participation starts.");
        }
        _accountGeneration = accountGeneration;
    }

    /// <summary>
    /// Returns false when there is no session principal or it differs from the expected one. Both
    /// sides are trimmed and whitespace becomes null, so " abc " matches "abc".
    /// </summary>
    public bool ResumeAccountWork(string? expectedPrincipalId)
    {
        var principalId = NormalizePrincipal(_auth.ReadAccountSession()?.OwnerUserId);
        if (principalId is null
            || !System.StringComparer.Ordinal.Equals(principalId, NormalizePrincipal(expectedPrincipalId)))
        {
            return false;
        }
        var generation = _accountGeneration.Capture(principalId);
        System.Threading.CancellationTokenSource? previous;
        lock (_accountCancellationGate)
        {
            // Rebinding to the same generation while a live source exists is a no-op. This keeps
            // in-flight work and the notice sets intact.
            if (_accountWorkCancellation is not null
                && _boundAccount is { } existing
                && existing == generation)
            {
                return true;
            }
            // The old source is swapped out under the lock and cancelled only after the lock is
            // released, so callbacks on its token run without the gate held.
            previous = _accountWorkCancellation;
            _accountWorkCancellation = new System.Threading.CancellationTokenSource();
            _boundAccount = generation;
            _telemetryHandle = null;
            _capturedDivergence.Clear();
            _capturedComparisonFormats.Clear();
        }
        previous?.Cancel();
        previous?.Dispose();
        return true;
    }

    /// <summary>
    /// Leaves no bound account, so ResolveAccountContext and TryCreateAccountLinkedTokenSource
    /// return null until ResumeAccountWork succeeds again.
    /// </summary>
    public void SuspendAccountWork()
    {
        System.Threading.CancellationTokenSource? previous;
        lock (_accountCancellationGate)
        {
            previous = _accountWorkCancellation;
            _accountWorkCancellation = null;
            _boundAccount = null;
            _telemetryHandle = null;
            _capturedDivergence.Clear();
            _capturedComparisonFormats.Clear();
        }
        previous?.Cancel();
        previous?.Dispose();
    }

    // --- Participation ---

    /// <summary>Starts answering other devices' sync rounds (bounded bearer calls).</summary>
    public void StartParticipation(System.TimeSpan? interval = null)
    {
        // A second start is a no-op. The interval (default 20 s) is both due time and period, so
        // the first poll happens one interval after starting.
        if (_participationTimer is not null) return;
        var i = interval ?? System.TimeSpan.FromSeconds(20);
        // The returned task is discarded; AnswerPendingRoundsAsync catches its own exceptions.
        _participationTimer = new System.Threading.Timer(
            _ => _ = AnswerPendingRoundsAsync(), null, i, i);
    }

    public void StopParticipation()
    {
        _participationTimer?.Dispose();
        _participationTimer = null;
        // Also drops the account binding, so restarting participation needs another
        // ResumeAccountWork.
        SuspendAccountWork();
    }

    public void StartAutomaticRounds(System.TimeSpan? interval = null)
    {
        if (_automaticTimer is not null) return;
        // Default period is 12 hours, again with the first run one period after starting.
        var i = interval ?? System.TimeSpan.FromHours(12);
        _automaticTimer = new System.Threading.Timer(
            _ => _ = RunAutomaticRoundAsync(), null, i, i);
    }

    public void StopAutomaticRounds()
    {
        _automaticTimer?.Dispose();
        _automaticTimer = null;
    }

    /// <summary>
    /// Returns false when there is no bound context, on a non-success status, on timeout or account
    /// cancellation, and on any other error. Only cancellation of the caller's own token
    /// propagates.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> SetDiagnosticConsentAsync(
        bool granted, System.Threading.CancellationToken ct = default)
    {
        var context = ResolveAccountContext();
        if (context is null) return false;
        using var linked = TryCreateAccountLinkedTokenSource(context, ct);
        if (linked is null) return false;
        using var client = BuildClient(context.Token);
        try
        {
            using var response = await client.PostAsJsonAsync(
                $"{context.ServerUrl}/diagnostics/consent",
                new
                {
                    scope = "outcome-diagnostics-v1",
                    granted,
                    capabilities = new[] { "auto-sync-check-v1", "outcome-diagnostics-v1" }
                },
                linked.Token);
            return response.IsSuccessStatusCode;
        }
        catch (System.OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The filter separates the caller's cancellation from the account source or client
            // timeout, which the next handler turns into false.
            throw;
        }
        catch (System.OperationCanceledException)
        {
            _log?.Invoke("[sync-check] diagnostic consent update timed out or was cancelled.");
            return false;
        }
        catch (System.Exception ex)
        {
            _log?.Invoke("[sync-check] diagnostic consent update failed: " + ex.Message);
            return false;
        }
    }

    private async System.Threading.Tasks.Task RunAutomaticRoundAsync()
    {
        try
        {
            // One two-minute budget covers starting the round, the wait and the poll.
            using var cts = new System.Threading.CancellationTokenSource(System.TimeSpan.FromMinutes(2));
            // A null handle means no round was started, so nothing is polled.
            var handle = await StartRoundAsync(deep: false, cts.Token, "diagnostic-auto").ConfigureAwait(false);
            if (handle is null) return;
            // The automatic path polls only once after this 5-second wait. Its verdict reflects
            // whatever devices had reported by then.
            await System.Threading.Tasks.Task.Delay(
                System.TimeSpan.FromSeconds(5), cts.Token).ConfigureAwait(false);
            await PollAsync(handle, cts.Token).ConfigureAwait(false);
        }
        catch (System.OperationCanceledException)
        {
            // Scheduled diagnostics are best-effort and never interrupt startup or sync.
        }
        catch (System.Exception ex)
        {
            _log?.Invoke("[sync-check] automatic round skipped: " + ex.Message);
        }
    }

    private async System.Threading.Tasks.Task AnswerPendingRoundsAsync()
    {
        // Exchange returns the previous value, so 1 means another poll holds the flag.
        if (System.Threading.Interlocked.Exchange(ref _participating, 1) == 1) return;
        try
        {
            var context = ResolveAccountContext();
            if (context is null) return;
            using var client = BuildClient(context.Token);
            // Each poll is capped at 15 seconds and is also linked to the account source, so
            // suspending aborts it.
            using var timeout = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(15));
            using var cts = TryCreateAccountLinkedTokenSource(context, timeout.Token);
            if (cts is null) return;
            using var resp = await client.GetAsync(
                $"{context.ServerUrl}/sync-check/pending", cts.Token);
            // The account or server may have changed while awaiting, so results from a stale
            // binding are dropped.
            if (!IsCurrent(context)) return;
            if (!resp.IsSuccessStatusCode) return;

            var payload = await resp.Content.ReadFromJsonAsync<PendingResponse>(Json, cts.Token)
                .ConfigureAwait(false);
            if (!IsCurrent(context)) return;
            // A null payload or null Rounds list means there is nothing to report.
            foreach (var round in payload?.Rounds ?? new System.Collections.Generic.List<PendingRound>())
            {
                // Rounds without an id or folder list are skipped rather than reported with
                // guessed values.
                if (string.IsNullOrWhiteSpace(round.RoundId) || round.FolderIds is null) continue;
                // Reports go one round at a time and share the client and the 15-second token.
                await ReportAsync(client, context, round.RoundId, round.FolderIds, cts.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (System.OperationCanceledException)
        {
            // Best-effort participation; the next heartbeat inside the reply window retries.
        }
        catch (System.Exception ex)
        {
            _log?.Invoke(TransientNetworkError.Is(ex)
                ? "Sync-status check timed out; retrying on the next poll."
                : "[sync-check] participation poll failed: " + ex.Message);
        }
        finally
        {
            // Cleared in finally so a thrown exception cannot leave polling blocked.
            System.Threading.Interlocked.Exchange(ref _participating, 0);
        }
    }

    // --- Initiation ---

    private static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyDictionary<
        string, System.Collections.Generic.IReadOnlySet<string>>> LoadRoundMembershipsAsync(
        AccountContext context,
        System.Collections.Generic.IReadOnlyList<string> folderIds,
        System.Threading.CancellationToken cancellationToken)
    {
        // At most four subscription lookups run at once, each with a 5-second timeout.
        using var concurrency = new System.Threading.SemaphoreSlim(4);
        var pairs = await System.Threading.Tasks.Task.WhenAll(folderIds.Select(async folderId =>
        {
            await concurrency.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var (outcome, doc) = await new FolderSubscriptionClient(context.ServerUrl)
                    .GetSubscriptionsAsync(context.Token, folderId,
                        System.TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
                // Keeps only devices that are enabled and support full folder sync, with ids
                // compared case-insensitively. A non-Ok outcome or null document yields null.
                var ids = outcome == SubscriptionOutcome.Ok && doc is not null
                    ? doc.Devices.Where(device => device.Enabled
                            && device.SupportsFullFolderSync)
                        .Select(device => device.DeviceId)
                        .ToHashSet(System.StringComparer.OrdinalIgnoreCase)
                    : null;
                return (FolderId: folderId, DeviceIds: (System.Collections.Generic.IReadOnlySet<string>?)ids);
            }
            finally
            {
                concurrency.Release();
            }
        })).ConfigureAwait(false);
        // Failed lookups are dropped rather than mapped to an empty set. A missing key and an
        // empty set stay distinguishable: "unknown" versus "no eligible devices".
        return pairs.Where(pair => pair.DeviceIds is not null)
            .ToDictionary(pair => pair.FolderId, pair => pair.DeviceIds!,
                System.StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns null when the handle's account is no longer current, the context changed, or the
    /// status is non-success. Throws SyncCheckRoundGoneException on 404.
    /// </summary>
    public async System.Threading.Tasks.Task<SyncCheckPoll?> PollAsync(
        SyncCheckRoundHandle handle, System.Threading.CancellationToken ct)
    {
        // Rebuilds the snapshot the round was started under, then checks it against the live gate
        // and session owner.
        var generation = new AccountGenerationSnapshot(
            handle.AccountGeneration,
            NormalizePrincipal(handle.AccountPrincipalId));
        if (!_accountGeneration.IsCurrent(generation, _auth.ReadAccountSession()?.OwnerUserId))
            return null;
        var context = ResolveAccountContext();
        if (context is null) return null;
        // Record equality, so a rebind to another generation rejects the poll even for the same
        // principal.
        if (context.Account != generation) return null;
        if (!IsCurrent(context)) return null;
        using var linked = TryCreateAccountLinkedTokenSource(context, ct);
        if (linked is null) return null;

        using var client = BuildClient(context.Token);
        using var resp = await client.GetAsync(
            $"{context.ServerUrl}/sync-check/{System.Uri.EscapeDataString(handle.RoundId)}",
            linked.Token);
        if (!IsCurrent(context)) return null;
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new SyncCheckRoundGoneException(handle.RoundId);
        if (!resp.IsSuccessStatusCode) return null;

        var round = await resp.Content.ReadFromJsonAsync<RoundResponse>(Json, linked.Token)
            .ConfigureAwait(false);
        if (!IsCurrent(context) || round is null) return null;

        // Missing values get defaults. A missing device id becomes "", and a missing report time
        // becomes the Unix epoch, which is always before the stale cutoff.
        var devices = (round.Devices ?? new System.Collections.Generic.List<RoundDevice>()).Select(d =>
            new SyncCheckDeviceState(
                d.DeviceId ?? "",
                FolderPeerDisplayName.Resolve(d.DeviceName, d.DeviceId),
                d.Platform ?? "",
                d.IsThisDevice,
                d.IsServerAgent,
                d.HasReported,
                d.LastSeenAtUtc ?? System.DateTimeOffset.UnixEpoch,
                (d.Folders ?? new System.Collections.Generic.List<RoundFolder>()).Select(f =>
                    new SyncCheckFolderState(
                        f.FolderId ?? "",
                        f.Digest,
                        f.FileCount,
                        f.TotalBytes,
                        f.Phase,
                        f.SubscriptionEnabled,
                        f.Busy,
                        f.Deep,
                        WaitingForDonor: f.WaitingForDonor,
                        WaitingForDonorFiles: f.WaitingForDonorFiles,
                        DonorWaitHours: f.DonorWaitHours)).ToList())).ToList();

        // Reports older than two minutes aged out mid-round: treat them as
        // indeterminate rather than letting a vanished device keep (or fake) agreement.
        var staleCutoff = System.DateTimeOffset.UtcNow - System.TimeSpan.FromMinutes(2);
        // With the cutoff set two minutes before now, a report three minutes old falls before it
        // and counts as stale.
        var outcome = SyncCheckEvaluator.Evaluate(
            handle.FolderIds, devices, staleCutoff, handle.SubscribedDeviceIds);
        // Publishes once the verdict is final: complete, any divergence, or a round the server
        // marked expired.
        if (outcome.Complete || outcome.Overall == SyncCheckStatus.Divergent || round.Expired)
        {
            // Add succeeds only the first time, so repeated polls of one round publish a single
            // outcome.
            if (TryMarkOutcomePublished(handle.RoundId))
                await PublishOutcomeAsync(client, context, handle, outcome, linked.Token).ConfigureAwait(false);
        }
        return new SyncCheckPoll(outcome, round.Expired);
    }

    /// <summary>
    /// Runs under the gate and only if the handle's generation is current, the handle is the stored
    /// telemetry handle, the principal matches, and the account source is live. A null source makes
    /// the final check true and bails.
    /// </summary>
    internal void CaptureVerdictTelemetry(
        SyncCheckRoundHandle handle,
        SyncCheckOutcome outcome,
        bool formatGraceObserved = false)
    {
        lock (_accountCancellationGate)
        {
            _accountGeneration.TryExecuteIfCurrent(handle.AccountGeneration, () =>
            {
                var context = ResolveAccountContext();
                if (!ReferenceEquals(handle, _telemetryHandle)
                    || context is null
                    || !IsCurrent(context)
                    || context.Account.PrincipalId != handle.AccountPrincipalId
                    || _accountWorkCancellation?.IsCancellationRequested != false) return false;
                // Only folders named in the round produce notices.
                foreach (var folder in outcome.Folders.Where(folder => handle.FolderIds.Contains(folder.FolderId)))
                {
                    // The fingerprint includes the folder id, and the set keeps each folder to one
                    // divergence notice per binding.
                    if (folder.Status == SyncCheckStatus.Divergent
                        && _capturedDivergence.Add(folder.FolderId))
                    {
                        var name = handle.FolderNames.TryGetValue(folder.FolderId, out var value) ? value : folder.FolderId;
                        VerdictNoticeSink(
                            $"Sync-check divergence: folder '{name}' is not identical across devices. {folder.Detail}",
                            "sync-check",
                            "sync-check-divergence:" + folder.FolderId);
                    }
                    else if (formatGraceObserved
                        && SyncCheckEvaluator.IsComparisonFormatEligible(outcome)
                        && SyncCheckEvaluator.IsPureComparisonFormatUnverified(folder)
                        && _capturedComparisonFormats.Add(folder.FolderId))
                    {
                        // Every folder shares one fingerprint here, although the set is still
                        // tracked per folder.
                        VerdictNoticeSink(
                            "Sync-check comparison format remains unverified across devices after continuous observation; reconnect and recheck.",
                            "sync-check",
                            "sync-check-comparison-format-unverified");
                    }
                }
                return true;
            });
        }
    }

    /// <summary>
    /// Posts this device's state for one round's folders. Only the caller's cancellation escapes;
    /// other failures are logged so the remaining rounds still get reported.
    /// </summary>
    private async System.Threading.Tasks.Task ReportAsync(
        System.Net.Http.HttpClient client, AccountContext context, string roundId,
        System.Collections.Generic.IReadOnlyList<string> roundFolderIds,
        System.Threading.CancellationToken ct)
    {
        if (!IsCurrent(context)) return;
        // The snapshot is taken once, then the account is re-checked because the provider may take
        // time.
        var all = FolderSnapshotProvider?.Invoke() ?? System.Array.Empty<SyncCheckFolderInput>();
        if (!IsCurrent(context)) return;
        // Participation is mandatory for a folder on this device: a round only ever covers
        // folders both devices subscribed to, so reporting the round's intersection is exact.
        // The subscription setting itself travels along as device-reported metadata the
        // server excludes from the shared identity.
        var wanted = new System.Collections.Generic.HashSet<string>(roundFolderIds, System.StringComparer.Ordinal);
        // Reports only the round's folders, always as not deep. A folder without a digest counts
        // as busy unless it is waiting for a donor. For example, digest null and WaitingForDonor
        // false gives busy true, while WaitingForDonor true keeps f.Busy.
        var folders = all.Where(f => wanted.Contains(f.FolderId)).Select(f => new
        {
            folderId = f.FolderId,
            digest = f.Digest,
            fileCount = f.FileCount,
            totalBytes = f.TotalBytes,
            phase = f.Phase,
            subscriptionEnabled = f.SubscriptionEnabled,
            deep = false,
            busy = f.Busy || (!f.WaitingForDonor && string.IsNullOrEmpty(f.Digest)),
            waitingForDonor = f.WaitingForDonor,
            waitingForDonorFiles = f.WaitingForDonorFiles,
            donorWaitHours = f.DonorWaitHours,
        }).ToArray();
        try
        {
            using var resp = await client.PostAsJsonAsync(
                $"{context.ServerUrl}/sync-check/{System.Uri.EscapeDataString(roundId)}/report",
                new { folders }, ct);
            if (!IsCurrent(context)) return;
            // A non-success status is only logged; the round is not retried here.
            if (!resp.IsSuccessStatusCode)
                _log?.Invoke($"[sync-check] report failed: HTTP {(int)resp.StatusCode}");
        }
        catch (System.OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (System.Exception ex)
        {
            _log?.Invoke("[sync-check] report error: " + ex.Message);
        }
    }

    /// <summary>
    /// Maps the verdict to an outcome. Divergent gives Unresolved, Aborting and
    /// "sync_check_divergence". Complete gives Success, Verifying and the lowercased status name.
    /// Expired or incomplete gives Skipped and Aborting.
    /// </summary>
    private static async System.Threading.Tasks.Task PublishOutcomeAsync(
        System.Net.Http.HttpClient client,
        AccountContext context,
        SyncCheckRoundHandle handle,
        SyncCheckOutcome outcome,
        System.Threading.CancellationToken ct)
    {
        var terminal = outcome.Overall == SyncCheckStatus.Divergent
            ? OperationOutcomeState.Unresolved
            : outcome.Complete
                ? OperationOutcomeState.Success
                : OperationOutcomeState.Skipped;
        var stage = terminal == OperationOutcomeState.Success
            ? OperationStage.Verifying
            : OperationStage.Aborting;
        var reasonCode = outcome.Overall == SyncCheckStatus.Divergent
            ? "sync_check_divergence"
            : outcome.Overall.ToString().ToLowerInvariant();
        // Each publish gets a fresh GUID in N format (32 hex digits). The round id appears in two
        // fields, and the current time is recorded as both ticks and timestamp.
        var report = new OperationOutcome(
            1,
            System.Guid.NewGuid().ToString("N"),
            handle.RoundId,
            OperationKind.SyncCheck,
            stage,
            terminal,
            reasonCode,
            System.DateTimeOffset.UtcNow.Ticks,
            System.DateTimeOffset.UtcNow,
            null,
            null,
            "launcher",
            VellaTor.Core.ClientVersionInfo.Version,
            null,
            System.Environment.OSVersion.Platform.ToString(),
            "https",
            new[] { "auto-sync-check-v1", "outcome-diagnostics-v1" },
            OperationEligibility.None,
            EvidenceOrigin.DevicePush,
            1,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            handle.RoundId);
        // Failures are swallowed except caller cancellation, so publishing never changes the
        // verdict PollAsync returns.
        try
        {
            using var response = await client.PostAsJsonAsync(
                $"{context.ServerUrl}/diagnostics/outcomes", report,
                OperationOutcome.JsonOptions, ct);
        }
        catch (System.OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { /* diagnostics never affect sync truth */ }
    }

    private bool TryMarkOutcomePublished(string roundId)
    {
        // HashSet.Add returns false for a duplicate id, which makes this a once-only gate per
        // round.
        lock (_publishedOutcomeRounds) return _publishedOutcomeRounds.Add(roundId);
    }

    /// <summary>
    /// Trims trailing slashes from the server URL. Prefers the account access token and falls back
    /// to the API token. Returns null without a URL, principal or token, or when the bound snapshot
    /// is not current for the session principal.
    /// </summary>
    private AccountContext? ResolveAccountContext()
    {
        var rawBaseUrl = _auth.ServerUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(rawBaseUrl)) return null;
        var principalId = NormalizePrincipal(_auth.ReadAccountSession()?.OwnerUserId);
        var token = _auth.GetAccountAccessTokenForRelay(rawBaseUrl);
        if (string.IsNullOrWhiteSpace(token))
            token = _auth.GetApiTokenForRelay(rawBaseUrl);
        if (principalId is null || string.IsNullOrWhiteSpace(token)) return null;

        AccountGenerationSnapshot generation;
        lock (_accountCancellationGate)
        {
            if (_accountWorkCancellation is null || _accountWorkCancellation.IsCancellationRequested
                || _boundAccount is not { } bound
                || !_accountGeneration.IsCurrent(bound, principalId))
            {
                return null;
            }
            generation = bound;
        }
        var context = new AccountContext(rawBaseUrl, token, generation);
        // Re-checked after the lock because the session may change in between.
        return IsCurrent(context) ? context : null;
    }

    private bool IsCurrent(AccountContext context)
    {
        // Current means the snapshot's generation is still valid for the session owner and the
        // server URL matches case-insensitively.
        return _accountGeneration.IsCurrent(context.Account, _auth.ReadAccountSession()?.OwnerUserId)
            && string.Equals(context.ServerUrl, _auth.ServerUrl,
                System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The returned source cancels when either the caller's token or the account source does, and
    /// the caller disposes it. It returns null when the binding is gone or differs from the
    /// context's snapshot.
    /// </summary>
    private System.Threading.CancellationTokenSource? TryCreateAccountLinkedTokenSource(
        AccountContext context, System.Threading.CancellationToken cancellationToken)
    {
        lock (_accountCancellationGate)
        {
            if (_accountWorkCancellation is null
                || _accountWorkCancellation.IsCancellationRequested
                || _boundAccount != context.Account
                || !IsCurrent(context))
            {
                return null;
            }
            return System.Threading.CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, _accountWorkCancellation.Token);
        }
    }

    /// <summary>
    /// Whitespace-only ids normalize to null, so they never bind or match an account.
    /// </summary>
    private static string? NormalizePrincipal(string? principalId)
        => string.IsNullOrWhiteSpace(principalId) ? null : principalId.Trim();

    private System.Net.Http.HttpClient BuildClient(string token)
    {
        // Builds a new client per call with a 20-second timeout and the bearer token. The device
        // id header is sent only when an id exists.
        var http = VellaTor.Core.ClientVersionInfo.CreateGuardedClient();
        http.Timeout = System.TimeSpan.FromSeconds(20);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var deviceId = _auth.DeviceId;
        if (!string.IsNullOrWhiteSpace(deviceId))
            http.DefaultRequestHeaders.Add("X-Device-Id", deviceId);
        return http;
    }

    /// <summary>
    /// Case-insensitive property matching lets camelCase JSON bind to the PascalCase record
    /// parameters.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private sealed record StartResponse(string RoundId, string[] FolderIds, bool Deep, System.DateTimeOffset ExpiresAtUtc);
    private sealed record PendingResponse(System.Collections.Generic.List<PendingRound> Rounds);
    /// <summary>
    /// The server's "id" field binds to RoundId.
    /// </summary>
    private sealed record PendingRound([property: System.Text.Json.Serialization.JsonPropertyName("id")] string RoundId, string[] FolderIds, bool Deep, string RequestedByDeviceId, System.DateTimeOffset ExpiresAtUtc);
    private sealed record RoundResponse(string RoundId, string RequestedByDeviceId, System.DateTimeOffset RequestedAtUtc, string[] FolderIds, bool Deep, System.DateTimeOffset ExpiresAtUtc, bool Expired, System.Collections.Generic.List<RoundDevice> Devices);
    /// <summary>
    /// JSON "name", "participatedAtUtc", "isCurrentDevice" and "reported" bind to DeviceName,
    /// LastSeenAtUtc, IsThisDevice and HasReported.
    /// </summary>
    private sealed record RoundDevice(string DeviceId, [property: System.Text.Json.Serialization.JsonPropertyName("name")] string DeviceName, string Platform, [property: System.Text.Json.Serialization.JsonPropertyName("participatedAtUtc")] System.DateTimeOffset? LastSeenAtUtc, bool IsServerAgent, [property: System.Text.Json.Serialization.JsonPropertyName("isCurrentDevice")] bool IsThisDevice, [property: System.Text.Json.Serialization.JsonPropertyName("reported")] bool HasReported, System.DateTimeOffset? ReportedAtUtc, System.Collections.Generic.List<RoundFolder> Folders);
    private sealed record RoundFolder(string FolderId, string? Digest, int FileCount, long TotalBytes, string Phase, bool SubscriptionEnabled, bool Deep, bool Busy, System.DateTimeOffset? ComputedAtUtc, bool WaitingForDonor, int WaitingForDonorFiles, int DonorWaitHours);
    private sealed record AccountContext(
        string ServerUrl,
        string Token,
        AccountGenerationSnapshot Account);
}
