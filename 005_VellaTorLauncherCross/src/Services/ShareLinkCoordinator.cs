/*
 * Coordinates share-link uploads, listing and revocation against a relay server for the signed-in
 * account. UploadAsync validates its inputs and claims a new upload generation, which cancels any
 * earlier upload. It then resolves the account session and content hash. A persisted retry-intent
 * store then either resumes a matching earlier operation with its stored encryption key and nonce
 * prefix, or creates and durably saves a fresh one before anything is sent. After every await the
 * operation is rechecked against the generation counter, the closed flag, the custody check and an
 * optional account-generation gate, and a superseded operation returns a lifecycle-ended outcome.
 * All mutable state sits behind one lock object, and Close cancels everything for good.
 */
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

internal sealed class ShareLinkCoordinator
{
    /// <summary>
    /// Sent as the download cap in every upload request; callers cannot change it per call.
    /// </summary>
    private const int MaxDownloads = 10;
    /// <summary>
    /// Guards _closed, _uploadGeneration, _activeUploadCancellation, _retryIdentity and the
    /// stale-id set. It is held only for short synchronous sections, never across an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Used directly by ListAsync with the normalized server URL, and by the legacy session
    /// resolver with the API base URL.
    /// </summary>
    private readonly Func<string, Task<string?>> _resolveFreshAccountBearer;
    private readonly Func<string, Task<ShareLinkAccountSession?>> _resolveAccountSession;
    /// <summary>
    /// Receives the canonical file path and the upload's token. Its result becomes part of the
    /// upload identity and is compared case-insensitively in MatchesIdentity.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string>> _resolveContentHash;
    /// <summary>
    /// Takes a bearer token and a timeout. Uploads use ten minutes, while list and revoke use
    /// fifteen seconds and dispose the client themselves.
    /// </summary>
    private readonly Func<string, TimeSpan, HttpClient> _clientFactory;
    private readonly Func<ShareLinkUploadTransportRequest, Task<ShareLinkChunkedUploader.Outcome>> _upload;
    /// <summary>
    /// Consulted only by ResolveLegacyAccountSessionAsync. The default returns an empty scope,
    /// which makes that resolver report no session.
    /// </summary>
    private readonly Func<string?> _resolveAccountScope;
    /// <summary>
    /// Must return true only when the completed link was durably stored. With the default (always
    /// false), a finished upload keeps its retry intent and keys.
    /// </summary>
    private readonly Func<ShareLinkLocalRecovery, bool> _persistCompletedLink;
    /// <summary>
    /// Optional. When null, no account generation is captured, and the currency checks skip that
    /// condition.
    /// </summary>
    private readonly AccountGenerationGate? _accountGenerationGate;
    private readonly ShareLinkRetryIntentStore _retryIntentStore;
    /// <summary>
    /// Cancelled once by Close. Every upload token is linked to it, and ListAsync and RevokeAsync
    /// pass it to their requests.
    /// </summary>
    private readonly CancellationTokenSource _lifecycleCancellation = new();
    /// <summary>
    /// Operation ids whose refused intent could not be removed from the store. UploadAsync checks
    /// this set before sending, so a known-refused id is retired instead of being posted again.
    /// </summary>
    private readonly HashSet<string> _unclearedStaleOperationIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Token source of the newest upload. ReplaceActiveUploadCancellation replaces it, and
    /// UploadAsync's finally clears it only if it still belongs to that call.
    /// </summary>
    private CancellationTokenSource? _activeUploadCancellation;
    /// <summary>
    /// Incremented once per UploadAsync call that passes validation. An operation whose captured
    /// generation differs has been superseded by a later call.
    /// </summary>
    private long _uploadGeneration;
    private bool _closed;
    /// <summary>
    /// Hot copy of the last committed upload identity, with its key and nonce-prefix arrays. It is
    /// zeroed whenever it is dropped or replaced.
    /// </summary>
    private UploadIdentityWithId? _retryIdentity;

    public ShareLinkCoordinator(
        Func<string, Task<string?>> resolveFreshAccountBearer,
        Func<string, TimeSpan, HttpClient> clientFactory,
        Func<ShareLinkUploadTransportRequest, Task<ShareLinkChunkedUploader.Outcome>>? upload = null,
        ShareLinkRetryIntentStore? retryIntentStore = null,
        Func<string?>? resolveAccountScope = null,
        Func<string, Task<ShareLinkAccountSession?>>? resolveAccountSession = null,
        Func<string, CancellationToken, Task<string>>? resolveContentHash = null,
        AccountGenerationGate? accountGenerationGate = null,
        Func<ShareLinkLocalRecovery, bool>? persistCompletedLink = null)
    {
        // Only the bearer resolver and the client factory are mandatory; every other dependency
        // has a default.
        _resolveFreshAccountBearer = resolveFreshAccountBearer
            ?? throw new ArgumentNullException(nameof(resolveFreshAccountBearer));
        _clientFactory = clientFactory
            ?? throw new ArgumentNullException(nameof(clientFactory));
        _upload = upload ?? UploadWithCoreUploaderAsync;
        _resolveAccountScope = resolveAccountScope ?? (static () => string.Empty);
        _persistCompletedLink = persistCompletedLink ?? (static _ => false);
        // The default builds a session from the bearer resolver plus the account-scope function.
        _resolveAccountSession = resolveAccountSession ?? ResolveLegacyAccountSessionAsync;
        _resolveContentHash = resolveContentHash ?? ShareLinkChunkedUploader.ComputeContentHashAsync;
        _retryIntentStore = retryIntentStore ?? new ShareLinkRetryIntentStore();
        _accountGenerationGate = accountGenerationGate;
    }

