/*
 * Reconciles the relay's folder list into this device's local folder entries and then keeps
 * folder-key envelopes acknowledged. After sign-in or on a poll, the flow runs from
 * MaterializeEnabledFoldersAfterSignInAsync to SynchronizeEnabledServerFoldersAsync, which loads
 * the list (bearer first, bootstrap fallback), checks each unknown folder's enablement,
 * materializes it through TryAddAutoDiscoveredFolder, saves, refreshes and starts agents.
 * Key-envelope maintenance follows. _folderListSequence stamps list requests so
 * ApplyServerFolderList can retire "created live" marks that an older list could not have seen.
 * _settledHeldFolderKeyAcks and _ackedFolderKeyEnvelopes hold identity-scoped keys that suppress
 * repeat acknowledgements. Awaits are followed by a currency check, so a continuation that
 * outlived its sign-in, lease or account stops without side effects.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using AppFileMode = System.IO.FileMode;
using AppDiagLog = VellaTor.Launcher.Cross.Diagnostics.DiagLog;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window
    {
        private async Task MaterializeEnabledFoldersAfterSignInAsync(
            string accessToken,
            string verifiedServerUrl,
            PendingJoinPollingOwner.Lease? pollingLease,
            bool boundKeyWait = false)
        {
            // A token from sign-out, account switch, relay switch, or an older pending
            // lease must not enumerate folders, materialize local directories, start
            // agents, or upload key-release authority after its transaction is no longer
            // current. Each awaited boundary below repeats this fail-closed check.
            if (pollingLease != null && !IsCurrentPendingJoinPollingLease(pollingLease))
                return;

            // B7(agent-free sign-in): apply Verified-session enrollments, then reuse the
            // existing agent lifecycle for the enabled entries. Every mutable continuation
            // below rechecks the pending lease.
            string apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl((verifiedServerUrl ?? string.Empty).Trim().TrimEnd('/'));
            // The lease decides which discovery variant runs: without one, the lease check inside
            // discovery always passes; with one, discovery also aborts on an account-generation or
            // transfer-owner change.
            int activated = pollingLease == null
                ? await SynchronizeEnabledServerFoldersAsync(apiServerUrl, accessToken)
                : await SynchronizeEnabledServerFoldersForPendingJoinAsync(apiServerUrl, accessToken, pollingLease);
            // Discovery awaited network calls, so the lease can have been superseded meanwhile.
            // Reporting or starting key maintenance for a dead lease would act for the wrong
            // transaction.
            if (pollingLease != null && !IsCurrentPendingJoinPollingLease(pollingLease))
                return;
            if (activated > 0)
                AppendUserLog($"Added {activated} folder(s) that are enabled for this device.");
            // A polling-created pending requester has no owner-client timing contract.
            // Synchronize server subscriptions now, but this path must not await another
            // owner's envelope release or owner quiescence; the pending-key poller uses the
            // lease identity to install only the exact per-folder release it is awaiting.
            if (pollingLease == null)
            {
                // With boundKeyWait, maintenance runs inside SignInBoundedWait under
                // KeyMaintenanceBudget and receives a criticalDone completion source. Without it,
                // the sign-in path awaits maintenance to full completion.
                if (boundKeyWait)
                {
                    await SignInBoundedWait.AwaitCriticalThenBoundedAsync(
                        async criticalDone =>
                            await MaintainFolderKeyEnvelopesAsync(
                                apiServerUrl,
                                accessToken,
                                criticalDone),
                        SignInBoundedWait.KeyMaintenanceBudget,
                        "folder-key maintenance");
                }
                else
                {
                    await MaintainFolderKeyEnvelopesAsync(apiServerUrl, accessToken);
                }
            }
            else
            {
                // The pending-join variant carries the lease into maintenance so its own awaits
                // can stop once the lease is no longer current.
                await MaintainFolderKeyEnvelopesForPendingJoinAsync(apiServerUrl, accessToken, pollingLease);
            }
        }

        /// <summary>
        /// Owner-path entry. preferredFolderIds, when given, limits discovery to those ids, skips
        /// the per-folder enablement query, and lets the call run even while another discovery is
        /// in progress.
        /// </summary>
        private Task<int> SynchronizeEnabledServerFoldersAsync(
            string serverUrl,
            string accessToken,
            IReadOnlySet<string>? preferredFolderIds = null)
            => SynchronizeEnabledServerFoldersAsync(
                serverUrl,
                accessToken,
                preferredFolderIds,
                pollingLease: null);

        /// <summary>
        /// Pending-join entry: no preferred filter, so every listed folder still needs this device
        /// to be enabled in its subscription before it is added.
        /// </summary>
        private Task<int> SynchronizeEnabledServerFoldersForPendingJoinAsync(
            string serverUrl,
            string accessToken,
            PendingJoinPollingOwner.Lease pollingLease)
            => SynchronizeEnabledServerFoldersAsync(
                serverUrl,
                accessToken,
                preferredFolderIds: null,
                pollingLease);

        // Reconcile server-side folder subscriptions into local entries.
        // Only enrolled server folders are materialized. Every await boundary below may
        // cross a server switch, sign-out, account change, or newer sign-in; a stale
        // continuation must neither add an entry for a mixed identity nor start agents.
        private async Task<int> SynchronizeEnabledServerFoldersAsync(
            string serverUrl,
            string accessToken,
            IReadOnlySet<string>? preferredFolderIds,
            PendingJoinPollingOwner.Lease? pollingLease)
        {
            string apiServerUrl =
                RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
            PendingJoinPollingOwner.Lease? requestLease = pollingLease;
            // The generation and transfer owner are captured before any await.
            // pendingRequestCurrent compares against these snapshots, so an account switch
            // mid-call is detected even if the lease object itself survives.
            long transportGeneration = _accountGeneration.Capture();
            TransferOwnerContext? transferOwner = CaptureTransferContext();
            // With no lease this always returns true; only lease-bound calls abort on lease,
            // generation or transfer-owner changes.
            bool pendingRequestCurrent() =>
                requestLease == null
                || (IsCurrentPendingJoinPollingLease(requestLease)
                    && _accountGeneration.IsCurrent(transportGeneration)
                    && IsCurrentTransferOwner(transferOwner));
            if (!pendingRequestCurrent())
                return 0;

            // Keep discovery bounded under cellular reconnect/backoff. A rare overlapping
            // post-login and background tick safely skips the duplicate; preferred-folder
            // post-join recovery still runs to pick up the approved folder immediately.
            if (_folderDiscoveryInProgress && preferredFolderIds == null)
                return 0;
            // Validation runs after the in-progress check and before the flag is set, so an
            // invalid call returns 0 without claiming the discovery flag.
            if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _)
                || string.IsNullOrWhiteSpace(accessToken)
                || string.IsNullOrWhiteSpace(_deviceId))
            {
                return 0;
            }

            // Set only here and cleared in finally, so every exit, including early stale returns
            // and exceptions, releases it for the next poll.
            _folderDiscoveryInProgress = true;
            try
            {
                // A failed load yields an empty list, which makes the loop below a no-op and
                // returns 0 rather than throwing.
                List<FolderListItem> folders =
                    await LoadServerFoldersAsync(serverUrl, accessToken, pendingRequestCurrent);
                if (!pendingRequestCurrent()) return 0;
                // Renames of already-known folders are applied from the same list before
                // additions. A nonzero rename count alone is enough to trigger the save and
                // refresh below.
                int renamed = FolderDisplayNameReconciler.Apply(_folders, folders);
                int added = 0;
                foreach (FolderListItem folder in folders)
                {
                    // Ids are trimmed and compared ordinally. A blank id, or one already present
                    // in _folders, is skipped, so a relay listing the same id twice adds it at
                    // most once.
                    var folderId = (folder.FolderId ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(folderId) || _folders.Any(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal)))
                        continue;

                    // Example: with preferred {"a"} and a server list of a and b, only a is
                    // considered, and it is accepted without querying its subscription.
                    var preferred =
                        preferredFolderIds?.Contains(folderId) == true;
                    if (preferredFolderIds != null && !preferred)
                        continue;

                    if (preferredFolderIds == null)
                    {
                        // Only the unfiltered pass asks the subscription endpoint. A non-Ok
                        // outcome counts as not enabled, so the folder is skipped until a later
                        // poll.
                        var enabled = await IsServerFolderEnabledForThisDeviceAsync(
                            serverUrl,
                            accessToken,
                            folderId);
                        if (!pendingRequestCurrent()) return 0;
                        if (!enabled)
                            continue;
                    }

                    // A blank server display name falls back to the localized default
                    // shared-folder label; otherwise the trimmed name is used.
                    var displayName = string.IsNullOrWhiteSpace(folder.DisplayName)
                        ? Loc.T("Main_SharedFolderDefault")
                        : folder.DisplayName.Trim();
                    // A pending request holding an approval receipt knows it is wanted even before
                    // this device appears as an enabled recipient in the server subscription list.
                    if (!preferred && IsLegacyPlaceholderFolderName(displayName, folderId))
                        continue;

                    // The local path is derived from the display name and the id before
                    // TryAddAutoDiscoveredFolder applies its refusals and collision handling.
                    var localPath = GetAutoDiscoveredFolderPath(displayName, folderId);
                    // Only an accepted entry is marked live and counted. A refused folder
                    // (opt-out, pending removal, overlap, binding refusal) leaves no trace in the
                    // count.
                    if (TryAddAutoDiscoveredFolder(localPath, folderId, displayName))
                    {
                        // The relay just listed it: it stays known live through a list reset still
                        // in flight (the launch resume's), so its session seeds instead of parking it.
                        MarkCreatedFolderLive(folderId);
                        added++;
                    }
                }

                // The currency check sits directly before SaveSettings so a stale continuation
                // never persists entries gathered for a superseded identity.
                if (added > 0 || renamed > 0)
                {
                    if (!pendingRequestCurrent()) return 0;
                    SaveSettings();
                    RefreshFolderViewModels();
                }

                // Agents start only for newly added folders; renames alone never start agents.
                if (added > 0)
                {
                    if (!pendingRequestCurrent()) return 0;
                    // The same access token used for discovery is handed to the agents, which is
                    // why the currency check immediately above it matters.
                    StartAgentsForDiscoveredFolders(accessToken);
                }

                // The result counts additions only, not renames; the sign-in path uses it solely
                // for the user-facing log line.
                return added;
            }
            catch (Exception ex)
            {
                // Transient network and cancellation failures get a quiet retry message; anything
                // else logs its message. Both return 0, and the finally block releases the
                // discovery flag.
                AppendLog(IsTransientNetworkError(ex)
                    ? "Folder discovery timed out; retrying on the next poll."
                    : $"Folder discovery failed: {ex.Message}");
                return 0;
            }
            finally
            {
                _folderDiscoveryInProgress = false;
            }
        }

        /// <summary>
        /// Owner-path overload: no lease, with an optional criticalDone completion source forwarded
        /// unchanged.
        /// </summary>
        private Task MaintainFolderKeyEnvelopesAsync(string serverUrl, string accessToken, TaskCompletionSource? criticalDone = null)
            => MaintainFolderKeyEnvelopesAsync(serverUrl, accessToken, null, criticalDone);

        /// <summary>
        /// Pending-join overload: the lease is forwarded and no criticalDone is supplied.
        /// </summary>
        private Task MaintainFolderKeyEnvelopesForPendingJoinAsync(
            string serverUrl,
            string accessToken,
            PendingJoinPollingOwner.Lease pollingLease)
            => MaintainFolderKeyEnvelopesAsync(serverUrl, accessToken, pollingLease, null);

        /// <summary>
        /// The principal comes from DeviceE2ePublicationPrincipalPolicy, given the account session
        /// owner, the agent session owner and the verified user id; either session may be absent
        /// and arrives as null.
        /// </summary>
        private string ResolveDeviceE2ePublicationPrincipal()
            => DeviceE2ePublicationPrincipalPolicy.Resolve(
                _auth.ReadAccountSession()?.OwnerUserId,
                _auth.ReadAgentAuthSession()?.OwnerUserId,
                _verifiedUserId);

        /// <summary>
        /// The binding ties the current account generation, principal and device id together. Its
        /// Scope method prefixes the dedupe keys below, so an ack recorded under one identity does
        /// not suppress the same ack for another.
        /// </summary>
        private DeviceE2ePublicationBinding CaptureDeviceE2ePublicationBinding()
            => DeviceE2ePublicationBinding.Create(
                _accountGeneration.Capture(),
                ResolveDeviceE2ePublicationPrincipal(),
                _deviceId);

        // Best-effort trigger that asks the relay to re-arm the offer for a folder-key
        // envelope. Transport faults are swallowed; the next refresh retries.
        private static async Task RearmFolderKeyEnvelopeAsync(
            HttpClient http,
            string serverUrl,
            string folderId,
            int keyVersion,
            CancellationToken cancellationToken,
            Func<bool> isCurrent)
        {
            // The request body is {folderId, keyVersion}. The response is neither inspected nor
            // disposed, and only transient errors are caught; any other exception reaches the
            // caller.
            if (cancellationToken.IsCancellationRequested || !isCurrent())
                return;
            try
            {
                await http.PostAsJsonAsync(
                    serverUrl + "/me/folder-key-envelope/rearm",
                    new { folderId, keyVersion },
                    cancellationToken);
                if (cancellationToken.IsCancellationRequested || !isCurrent())
                    return;
            }
            catch (Exception ex) when (IsTransientNetworkError(ex))
            {
                // Best-effort: the next refresh retries.
            }
        }

        /// <summary>
        /// Confirms that a folder key this device already holds is acknowledged on the relay. It
        /// reads the current envelope and acknowledges it by fingerprint, then records the folder
        /// and version as settled so later refreshes skip the network entirely.
        /// </summary>
        private async Task TryAckHeldFolderKeyAsync(
            HttpClient http,
            string serverUrl,
            string folderId,
            int keyVersion,
            DeviceE2ePublicationBinding publicationBinding,
            CancellationToken cancellationToken,
            Func<bool> isCurrent)
        {
            if (string.IsNullOrWhiteSpace(folderId))
                return;
            // Versions of zero or less are treated as version 1, so a missing version and version
            // 1 share one settled key.
            if (keyVersion <= 0)
                keyVersion = 1;
            // The unit-separator character keeps the folder id and the version distinct inside the
            // key; for example, folder "f1" at version 0 becomes the scoped form of "held:f1",
            // separator, "1".
            string settledKey =
                publicationBinding.Scope($"held:{folderId}\u001F{keyVersion}");
            // The settled cache is checked before the currency check and before any request, so
            // settled pairs cost nothing on every later refresh.
            if (_settledHeldFolderKeyAcks.Contains(settledKey))
                return;
            if (cancellationToken.IsCancellationRequested || !isCurrent())
                return;

            try
            {
                // A NoContent response means the current held version has no envelope.
                using var response = await http.GetAsync(
                    serverUrl + "/me/folder-key-envelope?folderId=" + Uri.EscapeDataString(folderId),
                    cancellationToken);
                if (cancellationToken.IsCancellationRequested || !isCurrent())
                    return;
                // No content means the relay holds no envelope for the current version, so there
                // is nothing to acknowledge and the pair is settled immediately.
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    if (!isCurrent())
                        return;
                    _settledHeldFolderKeyAcks.Add(settledKey);
                    isCurrent();
                    return;
                }
                // Other non-success codes leave the pair unsettled, so the next refresh asks
                // again.
                if (!response.IsSuccessStatusCode)
                    return;

                string responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
                using var doc = JsonDocument.Parse(responseBody);
                if (cancellationToken.IsCancellationRequested || !isCurrent())
                    return;
                JsonElement root = doc.RootElement;
                string? envelopeFingerprint =
                    root.TryGetProperty("envelopeFingerprint", out JsonElement fingerprintEl)
                        ? fingerprintEl.GetString()
                        : null;
                // A missing or non-numeric keyVersion falls back to the requested version. A
                // mismatch or a blank fingerprint returns without settling, leaving the pair for a
                // later retry.
                int storedVersion =
                    root.TryGetProperty("keyVersion", out JsonElement versionEl)
                    && versionEl.ValueKind == JsonValueKind.Number
                        ? versionEl.GetInt32()
                        : keyVersion;
                if (storedVersion != keyVersion
                    || string.IsNullOrWhiteSpace(envelopeFingerprint))
                    return;
                // The ack call records its own key only on HTTP 200, so the settled mark below is
                // written only if that acknowledgement actually landed.
                await TryAckFolderKeyEnvelopeAsync(
                    http,
                    serverUrl,
                    folderId,
                    storedVersion,
                    envelopeFingerprint,
                    publicationBinding,
                    cancellationToken,
                    isCurrent);
                if (cancellationToken.IsCancellationRequested || !isCurrent())
                    return;
                // This key must match the one TryAckFolderKeyEnvelopeAsync builds, character for
                // character; otherwise a successful ack would never settle the held pair.
                if (_ackedFolderKeyEnvelopes.Contains(
                        publicationBinding.Scope(
                            $"envelope:{folderId}\u001F{storedVersion}\u001F{envelopeFingerprint}")))
                {
                    if (!isCurrent())
                        return;
                    _settledHeldFolderKeyAcks.Add(settledKey);
                    if (!isCurrent())
                        return;
                }
            }
            catch (Exception ex) when (IsTransientNetworkError(ex))
            {
                // Acknowledgement is a harmless liveness repair. Retry on the next
                // refresh instead of interrupting startup or an already-reachable agent.
            }
            catch (Exception ex)
            {
                // Non-transient failures, such as malformed JSON, are logged as a warning and
                // swallowed, so maintenance continues with the other folders.
                DiagLog.Warn("E2E",
                    $"acknowledging already-held folder key for {folderId} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Posts the acknowledgement for one envelope identified by folder, version and
        /// fingerprint. The scoped key is cached only on HTTP 200, so a repeated call for the same
        /// envelope under the same binding skips the network.
        /// </summary>
        private async Task TryAckFolderKeyEnvelopeAsync(
            HttpClient http,
            string serverUrl,
            string folderId,
            int keyVersion,
            string? envelopeFingerprint,
            DeviceE2ePublicationBinding publicationBinding,
            CancellationToken cancellationToken,
            Func<bool> isCurrent)
        {
            if (string.IsNullOrWhiteSpace(folderId))
                return;
            if (keyVersion <= 0)
                keyVersion = 1;
            // Without a fingerprint there is no envelope identity to acknowledge, so nothing is
            // sent.
            if (string.IsNullOrWhiteSpace(envelopeFingerprint))
                return;
            string ackKey =
                publicationBinding.Scope(
                    $"envelope:{folderId}\u001F{keyVersion}\u001F{envelopeFingerprint}");
            if (_ackedFolderKeyEnvelopes.Contains(ackKey))
                return;
            if (cancellationToken.IsCancellationRequested || !isCurrent())
                return;

            try
            {
                using var response = await http.PostAsJsonAsync(
                    serverUrl + "/me/folder-key-envelope/ack",
                    new
                    {
                        folderId,
                        keyVersion,
                        envelopeFingerprint
                    },
                    cancellationToken);
                if (cancellationToken.IsCancellationRequested || !isCurrent())
                    return;
                // Only 200 counts. Any other status, including 204, is not cached, so the ack is
                // retried on the next refresh.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    if (!isCurrent())
                        return;
                    _ackedFolderKeyEnvelopes.Add(ackKey);
                    if (!isCurrent())
                        return;
                }
            }
            catch (Exception ex) when (IsTransientNetworkError(ex))
            {
                // Best-effort: retry on the next refresh.
            }
        }

        /// <summary>
        /// Both the exception and its immediate inner exception are checked, one level deep: an
        /// HttpRequestException wrapping a socket error matches directly, and a wrapper whose inner
        /// exception is a TimeoutException also matches.
        /// </summary>
        private static bool IsTransientNetworkError(Exception ex) =>
            ex is TaskCanceledException or OperationCanceledException or TimeoutException or HttpRequestException ||
            ex.InnerException is TaskCanceledException or OperationCanceledException or TimeoutException or HttpRequestException;

        /// <summary>
        /// Stamps the folder with the next list sequence number and adds it to the known-live set,
        /// so a folder list already in flight when the folder was created cannot drop it.
        /// </summary>
        private void MarkCreatedFolderLive(string folderId)
        {
            var normalized = folderId.Trim();
            _createdLiveFolderIds[normalized] = ++_folderListSequence;
            _knownLiveServerFolderIds.Add(normalized);
        }

        /// <summary>
        /// Known-live is rebuilt from created-live ids only; a list applied afterwards adds the ids
        /// it reports.
        /// </summary>
        private void ResetKnownLiveServerFolderIds()
        {
            _knownLiveServerFolderIds.Clear();
            _knownLiveServerFolderIds.UnionWith(_createdLiveFolderIds.Keys);
        }

        /// <summary>
        /// Example: a folder marked at sequence 5 is dropped from created-live by a list issued at
        /// 6, since that list already reflects it. A list issued at 4 that answers later keeps the
        /// mark, and the folder stays known live.
        /// </summary>
        private void ApplyServerFolderList(IEnumerable<FolderListItem> folders, long issuedAt)
        {
            foreach (var folderId in _createdLiveFolderIds
                .Where(p => p.Value < issuedAt)
                .Select(p => p.Key)
                .ToList())
            {
                _createdLiveFolderIds.Remove(folderId);
            }

            ResetKnownLiveServerFolderIds();
            foreach (var folder in folders)
            {
                if (!string.IsNullOrWhiteSpace(folder.FolderId))
                    _knownLiveServerFolderIds.Add(folder.FolderId.Trim());
            }
        }

        /// <summary>
        /// Returns the trimmed, ordinal set of listed ids, or null when the bearer list could not
        /// be loaded, so callers can tell an empty list from a failed one.
        /// </summary>
        private async Task<IReadOnlySet<string>?> LoadAuthoritativeBearerFolderIdsAsync(
            string serverUrl,
            string accessToken)
        {
            ResetKnownLiveServerFolderIds();
            List<FolderListItem>? folders =
                await TryLoadBearerServerFoldersAsync(serverUrl, accessToken);
            return folders == null
                ? null
                : folders
                    .Where(folder => !string.IsNullOrWhiteSpace(folder.FolderId))
                    .Select(folder => folder.FolderId.Trim())
                    .ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>
        /// Failure becomes an empty list here, so callers cannot distinguish "no folders" from
        /// "load failed".
        /// </summary>
        private async Task<List<FolderListItem>> LoadServerFoldersAsync(
            string serverUrl,
            string accessToken,
            Func<bool>? isCurrent = null)
        {
            return await TryLoadServerFoldersAsync(serverUrl, accessToken, isCurrent) ?? new List<FolderListItem>();
        }

        /// <summary>
        /// The bearer list is tried first. The bootstrap list is used only when the bearer call
        /// returns null and the current check still passes.
        /// </summary>
        private async Task<List<FolderListItem>?> TryLoadServerFoldersAsync(
            string serverUrl,
            string accessToken,
            Func<bool>? isCurrent = null)
        {
            if (isCurrent?.Invoke() == false)
                return null;
            ResetKnownLiveServerFolderIds();
            var bearerFolders = await TryLoadBearerServerFoldersAsync(serverUrl, accessToken, isCurrent);
            if (isCurrent?.Invoke() == false)
                return null;
            if (bearerFolders != null)
                return bearerFolders;

            // The bootstrap path needs a stored session that permits this relay and a configured
            // user id; without both it returns null.
            var bootstrapToken = _auth.StoredSessionAllowsRelay(serverUrl) ? _auth.ApiToken : string.Empty;
            string userId = GetConfiguredUserId().Trim();
            if (string.IsNullOrWhiteSpace(bootstrapToken) || string.IsNullOrWhiteSpace(userId))
                return null;

            // This client uses an 8-second timeout and queries by explicit user id instead of the
            // bearer identity.
            using var bootstrap = _auth.BuildBootstrapApiClient(TimeSpan.FromSeconds(8), serverUrl);
            try
            {
                // The sequence number is taken before the request is sent, so
                // ApplyServerFolderList can compare it against created-live stamps made while the
                // request was outstanding.
                long issuedAt = ++_folderListSequence;
                var response = await bootstrap.GetAsync($"{serverUrl}/folders?userId={Uri.EscapeDataString(userId)}");
                if (isCurrent?.Invoke() == false || !response.IsSuccessStatusCode)
                    return null;

                // Property names are matched case-insensitively, and a null body deserializes to
                // an empty list.
                var folders = await response.Content.ReadFromJsonAsync<List<FolderListItem>>(new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new List<FolderListItem>();
                if (isCurrent?.Invoke() == false)
                    return null;
                ApplyServerFolderList(folders, issuedAt);
                return folders;
            }
            catch (Exception ex)
            {
                AppendLog(IsTransientNetworkError(ex)
                    ? "Bootstrap folder list timed out; retrying on the next poll."
                    : $"Bootstrap folder list failed: {ex.Message}");
                return null;
            }
        }

        private async Task<List<FolderListItem>?> TryLoadBearerServerFoldersAsync(
            string serverUrl,
            string accessToken,
            Func<bool>? isCurrent = null)
        {
            if (isCurrent?.Invoke() == false)
                return null;
            try
            {
                // The relay client carries the caller's access token and uses RelayRequestTimeout.
                using var http = CreateRelayClient(accessToken, RelayRequestTimeout);
                AgentAuthSessionFile? accountSnapshot = _auth.ReadAccountSession();
                // The principal snapshot is captured before the request, so key restoration below
                // runs against the identity the list was requested for, not whichever identity is
                // current when it returns.
                AccountGenerationSnapshot requestedFor = _accountGeneration.Capture(
                    AccountLocalStoreCustody.FolderListPrincipal(
                        accountSnapshot?.AccessToken,
                        accountSnapshot?.OwnerUserId,
                        accessToken));
                // Stamped before the request for the same created-live comparison as the bootstrap
                // path.
                long issuedAt = ++_folderListSequence;
                var response = await http.GetAsync($"{serverUrl}/folders");
                if (isCurrent?.Invoke() == false || !response.IsSuccessStatusCode)
                    return null;

                var folders = await response.Content.ReadFromJsonAsync<List<FolderListItem>>(new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new List<FolderListItem>();
                if (isCurrent?.Invoke() == false)
                    return null;
                ApplyServerFolderList(folders, issuedAt);
                // The known-live set after applying the list includes created-live ids. The owned
                // list keeps only folders whose UserId equals the captured principal id, compared
                // ordinally.
                RestoreUnattributedFolderKeysForAccount(
                    _knownLiveServerFolderIds.ToList(),
                    requestedFor,
                    folders.Where(folder =>
                            string.Equals(folder.UserId, requestedFor.PrincipalId, StringComparison.Ordinal))
                        .Select(folder => folder.FolderId)
                        .ToList());
                return folders;
            }
            catch (Exception ex)
            {
                // Failures return null, which lets TryLoadServerFoldersAsync fall back to the
                // bootstrap list.
                AppendLog(IsTransientNetworkError(ex)
                    ? "Bearer folder list timed out; retrying on the next poll."
                    : $"Bearer folder list failed: {ex.Message}");
                return null;
            }
        }

        private async Task<bool> IsServerFolderEnabledForThisDeviceAsync(string serverUrl, string accessToken, string folderId)
        {
            // The subscription query uses an 8-second timeout. Any non-Ok outcome or missing
            // payload counts as not enabled.
            var (outcome, sub) = await new FolderSubscriptionClient(serverUrl)
                .GetSubscriptionsAsync(accessToken, folderId, TimeSpan.FromSeconds(8));
            if (outcome != SubscriptionOutcome.Ok || sub == null)
                return false;
            // The list just read is kept, so a folder added back here is not shown from an older
            // list that had this device turned off.
            StoreFolderSubscriptionSnapshot(folderId, sub);

            // Enabled only when this device id appears in the subscription with Enabled set; an
            // absent device counts as disabled.
            return sub.Devices.Any(d => string.Equals(d.DeviceId, _deviceId, StringComparison.Ordinal) && d.Enabled);
        }

        /// <summary>
        /// Adds a discovered folder only after a fixed sequence of refusals: internal path,
        /// duplicate id, pending removal, user opt-out, add in progress, and root overlap or
        /// binding refusal. It returns true only when _folders actually gained an entry.
        /// </summary>
        private bool TryAddAutoDiscoveredFolder(string localPath, string folderId, string displayName)
        {
            if (IsInternalVellatorPath(localPath))
                return false;

            if (_folders.Any(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal)))
                return false;

            // A folder this device just removed may still be reported enabled for this
            // device by a relay we could not reach. Auto-discovery is *additive*: it only
            // ever (re-)creates what is missing, so it must not recreate a folder whose
            // removal is still pending.
            if (IsFolderRemovalPending(folderId))
                return false;
            if (_deviceFolderOptOuts.Contains(folderId))
            {
                // Refused by USER CHOICE (this device left it and asked not to be re-added).
                // Deliberately NOT the pending-removal path, so forced startup cannot report
                // the user action as a cleanup cancellation conflict.
                if (_optOutRefusalsReported.Add(folderId))
                {
                    var why =
                        $"Auto-discovery refused folder '{displayName}' ({folderId}): removed from this device by the user. " +
                        "The account still reports it as enabled here, so the local record is what is holding it off.";
                    DiagLog.Step("DISCOVER", why);
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(why, "folder-discovery", "folder-discovery-device-opt-out");
                    ShowToast(
                        Loc.T("Main_ToastTitle_Folders"),
                        Loc.TF("Main_FolderHeldOffThisDevice", displayName));
                }
                return false;
            }

            // Slow join/startup work holds this key while it is between the pending-removal
            // latch and the DeviceRecord commit. A forced startup that observes this fails closed
            // instead of claiming a folder while local replacement is publishing its membership.
            if (_foldersBeingAdded.Contains(folderId))
                return false;

            // Re-bind a retained-disconnect stop to its EXACT signed-out identity and persisted
            // service link. A server URL without that server's user/device key material, or a
            // stale in-memory client folder shell, is NOT proof that this is the same identity.
            var stoppedBinding = _stoppedFolderBindings.LastOrDefault(binding =>
                binding.UserId == GetConfiguredUserId() &&
                binding.ServerUrl ==
                    RelayEndpointResolver.ResolveApiBaseUrl(
                        _auth.ServerUrl.TrimEnd('/')) &&
                binding.Folder.FolderId == folderId);
            // The binding must match the configured user, the resolved API URL of the stored
            // server and the folder id; the last matching entry is used. It restores its own
            // stored local path, not the freshly derived one.
            if (stoppedBinding != null)
            {
                if (SyncRootOverlapPolicy.FindConflict(
                        stoppedBinding.Folder.LocalPath,
                        ActiveRootPaths(folderId)) is not null)
                {
                    return false;
                }

                // The stored entry is copied with the new display name and unpaused, then its
                // binding is removed so it cannot be restored twice.
                _folders.Add(stoppedBinding.Folder with { DisplayName = displayName, Paused = false });
                _stoppedFolderBindings.Remove(stoppedBinding);
                return true;
            }

            // Collision resolution runs first, so the overlap check below tests the final path
            // that would be created.
            localPath = ResolveIncomingFolderPathCollision(localPath, folderId);

            SyncRootConflict? incomingRootConflict = SyncRootOverlapPolicy.FindConflict(
                localPath,
                ActiveRootPaths(folderId));
            if (incomingRootConflict != null)
            {
                var why = $"Auto-discovered folder '{displayName}' ({folderId}) not materialized at '{localPath}': {SyncRootOverlapPolicy.Describe(incomingRootConflict)}";
                DiagLog.Step("DISCOVER", why);
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(why, "folder-discovery", "folder-discovery-root-overlap");
                return false;
            }

            // The directory exists before FolderServiceBinding.Prepare inspects the retained
            // internal sync state at that path.
            Directory.CreateDirectory(localPath);
            // Prepare the retained internal sync state before this entry can claim the
            // local root: retire stale residue or refuse a foreign binding.
            var bindingResult = FolderServiceBinding.Prepare(
                localPath,
                folderId,
                ownershipComplete: true,
                ParkedFolderIds());
            // A refused binding keeps the folder out of _folders, so no agent is started for it.
            if (bindingResult == FolderServiceBindingResult.Refused)
            {
                DiagLog.Fail("DISCOVER", "service-binding", $"could not prepare retained path '{localPath}' for folder {folderId}", null);
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Auto-discovered folder was not started because its retained internal sync state could not be safely rebound.", "folder-discovery", "folder-discovery-service-binding-refused");
                return false;
            }
            // A reset is only logged; the entry is still added below.
            if (bindingResult == FolderServiceBindingResult.Reset)
                DiagLog.Ok("DISCOVER", $"reset stale internal sync state before binding retained path to folder {folderId}");

            _folders.Add(
                LauncherHelpers.CreateMaterializedAutoDiscoveredFolderEntry(
                    localPath,
                    folderId,
                    displayName));
            return true;
        }

        /// <summary>
        /// No identity returns true; an identity with an Ok outcome returns false; an identity with
        /// any other outcome returns true.
        /// </summary>
        internal static bool ShouldRecordDeviceFolderOptOut(
            bool hasServerIdentity,
            SubscriptionOutcome outcome)
        {
            // No server identity => the local opt-out is the only record there is.
            return !hasServerIdentity || outcome != SubscriptionOutcome.Ok;
        }

        /// <summary>
        /// The folder id is matched ordinally, as is, against the pending-removal list.
        /// </summary>
        private bool IsFolderRemovalPending(string folderId)
            => PendingFolderRemovalIds().Contains(folderId, StringComparer.Ordinal);

        /// <summary>
        /// Both sides are trimmed and blanks dropped. Example: live [" a", "b", "a", "c"] with
        /// pending ["b"] gives ["a", "c"], duplicates removed in input order.
        /// </summary>
        internal static List<string> ExcludePendingFolderRemovalIds(
            IEnumerable<string> folderIds,
            IReadOnlyCollection<string> pendingFolderIds)
        {
            var pending = pendingFolderIds
                .Select(folderId => (folderId ?? string.Empty).Trim())
                .Where(folderId => folderId.Length > 0)
                .ToHashSet(StringComparer.Ordinal);
            return folderIds
                .Select(folderId => (folderId ?? string.Empty).Trim())
                .Where(folderId => folderId.Length > 0 && !pending.Contains(folderId))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Selects a fallback folder for an account-link invite launch, never handing out
        /// a folder whose removal is still pending.
        /// </summary>
        internal static string? SelectNonPendingFolderForAccountLinkInvite(
            string? currentFolderId,
            IEnumerable<string> liveFolderIds,
            IReadOnlyCollection<string> pendingFolderIds)
        {
            // The current id is trimmed; if it is pending, null is passed instead, so the
            // presenter chooses only among live ids with pending ones excluded.
            var pending = pendingFolderIds
                .Select(folderId => (folderId ?? string.Empty).Trim())
                .ToHashSet(StringComparer.Ordinal);
            string current = (currentFolderId ?? string.Empty).Trim();
            return DeviceListHomePresenter.SelectFolderForAccountLinkInvite(
                pending.Contains(current) ? null : current,
                ExcludePendingFolderRemovalIds(liveFolderIds, pendingFolderIds));
        }
    }
}
