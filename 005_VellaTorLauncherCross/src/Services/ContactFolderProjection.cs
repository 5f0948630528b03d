/*
 * Turns the authority's contact and folder payload into a local snapshot, and keeps a snapshot
 * store current with it. The client resolves an account token, calls GET /me/contacts and sorts
 * each failure (a 404 with or without a reason code, other refusals, exceptions) into either a
 * refresh failure or an unavailable mark on the store. On success it deserializes the body and
 * passes it to the adapter, whose result is applied to the store. A generation counter guarded by
 * one lock is shared by every refresh and by CancelInFlight, so only the most recently started
 * refresh may write to the store.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Pure adapter from the wire shape served by <c>GET /me/contacts</c> to the cross-platform
/// projection model. No I/O, no UI state.
/// </summary>
public static class ContactFolderProjectionAdapter
{
    /// <summary>Projects an authority snapshot into the cross-platform contact/folder model.</summary>
    public static ContactFolderSnapshot ToSnapshot(MeContactsSnapshotWire wire, Func<string, string>? resolveLocalPath = null)
    {
        // A null payload yields Empty, with revision 0 and no contacts or folders. This also
        // covers a response body of JSON null, because the client passes the deserialized value
        // through unchecked.
        if (wire == null)
        {
            return ContactFolderSnapshot.Empty;
        }

        // Merges duplicate contact rows into one status per user id. If every row for an id parses
        // to the same status, that status is kept. For example, two rows for the same id whose
        // statuses parse differently give Unknown. Rows with a blank id are skipped.
        var contactStatuses = (wire.Contacts ?? new List<ContactSummaryWire>())
            .Where(contact => !string.IsNullOrWhiteSpace(contact.ContactUserId))
            .GroupBy(contact => contact.ContactUserId!, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    // Distinct runs over the parsed values, so raw strings that parse to the same
                    // status still count as agreement.
                    var verdicts = group.Select(contact => ContactFolderVocabulary.ParseContactStatus(contact.Status)).Distinct().ToArray();
                    return verdicts.Length == 1 ? verdicts[0] : ContactStatus.Unknown;
                },
                StringComparer.Ordinal);
        // Folders this account owns. The access filter below uses this set to decide which pending
        // rows to keep.
        var ownedFolderIds = (wire.FolderOverviews ?? new List<FolderOverviewWire>())
            .Where(folder => folder.IsOwner && !string.IsNullOrWhiteSpace(folder.FolderId))
            .Select(folder => folder.FolderId)
            .ToHashSet(StringComparer.Ordinal);

        // Builds one access per row that has both ids. The folder name falls back to the folder
        // id, and the person's name is trimmed or becomes null. A row's own contact status wins;
        // only a null one falls back to the merged per-contact status, or Unknown. Pending rows
        // survive only for folders in ownedFolderIds.
        var accesses = (wire.ContactFolderAccesses ?? new List<ContactFolderAccessWire>())
            .Where(access => !string.IsNullOrWhiteSpace(access.ContactUserId) && !string.IsNullOrWhiteSpace(access.FolderId))
            .Select(access => new FolderPersonAccess(
                access.FolderId,
                string.IsNullOrWhiteSpace(access.FolderDisplayName) ? access.FolderId : access.FolderDisplayName,
                access.ContactUserId,
                ContactFolderVocabulary.ParseRole(access.Role),
                ContactFolderVocabulary.ParseMembershipState(access.MembershipStatus),
                access.IsFolderOwner,
                string.IsNullOrWhiteSpace(access.DisplayName) ? null : access.DisplayName.Trim(),
                access.SourceInvitationId,
                access.ContactStatus is null
                    ? contactStatuses.GetValueOrDefault(access.ContactUserId, ContactStatus.Unknown)
                    : ContactFolderVocabulary.ParseContactStatus(access.ContactStatus)))
            .Where(access => access.State != MembershipState.Pending || ownedFolderIds.Contains(access.FolderId))
            .ToList();

        // The same access objects are indexed twice, by contact and by folder. Ordinal grouping
        // keeps wire order within each group and treats ids that differ only in case as distinct.
        var accessesByContact = accesses
            .GroupBy(a => a.ContactUserId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<FolderPersonAccess>)g.ToList(), StringComparer.Ordinal);
        var accessesByFolder = accesses
            .GroupBy(a => a.FolderId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<FolderPersonAccess>)g.ToList(), StringComparer.Ordinal);

        // Unlike the status map, contacts are not deduplicated. Each wire row with an id becomes
        // its own item and parses its own status rather than the merged one.
        var contacts = (wire.Contacts ?? new List<ContactSummaryWire>())
            .Where(contact => !string.IsNullOrWhiteSpace(contact.ContactUserId))
            .Select(contact =>
            {
                var userId = contact.ContactUserId!;
                // A blank display name falls back to the user id. The name is not trimmed, whereas
                // the email below is.
                var displayName = string.IsNullOrWhiteSpace(contact.DisplayName) ? contact.ContactUserId! : contact.DisplayName!;
                var nickname = contact.Nickname;
                var status = ContactFolderVocabulary.ParseContactStatus(contact.Status);
                var presence = ContactFolderVocabulary.ParsePresence(contact.Presence?.State);
                var revision = contact.Revision;
                // A contact with no access rows gets an empty array, never null.
                var folderAccess = accessesByContact.TryGetValue(contact.ContactUserId!, out var byContact)
                    ? byContact
                    : Array.Empty<FolderPersonAccess>();
                var email = string.IsNullOrWhiteSpace(contact.Email) ? null : contact.Email!.Trim();
                var participantId = contact.ParticipantId;
                var canSendFiles = contact.CanSendFiles;

                return new ContactListItem(userId, displayName, nickname, status, presence, revision, folderAccess, email, participantId, canSendFiles);
            })
            .ToList();
        var folders = (wire.FolderOverviews ?? new List<FolderOverviewWire>())
            .Where(folder => !string.IsNullOrWhiteSpace(folder.FolderId))
            .Select(folder =>
            {
                var folderId = folder.FolderId!;
                var displayName = string.IsNullOrWhiteSpace(folder.DisplayName) ? folder.FolderId! : folder.DisplayName!;
                // A missing resolver, or one that returns null, both give an empty local path.
                var localRelativePath = resolveLocalPath?.Invoke(folder.FolderId!) ?? string.Empty;
                var ownerUserId = folder.OwnerUserId ?? string.Empty;
                var ownerDisplayName = folder.OwnerDisplayName ?? string.Empty;
                var isOwner = folder.IsOwner;
                var enabledOwnDeviceCount = folder.EnabledOwnDeviceCount;
                var people = accessesByFolder.TryGetValue(folder.FolderId!, out var byFolder)
                    ? byFolder
                    : Array.Empty<FolderPersonAccess>();
                // This account's own role and membership come from the folder overview, not from
                // the access rows.
                var myRole = ContactFolderVocabulary.ParseRole(folder.MyRole);
                var myMembershipState = ContactFolderVocabulary.ParseMembershipState(folder.MembershipStatus);

                return new FolderAccessItem(folderId, displayName, localRelativePath, ownerUserId, ownerDisplayName, isOwner, enabledOwnDeviceCount, people, myRole, myMembershipState);
            })
            .ToList();

        // The revision is copied from the payload as is; null payloads were already handled above.
        return new ContactFolderSnapshot(wire.SnapshotRevision, contacts, folders);
    }
}

/// <summary>
/// Refreshes the durable contact/folder cache from the shared folders authority
/// (<c>GET /me/contacts</c>) using the Relay account session.
/// </summary>
public sealed class ContactFolderProjectionClient
{
    /// <summary>
    /// Passed to the client factory. The same client also serves the /version probe, so both
    /// requests share this limit.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON bind to the wire types' property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly ContactFolderSnapshotStore _store;
    private readonly Func<string, Task<string?>> _resolveAccountAccessToken;
    private readonly Func<string, TimeSpan, HttpClient> _buildAccountClient;
    private readonly Func<string, string>? _resolveLocalPath;
    private readonly Action<string>? _log;
    /// <summary>
    /// Raised by each refresh start and by CancelInFlight. A refresh may write to the store only
    /// while its captured value still matches.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Ensures the no-session notice is sent once per stretch of missing tokens. Finding a token
    /// clears it.
    /// </summary>
    private bool _noSessionReported;
    private readonly object _generationGate = new();

    /// <summary>
    /// Stable telemetry message for contact/folder projection refresh failures; the exception is
    /// attached as secondary context.
    /// </summary>
    internal const string RefreshFailedTelemetryMessage = "[contacts] projection refresh failed";

    public ContactFolderProjectionClient(
        ContactFolderSnapshotStore store,
        Func<string, Task<string?>> resolveAccountAccessToken,
        Func<string, TimeSpan, HttpClient> buildAccountClient,
        Func<string, string>? resolveLocalPath = null,
        Action<string>? log = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _resolveAccountAccessToken = resolveAccountAccessToken ?? throw new ArgumentNullException(nameof(resolveAccountAccessToken));
        _buildAccountClient = buildAccountClient ?? throw new ArgumentNullException(nameof(buildAccountClient));
        _resolveLocalPath = resolveLocalPath;
        _log = log;
    }

    /// <summary>
    /// Invalidates any in-flight <see cref="RefreshAsync"/> so it will not apply its snapshot to the
    /// store even if the server responds after this call.
    /// </summary>
    public void CancelInFlight()
    {
        // Making every captured generation stale causes later IsCurrent and TryApplyIfCurrent
        // checks in running refreshes to fail.
        lock (_generationGate)
        {
            Interlocked.Increment(ref _generation);
        }
    }

    /// <summary>Fetches and stores the latest projection; a failed fetch marks the store's refresh state.</summary>
    public async Task<bool> RefreshAsync(string serverUrl, CancellationToken cancellationToken = default)
    {
        // Returns before bumping the generation, so an already-cancelled call does not invalidate
        // a refresh that is still running.
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        // Starting a refresh makes any earlier one stale, so the last caller wins.
        var generation = BeginGeneration();
        if (!TryNormalizeServerUrl(serverUrl, out var baseUrl))
        {
            // Even an invalid URL records a failure, but only if this refresh is still current.
            TryMarkRefreshFailed(generation, cancellationToken, "contacts_snapshot_failed");
            return false;
        }

        string? sessionToken;
        try
        {
            sessionToken = await _resolveAccountAccessToken(baseUrl).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A stale refresh exits silently, with no telemetry and no store change.
            if (!IsCurrent(generation, cancellationToken))
            {
                return false;
            }

            Telemetry.CaptureError("[contacts] could not resolve an account session for the projection", ex);
            TryMarkRefreshFailed(generation, cancellationToken, "contacts_snapshot_failed");
            return false;
        }

        if (!IsCurrent(generation, cancellationToken))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            var reportNoSession = false;
            // The flag is read and set under the lock, while the telemetry call stays outside it.
            if (!TryApplyIfCurrent(generation, cancellationToken, () =>
                {
                    if (_noSessionReported)
                    {
                        return;
                    }

                    _noSessionReported = true;
                    reportNoSession = true;
                }))
            {
                return false;
            }

            if (reportNoSession)
            {
                Telemetry.CaptureNotice(
                    "[contacts] projection refresh skipped: no account session",
                    "contacts",
                    new[] { "contacts-projection-no-session" });
            }

            // A missing session still marks the store as failed each time, even when the notice is
            // suppressed.
            TryMarkRefreshFailed(generation, cancellationToken, "contacts_snapshot_failed");
            return false;
        }

        // Clearing the flag lets a later loss of session report again.
        if (!TryApplyIfCurrent(generation, cancellationToken, () => _noSessionReported = false))
        {
            return false;
        }

        try
        {
            // Both the client and the response are disposed on every exit from the try, including
            // early returns.
            using var http = _buildAccountClient(sessionToken, RequestTimeout);
            using var response = await http.GetAsync(baseUrl + "/me/contacts", cancellationToken).ConfigureAwait(false);
            // Any answer below 500 (404/401/403 included) means the account session reached the
            // Relay host.
            if ((int)response.StatusCode < 500)
            {
                // This is recorded before the staleness check, so a superseded refresh still
                // reports recovery.
                Telemetry.RecordNetworkRecovery("contacts-projection");
            }
            if (!IsCurrent(generation, cancellationToken))
            {
                return false;
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // The Relay attributes its own withdrawal explicitly with contacts_unavailable;
                // anything it does not attribute is not read as that withdrawal.
                var reasonCode = await ReadReasonCodeAsync(response, cancellationToken).ConfigureAwait(false);
                if (!IsCurrent(generation, cancellationToken))
                {
                    return false;
                }

                // Only an exact, case-sensitive reason code counts as the Relay withdrawing the
                // feature.
                if (string.Equals(reasonCode, "contacts_unavailable", StringComparison.Ordinal))
                {
                    TryMarkUnavailable(generation, cancellationToken);
                    return false;
                }

                // A bare 404 carries no reason code, so it alone cannot pick between a withdrawn
                // capability and a route this Relay does not have. Ask the Relay's own capability
                // advertisement before naming the feature "unavailable".
                var verdict = await ProbeContactsCapabilityAsync(baseUrl, http, cancellationToken).ConfigureAwait(false);
                if (!IsCurrent(generation, cancellationToken))
                {
                    return false;
                }

                // Only a readable /version that lacks contacts-v1 marks the store unavailable.
                if (verdict == ContactsCapabilityVerdict.NotAdvertised)
                {
                    _log?.Invoke("[contacts] /version does not advertise contacts-v1: feature genuinely unavailable");
                    TryMarkUnavailable(generation, cancellationToken);
                    return false;
                }

                // Both the Advertised and the Unknown verdicts keep the current snapshot by
                // marking a failure instead of unavailability.
                var advertised = verdict == ContactsCapabilityVerdict.Advertised;
                Telemetry.CaptureNotice(
                    advertised
                        ? "[contacts] unattributed HTTP 404 while /version still advertises contacts-v1 — a proxy or route gap, not the contacts kill switch; keeping last-known-good"
                        : "[contacts] unattributed HTTP 404 and /version could not be read — cannot tell a route gap from a withdrawn capability; keeping last-known-good",
                    "contacts",
                    new[] { advertised ? "contacts-projection-404-route-gap" : "contacts-projection-404-unattributed" });
                TryMarkRefreshFailed(generation, cancellationToken, "contacts_snapshot_failed");
                return false;
            }

            if (!response.IsSuccessStatusCode)
            {
                // A 401 skips reading the body and uses the generic code. Other refusals pass the
                // body's reasonCode; for example, a 503 whose body has reasonCode "x" records "x".
                var errorCode = response.StatusCode == HttpStatusCode.Unauthorized
                    ? "contacts_snapshot_failed"
                    : await ReadReasonCodeAsync(response, cancellationToken).ConfigureAwait(false);
                if (!IsCurrent(generation, cancellationToken))
                {
                    return false;
                }

                Telemetry.CaptureNotice(
                    $"[contacts] projection refresh refused (HTTP {(int)response.StatusCode})",
                    "contacts",
                    new[] { $"contacts-projection-http-{(int)response.StatusCode}" });
                TryMarkRefreshFailed(generation, cancellationToken, errorCode);
                return false;
            }

            // Malformed JSON throws and reaches the general handler below. A JSON null becomes
            // Empty, which is then applied.
            var wire = JsonSerializer.Deserialize<MeContactsSnapshotWire>(
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), Json);
            if (!IsCurrent(generation, cancellationToken))
            {
                return false;
            }

            var snapshot = ContactFolderProjectionAdapter.ToSnapshot(wire!, _resolveLocalPath);
            var applied = false;
            // Returns true only if this refresh is still current and the store's Apply reports
            // true.
            return TryApplyIfCurrent(generation, cancellationToken, () => applied = _store.Apply(snapshot)) && applied;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's own cancellation ends here quietly. A cancellation exception
            // raised while the token is not cancelled, such as a timeout, falls through to the
            // general handler.
            return false;
        }
        catch (Exception ex)
        {
            if (!IsCurrent(generation, cancellationToken))
            {
                return false;
            }

            Telemetry.CaptureError(RefreshFailedTelemetryMessage, ex);

            // The log line carries only the exception type name; the full exception goes to
            // telemetry.
            _log?.Invoke($"[contacts] projection refresh failed: {ex.GetType().Name}");
            TryMarkRefreshFailed(generation, cancellationToken, "contacts_snapshot_failed");
            return false;
        }
    }

    /// <summary>
    /// What a Relay answered on its own capability advertisement — the tri-state that keeps
    /// "cannot tell" apart from "the Relay has positively withdrawn contacts-v1".
    /// </summary>
    private enum ContactsCapabilityVerdict
    {
        Advertised,
        NotAdvertised,
        Unknown
    }

    /// <summary>
    /// Reuses the already authenticated client with the same timeout to read the Relay's capability
    /// list.
    /// </summary>
    private static async Task<ContactsCapabilityVerdict> ProbeContactsCapabilityAsync(
        string baseUrl,
        HttpClient http,
        CancellationToken cancellationToken)
    {
        // A null version means the Relay gave no readable answer, which is the Unknown verdict.
        var version = await RelayVersion.ProbeAsync(http, baseUrl, cancellationToken).ConfigureAwait(false);
        // For example, a readable version without contacts-v1 gives NotAdvertised, and no answer
        // at all gives Unknown.
        return version is null
            ? ContactsCapabilityVerdict.Unknown
            : version.Advertises("contacts-v1")
                ? ContactsCapabilityVerdict.Advertised
                : ContactsCapabilityVerdict.NotAdvertised;
    }

    /// <summary>
    /// Reads the <c>reasonCode</c> discriminator from a Relay error body. An unreadable body yields
    /// the generic refresh failure rather than a guess.
    /// </summary>
    private static async Task<string> ReadReasonCodeAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Both filters swallow errors only while the caller's token is not cancelled. A real
        // cancellation propagates to RefreshAsync's cancellation handler.
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // A missing property, or a value that is not a string, falls through to the generic
            // code.
            if (document.RootElement.TryGetProperty("reasonCode", out var code) && code.ValueKind == JsonValueKind.String)
            {
                return code.GetString() ?? "contacts_snapshot_failed";
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // An unreadable body degrades to the generic refresh failure.
        }

        // Reached when the body is unreadable, is not JSON, or has no usable reasonCode.
        return "contacts_snapshot_failed";
    }

    /// <summary>
    /// Returns the incremented value, so the first refresh captures 1.
    /// </summary>
    private int BeginGeneration()
    {
        lock (_generationGate)
        {
            return ++_generation;
        }
    }

    /// <summary>
    /// The lock also orders this read against increments from CancelInFlight and from other
    /// refreshes.
    /// </summary>
    private bool IsCurrent(int generation, CancellationToken cancellationToken)
    {
        lock (_generationGate)
        {
            return generation == _generation && !cancellationToken.IsCancellationRequested;
        }
    }

    /// <summary>
    /// The check and the apply action run under one lock, so no new generation can start between
    /// them. Store calls therefore run while the lock is held.
    /// </summary>
    private bool TryApplyIfCurrent(int generation, CancellationToken cancellationToken, Action apply)
    {
        lock (_generationGate)
        {
            if (generation != _generation || cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            apply();
            return true;
        }
    }

    /// <summary>
    /// The failure is recorded only by a refresh that is still current, so a stale refresh cannot
    /// overwrite newer state.
    /// </summary>
    private bool TryMarkRefreshFailed(int generation, CancellationToken cancellationToken, string? errorCode)
        => TryApplyIfCurrent(generation, cancellationToken, () => _store.MarkRefreshFailed(errorCode));

    /// <summary>
    /// Like TryMarkRefreshFailed, this is dropped for a stale or cancelled refresh.
    /// </summary>
    private bool TryMarkUnavailable(int generation, CancellationToken cancellationToken)
        => TryApplyIfCurrent(generation, cancellationToken, _store.MarkUnavailable);

    /// <summary>
    /// Trims whitespace and every trailing slash so that appending "/me/contacts" gives a single
    /// slash. Empty, relative and non-HTTP(S) inputs fail, leaving baseUrl empty.
    /// </summary>
    private static bool TryNormalizeServerUrl(string? serverUrl, out string baseUrl)
    {
        baseUrl = string.Empty;
        var normalized = (serverUrl ?? string.Empty).Trim().TrimEnd('/');
        if (normalized.Length == 0)
        {
            return false;
        }

        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if ((uri.Scheme != Uri.UriSchemeHttp) && (uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        baseUrl = normalized;
        return true;
    }

}