    /// <summary>
    /// Cancels only the in-flight upload and leaves the coordinator open, so that upload reports
    /// Cancelled rather than lifecycle-ended.
    /// </summary>
    public void CancelUpload()
    {
        lock (_gate)
        {
            _activeUploadCancellation?.Cancel();
        }
    }

    /// <summary>
    /// Idempotent and permanent. Afterwards UploadAsync and RevokeAsync return lifecycle-ended
    /// outcomes, and ListAsync returns null.
    /// </summary>
    public void Close()
    {
        lock (_gate)
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            _lifecycleCancellation.Cancel();
            _activeUploadCancellation?.Cancel();
        }
    }

    /// <summary>
    /// Returns an outcome value instead of throwing for bad input, a missing session or storage
    /// problems. An identity is resolved and persisted before the transport call, and at most two
    /// transport calls happen per invocation.
    /// </summary>
    public async Task<ShareLinkUploadOutcome> UploadAsync(
        string serverUrl,
        string filePath,
        string? recipientEmail,
        int expiresInHours,
        IProgress<int> progress,
        string? noteText = null)
    {
        // TrimEnd strips every trailing slash, so "a//" becomes "a". The URL must then parse as
        // absolute, which requires a scheme.
        var normalizedServerUrl = serverUrl.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(normalizedServerUrl) ||
            !Uri.TryCreate(normalizedServerUrl, UriKind.Absolute, out _))
        {
            return ShareLinkUploadOutcome.CreateInvalidRequest();
        }

        // A value that normalizes to null is accepted as "no recipient". Only a non-null address
        // that fails validation is rejected.
        if (!TryNormalizeOptionalEmail(recipientEmail, out var normalizedEmail))
        {
            return ShareLinkUploadOutcome.CreateInvalidRecipient();
        }

        // No rejection branch here: whatever text the validator hands back is what gets sent and
        // compared.
        var normalizedNoteResult = TransferNoteText.Validate(noteText);
        var normalizedNote = normalizedNoteResult.Text;

        // Checked before claiming a generation, so a closed coordinator never creates a new token
        // source.
        if (IsClosed())
        {
            return ShareLinkUploadOutcome.CreateLifecycleEnded();
        }

        // The session is resolved against the API base URL. The upload, intents and recovery link
        // all use normalizedServerUrl.
        var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(normalizedServerUrl);
        // Cancels any earlier upload and bumps the generation. The earlier call's next IsCurrent
        // check fails, so it returns lifecycle-ended.
        var operation = ReplaceActiveUploadCancellation();
        try
        {
            var session = await _resolveAccountSession(apiServerUrl);
            // Every await below is followed by this same currency check. A call superseded
            // meanwhile stops before touching the store or the network.
            if (!IsCurrent(operation))
            {
                return ShareLinkUploadOutcome.CreateLifecycleEnded();
            }

            if (session == null)
            {
                return ShareLinkUploadOutcome.CreateNoSession();
            }

            // The account scope is the trimmed owner id. An empty owner or a blank bearer is
            // treated exactly like a missing session.
            var accountScope = NormalizeAccountScope(session.OwnerUserId);
            if (accountScope.Length == 0 ||
                string.IsNullOrWhiteSpace(session.BearerToken))
            {
                return ShareLinkUploadOutcome.CreateNoSession();
            }

            // The canonical path is what gets hashed, matched against intents and recorded.
            // Failure returns before any network request.
            if (!ShareLinkPathIdentity.TryCanonicalize(filePath, out var canonicalFilePath, out var pathIdentityProblem))
            {
                DiagLog.Fail("SHARELINK", "path-identity",
                    "could not establish a file identity for this path (" + pathIdentityProblem + "); no request was sent");
                return ShareLinkUploadOutcome.CreateRetryStateUnavailable();
            }

            // Identity is the content digest, so an edited file can never inherit
            // the earlier operation.
            var contentHash = await _resolveContentHash(canonicalFilePath, operation.Cancellation.Token);
            if (!IsCurrent(operation))
            {
                return ShareLinkUploadOutcome.CreateLifecycleEnded();
            }

            // An unreadable store blocks the upload, because resuming or committing an identity
            // depends on it.
            var loaded = _retryIntentStore.Load();
            if (!loaded.IsAvailable)
            {
                return ShareLinkUploadOutcome.CreateRetryStateUnavailable();
            }

            // A legacy intent carries no key material, so it cannot be resumed.
            // Removing it only allows a fresh operation after the caller has been
            // told an earlier attempt may have created a live link.
            if (_retryIntentStore.HasLegacyMatch(
                normalizedServerUrl, canonicalFilePath, normalizedEmail, expiresInHours))
            {
                var retired = _retryIntentStore.TryRetireLegacyMatch(
                    normalizedServerUrl, canonicalFilePath, normalizedEmail, expiresInHours);
                DiagLog.Fail("SHARELINK", "prior-attempt",
                    "a previous unconfirmed attempt for this file matched; no request was sent " +
                    $"(legacy intent retired={retired})");
                return ShareLinkUploadOutcome.CreatePriorAttemptUnconfirmed();
            }

            // If intents the store classifies as unsafe cannot be retired, the upload stops here.
            if (!_retryIntentStore.TryRetireUnsafeIntents())
            {
                return ShareLinkUploadOutcome.CreateRetryStateUnavailable();
            }

            // Re-read after retirement so the intents used below reflect what the
            // store actually holds now.
            loaded = _retryIntentStore.Load();
            if (!loaded.IsAvailable)
            {
                return ShareLinkUploadOutcome.CreateRetryStateUnavailable();
            }

            if (!IsCurrent(operation))
            {
                return ShareLinkUploadOutcome.CreateLifecycleEnded();
            }

            // Allows one retirement per call, whether triggered by the known-stale set or by a
            // relay refusal. So the loop body runs at most twice and uploads at most twice.
            var staleIntentRetired = false;
            while (true)
            {
                // Yields the operation id, key and nonce prefix, already committed to the store.
                // False covers superseded calls, key mismatches and save failures.
                if (!TryResolveOperationId(
                        normalizedServerUrl,
                        canonicalFilePath,
                        normalizedEmail,
                        expiresInHours,
                        accountScope,
                        contentHash,
                        normalizedNote,
                        loaded.Intents,
                        operation,
                        out var operationId,
                        out var encryptionKey,
                        out var noncePrefix,
                        out var isRetry))
                {
                    return ShareLinkUploadOutcome.CreateRetryStateUnavailable();
                }

                // An identifier the relay has already refused must not be reused.
                // Retire the intent (and its key), then run exactly one fresh
                // operation, so a refusal cannot turn into a loop.
                bool knownStale;
                lock (_gate)
                {
                    // Membership means an earlier RetireStaleIntent failed to clear this id, so
                    // sending it would only be refused again.
                    knownStale = _unclearedStaleOperationIds.Contains(operationId);
                }

                if (knownStale && !staleIntentRetired)
                {
                    staleIntentRetired = true;
                    if (!RetireStaleIntent(
                            accountScope,
                            normalizedServerUrl,
                            canonicalFilePath,
                            normalizedEmail,
                            expiresInHours,
                            operationId,
                            contentHash,
                            normalizedNote))
                    {
                        return ShareLinkUploadOutcome.CreateRetryStateUnavailable();
                    }

                    loaded = _retryIntentStore.Load();
                    if (!loaded.IsAvailable)
                    {
                        return ShareLinkUploadOutcome.CreateRetryStateUnavailable();
                    }

                    continue;
                }

                // Progress reports are dropped once this call is superseded. isRetry lets the
                // wrapper forward the no-retained-chunks signal only for resumed operations.
                var guardedProgress = new GuardedShareProgress(progress, () => IsCurrent(operation), isRetry);
                var uploaded = await _upload(
                    new ShareLinkUploadTransportRequest(
                        normalizedServerUrl,
                        canonicalFilePath,
                        normalizedEmail,
                        MaxDownloads,
                        async () =>
                        {
                            // Called by the transport whenever it needs a bearer. It returns null
                            // once the call is superseded.
                            if (!IsCurrent(operation))
                            {
                                return null;
                            }

                            // The session is re-resolved on each call, and its bearer is returned
                            // only if the owner id still equals accountScope. After an account
                            // switch the provider yields null.
                            var refreshedSession = await _resolveAccountSession(apiServerUrl);
                            return IsCurrent(operation)
                                && refreshedSession != null
                                && string.Equals(refreshedSession.OwnerUserId, accountScope, StringComparison.Ordinal)
                                && !string.IsNullOrWhiteSpace(refreshedSession.BearerToken)
                                    ? refreshedSession.BearerToken.Trim()
                                    : null;
                        },
                        token => _clientFactory(token, TimeSpan.FromMinutes(10)),
                        guardedProgress,
                        operation.Cancellation.Token,
                        expiresInHours,
                        OperationId: operationId,
                        ContentHash: contentHash,
                        NoteText: normalizedNote,
                        EncryptionKey: encryptionKey,
                        NoncePrefix: noncePrefix));

                // A superseded call reports lifecycle-ended even if the transfer finished; nothing
                // is recorded or cleared then.
                if (!IsCurrent(operation))
                {
                    return ShareLinkUploadOutcome.CreateLifecycleEnded();
                }

                // The relay refused this operation id as stale. After retirement, the loop
                // re-resolves and normally gets fresh keys.
                if (uploaded.StaleOperation && !staleIntentRetired)
                {
                    // One fresh operation, never two: a repeated refusal is
                    // surfaced rather than retried.
                    staleIntentRetired = true;
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                        "Share-link relay refused a saved upload operation for good; retiring it and starting fresh.",
                        "sharelink",
                        new[] { "sharelink.stale-intent-retired" });
                    if (!RetireStaleIntent(
                            accountScope,
                            normalizedServerUrl,
                            canonicalFilePath,
                            normalizedEmail,
                            expiresInHours,
                            operationId,
                            contentHash,
                            normalizedNote))
                    {
                        return ShareLinkUploadOutcome.CreateRetryStateUnavailable();
                    }

                    loaded = _retryIntentStore.Load();
                    if (!loaded.IsAvailable)
                    {
                        return ShareLinkUploadOutcome.CreateRetryStateUnavailable();
                    }

                    continue;
                }

                // A failed transfer keeps the saved intent and _retryIdentity, so a later call
                // with the same identity resumes the same operation id and key.
                if (uploaded.SuccessJson == null)
                {
                    return new ShareLinkUploadOutcome(
                        uploaded.Status,
                        uploaded.ErrorBody,
                        null,
                        false,
                        false,
                        false,
                        false,
                        false,
                        false,
                        false,
                        false,
                        uploaded.NoResponse);
                }

                // A null deserialization result skips local recovery and is returned with the
                // persisted flag false.
                var response = JsonSerializer.Deserialize<ShareLinkResponse>(
                    uploaded.SuccessJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                var localRecoveryPersisted = false;

                if (response != null)
                {
                    // The file name is NFC-normalized, so the fragment and the recovery record
                    // carry the composed form whatever form the filesystem returned.
                    var originalFileName = Path.GetFileName(canonicalFilePath).Normalize(NormalizationForm.FormC);
                    // The uploader's plaintext size is preferred; otherwise the file length is
                    // read now.
                    var originalSizeBytes = uploaded.PlainSizeBytes ?? new FileInfo(canonicalFilePath).Length;
                    // Falls back to building the fragment from the key. This must run before the
                    // key arrays are zeroed further down.
                    var completedFragment = uploaded.E2eFragment
                        ?? ShareLinkE2eProtocol.BuildFragment(encryptionKey, originalFileName, originalSizeBytes);
                    response = response with
                    {
                        OriginalFileName = originalFileName,
                        SizeBytes = originalSizeBytes,
                        E2eFragment = completedFragment
                    };

                    try
                    {
                        // The recovery link is the server URL, "/s/", the relay token and the
                        // fragment, so it embeds the key-bearing fragment.
                        localRecoveryPersisted = _persistCompletedLink(new ShareLinkLocalRecovery(
                            response.Id,
                            normalizedServerUrl + "/s/" + response.Token + completedFragment,
                            canonicalFilePath,
                            originalFileName,
                            originalSizeBytes,
                            accountScope,
                            normalizedServerUrl,
                            operationId,
                            normalizedNote));
                    }
                    catch
                    {
                        // Any exception from the persister counts as not persisted and is not
                        // rethrown.
                        localRecoveryPersisted = false;
                    }

                    if (!localRecoveryPersisted)
                    {
                        // Nothing is cleared here: the intent, stored keys and _retryIdentity all
                        // remain, so a retry reuses this operation id.
                        DiagLog.Fail("SHARELINK", "local-recovery-save",
                            "completed link was not durably saved; the same retry identity was retained");
                    }

                    // Only a durably saved link clears its retry intent and keys.
                    else if (_retryIntentStore.TryClear(
                                 new ShareLinkRetryIntent(
                                     accountScope,
                                     normalizedServerUrl,
                                     canonicalFilePath,
                                     normalizedEmail,
                                     expiresInHours,
                                     operationId,
                                     contentHash,
                                     false,
                                     normalizedNote),
                                 out var replacedAliases))
                    {
                        // Clears stored keys for this id and any aliases the store reports as
                        // replaced. encryptionKey and noncePrefix are the same arrays held by
                        // _retryIdentity, so zeroing them wipes that copy too before it is
                        // dropped.
                        ClearE2eKeys(accountScope, replacedAliases.Append(operationId));
                        CryptographicOperations.ZeroMemory(encryptionKey);
                        CryptographicOperations.ZeroMemory(noncePrefix);
                        lock (_gate)
                        {
                            _retryIdentity = null;
                        }
                    }
                }

                // Success outcome: empty error body, the enriched response, and whether local
                // recovery was saved.
                return new ShareLinkUploadOutcome(
                    uploaded.Status,
                    string.Empty,
                    response,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    localRecoveryPersisted,
                    false);
            }
        }
        catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
        {
            return IsCurrent(operation)
                ? ShareLinkUploadOutcome.CreateCancelled()
                : ShareLinkUploadOutcome.CreateLifecycleEnded();
        }
        finally
        {
            lock (_gate)
            {
                // A newer upload may already own the field; clearing it only when it is still ours
                // keeps that upload cancellable.
                if (ReferenceEquals(_activeUploadCancellation, operation.Cancellation))
                {
                    _activeUploadCancellation = null;
                }
            }
            operation.Cancellation.Dispose();
        }
    }

    /// <summary>
    /// Lists the account's share links on the relay (at most 100), or null when there is no account
    /// session, the request failed, or the coordinator was closed.
    /// </summary>
    public async Task<ShareLinksResponse?> ListAsync(string serverUrl, CancellationToken cancellationToken)
    {
        var normalizedServerUrl = serverUrl.Trim().TrimEnd('/');
        if (IsClosed() || string.IsNullOrWhiteSpace(normalizedServerUrl) ||
            !Uri.TryCreate(normalizedServerUrl, UriKind.Absolute, out _))
        {
            return null;
        }

        // The bearer is resolved with the normalized server URL, not the API base URL that
        // UploadAsync uses.
        var bearer = await _resolveFreshAccountBearer(normalizedServerUrl);
        if (string.IsNullOrWhiteSpace(bearer) || IsClosed())
        {
            return null;
        }

        using var client = _clientFactory(bearer, TimeSpan.FromSeconds(15));
        // Either the caller's token or Close aborts the request.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifecycleCancellation.Token);
        try
        {
            using var response = await client.GetAsync(normalizedServerUrl + "/share-links?limit=100", linked.Token);
            // A close that lands during the request discards the result.
            if (!response.IsSuccessStatusCode || IsClosed())
            {
                return null;
            }
            // Names are matched case-insensitively to fill ShareLinksResponse.
            return await System.Net.Http.Json.HttpContentJsonExtensions.ReadFromJsonAsync<ShareLinksResponse>(response.Content,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }, linked.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the caller's token instead of resolving a session. The link id is escaped into the
    /// path.
    /// </summary>
    public async Task<ShareLinkRevokeOutcome> RevokeAsync(string serverUrl, string linkId, string? accountToken)
    {
        var normalizedServerUrl = serverUrl.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(normalizedServerUrl) ||
            !Uri.TryCreate(normalizedServerUrl, UriKind.Absolute, out _))
        {
            return ShareLinkRevokeOutcome.CreateInvalidRequest();
        }

        if (IsClosed())
        {
            return ShareLinkRevokeOutcome.CreateLifecycleEnded();
        }

        if (string.IsNullOrWhiteSpace(accountToken))
        {
            return ShareLinkRevokeOutcome.CreateNoSession();
        }

        using var client = _clientFactory(accountToken, TimeSpan.FromSeconds(15));
        try
        {
            // The request has no body and can be cancelled only by Close.
            using var response = await client.PostAsync(
                normalizedServerUrl + "/share-links/" + Uri.EscapeDataString(linkId) + "/revoke",
                content: null,
                _lifecycleCancellation.Token);
            // If Close happened during the request, lifecycle-ended wins over the actual status.
            return IsClosed()
                ? ShareLinkRevokeOutcome.CreateLifecycleEnded()
                : new ShareLinkRevokeOutcome(response.StatusCode, response.IsSuccessStatusCode, false, false, false);
        }
        catch (OperationCanceledException) when (IsClosed())
        {
            return ShareLinkRevokeOutcome.CreateLifecycleEnded();
        }
    }

    /// <summary>
    /// Null after normalization gives true with a null email. A non-null valid address gives true.
    /// A non-null invalid one gives false and clears the output.
    /// </summary>
    internal static bool TryNormalizeOptionalEmail(string? value, out string? email)
    {
        email = EmailAuthValidation.NormalizeEmail(value);
        if (email is not null &&
            !EmailAuthValidation.IsValidEmail(email))
        {
            email = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs under the lock so cancel, replace and increment are atomic. Example: while generation 3
    /// runs, a new call gets 4 and upload 3 stops being current.
    /// </summary>
    private UploadOperation ReplaceActiveUploadCancellation()
    {
        lock (_gate)
        {
            _activeUploadCancellation?.Cancel();
            // Linked to the lifecycle source so Close also cancels this upload.
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifecycleCancellation.Token);
            _activeUploadCancellation = cancellation;
            return new UploadOperation(
                ++_uploadGeneration,
                cancellation,
                _accountGenerationGate?.Capture());
        }
    }

    /// <summary>
    /// The whole body runs under the lock. There are three paths: hot resume from _retryIdentity, a
    /// persisted intent match using its stored keys, or fresh keys from the store. The last two
    /// commit the intent before returning.
    /// </summary>
    private bool TryResolveOperationId(
        string serverUrl,
        string filePath,
        string? recipientEmail,
        int expiresInHours,
        string accountScope,
        string contentHash,
        string noteText,
        IReadOnlyList<ShareLinkRetryIntent> persistedIntents,
        UploadOperation operation,
        out string operationId,
        out byte[] encryptionKey,
        out byte[] noncePrefix,
        out bool isRetry)
    {
        isRetry = false;
        lock (_gate)
        {
            // A superseded call gets empty outputs, so callers never see stale key material.
            if (!IsCurrent(operation))
            {
                operationId = string.Empty;
                encryptionKey = [];
                noncePrefix = [];
                return false;
            }

            var identity = new UploadIdentity(
                accountScope,
                serverUrl,
                filePath,
                recipientEmail,
                expiresInHours,
                contentHash,
                noteText);
            if (_retryIdentity != null && MatchesIdentity(_retryIdentity.Request, identity))
            {
                // The in-memory identity is only a hot resume path. The protected
                // per-operation files remain authoritative: if either is missing,
                // changed, or damaged, never post with a sensitive fragment that was
                // no longer actually persisted for this operation.
                var retryKeyMatches = _retryIntentStore.TryLoadOrCreateE2eKeys(
                    identity.AccountScope,
                    _retryIdentity.OperationId,
                    allowCreate: false,
                    out var loadedEncryptionKey,
                    out var loadedNoncePrefix)
                    && IsCurrent(operation)
                    && CryptographicOperations.FixedTimeEquals(loadedEncryptionKey, _retryIdentity.EncryptionKey)
                    && CryptographicOperations.FixedTimeEquals(loadedNoncePrefix, _retryIdentity.NoncePrefix);
                // The reloaded copies are wiped either way; only the cached arrays are handed out.
                CryptographicOperations.ZeroMemory(loadedEncryptionKey);
                CryptographicOperations.ZeroMemory(loadedNoncePrefix);
                if (!retryKeyMatches)
                {
                    // On mismatch this call fails outright rather than falling through to the
                    // persisted or fresh paths.
                    CryptographicOperations.ZeroMemory(_retryIdentity.EncryptionKey);
                    CryptographicOperations.ZeroMemory(_retryIdentity.NoncePrefix);
                    _retryIdentity = null;
                    operationId = string.Empty;
                    encryptionKey = [];
                    noncePrefix = [];
                    return false;
                }

                operationId = _retryIdentity.OperationId;
                encryptionKey = _retryIdentity.EncryptionKey;
                noncePrefix = _retryIdentity.NoncePrefix;
                isRetry = true;
                return true;
            }

            // A new identity epoch must be committed before the caller can send it.
            // If durable intent storage fails, zero the provisional key and stop.
            if (_retryIdentity != null)
            {
                // A different identity replaces the cached one: its arrays are wiped, though its
                // persisted intent stays in the store.
                CryptographicOperations.ZeroMemory(_retryIdentity.EncryptionKey);
                CryptographicOperations.ZeroMemory(_retryIdentity.NoncePrefix);
                _retryIdentity = null;
            }

            // Takes the first stored intent whose seven fields match under MatchesIdentity.
            var persistedMatch = persistedIntents.FirstOrDefault(intent => MatchesIdentity(
                new UploadIdentity(
                    intent.AccountScope,
                    intent.ServerUrl,
                    intent.FilePath,
                    intent.RecipientEmail,
                    intent.ExpiresInHours,
                    intent.ContentHash,
                    intent.NoteText),
                identity));
            operationId = persistedMatch?.OperationId ?? "";
            // No match means the store mints a new id and keys. A match loads that id's stored
            // keys and never creates replacements.
            var keyMaterialAvailable = persistedMatch == null
                ? _retryIntentStore.TryCreateFreshE2eKeys(
                    identity.AccountScope,
                    identity.ServerUrl,
                    out operationId,
                    out encryptionKey,
                    out noncePrefix)
                : _retryIntentStore.TryLoadOrCreateE2eKeys(
                    identity.AccountScope,
                    operationId,
                    allowCreate: false,
                    out encryptionKey,
                    out noncePrefix);
            // A missing key or blank id fails the call, with outputs reset to empty.
            if (!keyMaterialAvailable || string.IsNullOrWhiteSpace(operationId))
            {
                encryptionKey = [];
                noncePrefix = [];
                operationId = "";
                return false;
            }

            var pendingIdentity = new UploadIdentityWithId(
                identity,
                operationId,
                encryptionKey,
                noncePrefix);
            // Saved before returning, even for a persisted match, so an id and key never reach the
            // relay unrecorded.
            if (!TrySaveCurrentIntent(operation, new ShareLinkRetryIntent(
                    identity.AccountScope,
                    identity.ServerUrl,
                    identity.FilePath,
                    identity.RecipientEmail,
                    identity.ExpiresInHours,
                    operationId,
                    identity.ContentHash,
                    false,
                    identity.NoteText)))
            {
                CryptographicOperations.ZeroMemory(encryptionKey);
                CryptographicOperations.ZeroMemory(noncePrefix);
                encryptionKey = [];
                noncePrefix = [];
                operationId = string.Empty;
                return false;
            }

            // True only for a persisted match here. A freshly minted operation reports isRetry
            // false.
            isRetry = persistedMatch != null;
            _retryIdentity = pendingIdentity;
            return true;
        }
    }

    /// <summary>
    /// Retire an intent the relay has refused as a replay, together with the key it
    /// alone referenced. Retained forever the pair would pin every future upload of
    /// an unchanged file to a dead identifier.
    /// </summary>
    private bool RetireStaleIntent(
        string accountScope,
        string serverUrl,
        string filePath,
        string? recipientEmail,
        int expiresInHours,
        string operationId,
        string contentHash,
        string noteText)
    {
        // Removes exactly the intent tuple that was refused; the false flag is the same one used
        // when saving.
        if (!_retryIntentStore.TryClear(
                new ShareLinkRetryIntent(
                    accountScope,
                    serverUrl,
                    filePath,
                    recipientEmail,
                    expiresInHours,
                    operationId,
                    contentHash,
                    false,
                    noteText),
                out var replacedAliases))
        {
            bool firstFailure;
            lock (_gate)
            {
                // Add returns true only the first time, so each id is logged as a failure once and
                // as a plain line afterwards.
                firstFailure = _unclearedStaleOperationIds.Add(operationId);
            }

            if (firstFailure)
            {
                // One line per refused operation. The retry path stays silent rather
                // than echoing a failure it keeps hitting.
                DiagLog.Fail("SHARELINK", "stale-intent-retire",
                    "a refused share-link intent could not be removed");
            }
            else
            {
                DiagLog.Write("[SHARELINK] stale-intent-retire retry: refused intent still could not be removed");
            }

            return false;
        }

        // On success the id leaves the known-stale set, so a future upload may send it again if
        // the store returns it.
        lock (_gate)
        {
            _unclearedStaleOperationIds.Remove(operationId);
            // Only a cached identity for this same id is dropped; any other cached identity is
            // kept.
            if (_retryIdentity is { } identity && identity.OperationId == operationId)
            {
                CryptographicOperations.ZeroMemory(identity.EncryptionKey);
                CryptographicOperations.ZeroMemory(identity.NoncePrefix);
                _retryIdentity = null;
            }
        }

        // Keys for the retired id and any replaced aliases are cleared after the intent is gone.
        ClearE2eKeys(accountScope, replacedAliases.Append(operationId));
        return true;
    }

    private void ClearE2eKeys(string accountScope, IEnumerable<string> operationIds)
    {
        // Distinct with ordinal comparison keeps an alias equal to the operation id from being
        // cleared twice. Failures are logged per id, not returned.
        foreach (var operationId in operationIds.Distinct(StringComparer.Ordinal))
        {
            if (!_retryIntentStore.TryClearE2eKeys(accountScope, operationId))
            {
                DiagLog.Fail("SHARELINK", "retry-key-clear",
                    "share-link key could not be removed from protected storage");
            }
        }
    }

    private bool TrySaveCurrentIntent(UploadOperation operation, ShareLinkRetryIntent intent)
    {
        // Stays empty when no save is attempted, so no keys are cleared then.
        IReadOnlyList<string> replacedAliases = Array.Empty<string>();
        bool saved;
        // With a gate and a captured generation, the gate checks the account generation itself, so
        // the inner check skips it.
        if (operation.AccountGeneration is { } accountGeneration && _accountGenerationGate is not null)
        {
            // Saving through the account-generation gate keeps an account switch
            // from interleaving with this save.
            saved = _accountGenerationGate.TryExecuteIfCurrent(
                accountGeneration,
                () => IsCurrentWithoutAccountGeneration(operation)
                    && _retryIntentStore.TrySave(intent, out replacedAliases));
        }
        else
        {
            // When reached from TryResolveOperationId, the lock is already held. IsCurrent's
            // nested lock re-enters, since Monitor locks are reentrant for the owning thread.
            saved = IsCurrent(operation) && _retryIntentStore.TrySave(intent, out replacedAliases);
        }

        if (saved)
        {
            // Keys belonging to aliases that this save replaced are removed.
            ClearE2eKeys(intent.AccountScope, replacedAliases);
        }

        return saved;
    }

    /// <summary>
    /// Checks only the closed flag and the upload generation.
    /// </summary>
    private bool IsCurrentWithoutAccountGeneration(UploadOperation operation)
    {
        lock (_gate)
        {
            return !_closed && operation.Generation == _uploadGeneration;
        }
    }

    /// <summary>
    /// Example: an operation that captured account generation 7 fails once the gate moves past 7.
    /// One that captured nothing passes that condition.
    /// </summary>
    private bool IsCurrent(UploadOperation operation)
    {
        lock (_gate)
        {
            // An upload stays current only while this process holds key custody.
            return !_closed
                && MacOwnKeyCustody.IsCurrentProcessCustody()
                && operation.Generation == _uploadGeneration
                && (!operation.AccountGeneration.HasValue
                    || _accountGenerationGate?.IsCurrent(operation.AccountGeneration.Value) == true);
        }
    }

    private bool IsClosed()
    {
        lock (_gate)
        {
            return _closed;
        }
    }

    /// <summary>
    /// Null or whitespace becomes empty; anything else is trimmed, so " u1 " becomes "u1".
    /// </summary>
    private static string NormalizeAccountScope(string? accountScope) =>
        string.IsNullOrWhiteSpace(accountScope) ? string.Empty : accountScope.Trim();

    /// <summary>
    /// The bearer is resolved before the scope. An empty scope or a blank token yields no session.
    /// </summary>
    private async Task<ShareLinkAccountSession?> ResolveLegacyAccountSessionAsync(string apiServerUrl)
    {
        var token = await _resolveFreshAccountBearer(apiServerUrl);
        var scope = NormalizeAccountScope(_resolveAccountScope());
        if (scope.Length == 0)
        {
            return null;
        }

        return string.IsNullOrWhiteSpace(token)
            ? null
            : new ShareLinkAccountSession(scope, token.Trim());
    }

    /// <summary>
    /// Ordinal comparison except for the path (equivalence check) and the hash (case-insensitive,
    /// so "AB" matches "ab"). A null note equals an empty note, and two null emails match.
    /// </summary>
    private static bool MatchesIdentity(UploadIdentity left, UploadIdentity right) =>
        string.Equals(left.AccountScope, right.AccountScope, StringComparison.Ordinal)
        && string.Equals(left.ServerUrl, right.ServerUrl, StringComparison.Ordinal)
        && ShareLinkPathIdentity.PathsEquivalent(left.FilePath, right.FilePath)
        && string.Equals(left.RecipientEmail, right.RecipientEmail, StringComparison.Ordinal)
        && left.ExpiresInHours == right.ExpiresInHours
        && string.Equals(left.ContentHash, right.ContentHash, StringComparison.OrdinalIgnoreCase)
        && string.Equals(left.NoteText ?? string.Empty, right.NoteText ?? string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Maps each request field onto the core uploader. A null key or nonce throws while the
    /// arguments are evaluated, before the uploader runs.
    /// </summary>
    private static Task<ShareLinkChunkedUploader.Outcome> UploadWithCoreUploaderAsync(
        ShareLinkUploadTransportRequest request) =>
        ShareLinkChunkedUploader.UploadAsync(
            request.ServerUrl,
            request.FilePath,
            request.RecipientEmail,
            request.MaxDownloads,
            request.TokenProvider,
            request.ClientFactory,
            request.Progress,
            request.CancellationToken,
            expiresInHours: request.ExpiresInHours,
            noteText: request.NoteText,
            operationId: request.OperationId,
            expectedContentHash: request.ContentHash,
            encryptionKey: request.EncryptionKey
                ?? throw new InvalidOperationException("Share-link E2E key is missing."),
            noncePrefix: request.NoncePrefix
                ?? throw new InvalidOperationException("Share-link E2E nonce is missing."));

    /// <summary>
    /// Snapshot of one UploadAsync call: its upload generation, its own token source, and the
    /// account generation captured at claim time.
    /// </summary>
    private sealed record UploadOperation(
        long Generation,
        CancellationTokenSource Cancellation,
        long? AccountGeneration);

    /// <summary>
    /// Every field must match for an earlier operation id and key to be reused.
    /// </summary>
    private sealed record UploadIdentity(
        string AccountScope,
        string ServerUrl,
        string FilePath,
        string? RecipientEmail,
        int ExpiresInHours,
        string ContentHash,
        string? NoteText = null);

    /// <summary>
    /// The key arrays are shared with the caller, not copied, so zeroing either side wipes both.
    /// </summary>
    private sealed record UploadIdentityWithId(
        UploadIdentity Request,
        string OperationId,
        byte[] EncryptionKey,
        byte[] NoncePrefix);

    /// <summary>
    /// Forwards progress only while the owning upload is current. The no-retained-chunks signal
    /// passes only for retries whose inner reporter implements the interface.
    /// </summary>
    private sealed class GuardedShareProgress : IShareLinkUploadProgress, IProgress<int>
    {
        private readonly IProgress<int> _inner;
        private readonly Func<bool> _isCurrent;
        private readonly bool _isRetry;

        public GuardedShareProgress(IProgress<int> inner, Func<bool> isCurrent, bool isRetry)
        {
            _inner = inner;
            _isCurrent = isCurrent;
            _isRetry = isRetry;
        }

        public void Report(int value)
        {
            // Evaluated on every report, and each evaluation takes the coordinator's lock through
            // IsCurrent.
            if (_isCurrent())
            {
                _inner.Report(value);
            }
        }

        public void ReportNoRetainedChunks()
        {
            if (_isRetry && _isCurrent() && _inner is IShareLinkUploadProgress completed)
            {
                completed.ReportNoRetainedChunks();
            }
        }
    }
}
