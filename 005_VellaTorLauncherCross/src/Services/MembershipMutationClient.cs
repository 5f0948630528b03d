using System.Security.Cryptography;
using System.Net;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>One card's proof of what actually happened to a membership intent.</summary>
/// <param name="Operation">The exact (folder, contact, grant role) intent.</param>
/// <param name="Outcome">The closed outcome for that intent.</param>
/// <param name="ReasonCode">
/// The server's stable code, or <see langword="null"/>. Server codes are
/// bounded to the <see cref="ContactErrorPresenter"/> allow-list — a code
/// we do not recognise never leaves the server boundary.
/// </param>
public sealed record MembershipMutationResult(
    MembershipChangeOperation Operation,
    MembershipMutationOutcome Outcome,
    string? ReasonCode = null)
{
    /// <summary>Whether the picker may treat the intent as committed.</summary>
    public bool IsSatisfied => Outcome is MembershipMutationOutcome.Applied
        or MembershipMutationOutcome.AlreadySatisfied;
}

/// <summary>
/// The proof of one mediated save: one result per card, or the shared shape of
/// a save that was rejected because another one was already running.
/// </summary>
public sealed record MembershipMutationReport(
    IReadOnlyList<MembershipMutationResult> Results,
    bool WasRejectedAsConcurrent = false)
{
    /// <summary>The shared shape of a save that never ran.</summary>
    public static MembershipMutationReport Concurrent { get; } =
        new(Array.Empty<MembershipMutationResult>(), WasRejectedAsConcurrent: true);

    /// <summary>How many cards applied or were already satisfied.</summary>
    public int SatisfiedCount => Results.Count(result => result.IsSatisfied);

    /// <summary>Whether any card refused, failed, or never ran.</summary>
    public bool HasFailures => Results.Any(result => !result.IsSatisfied);

    /// <summary>Whether there is at least one card and all of them are satisfied.</summary>
    public bool AllSatisfied => Results.Count > 0 && !HasFailures;
}

/// <summary>
/// Apply-all mediator for contact-folder membership edits.
///
/// Every card is submitted on its own over the per-(folder, contact) routes.
/// One card's refusal or send fault is recorded as that card's outcome; the
/// remaining cards still submit. No cross-card atomicity is claimed.
/// </summary>
public sealed class MembershipMutationClient
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    private readonly Func<string, Task<string?>> _resolveAccountAccessToken;
    private readonly Func<string, TimeSpan, HttpClient> _buildAccountClient;
    private readonly Action<string>? _log;
    private int _generation;
    private int _inFlight;

    /// <param name="resolveAccountAccessToken">
    /// Server-scoped owner bearer resolver. A null or empty token stops every
    /// pending operation before it is sent and no fallback identity is used.
    /// </param>
    /// <param name="buildAccountClient">
    /// Builds the bearer-carrying client for an account API call. Injected so the
    /// token is never read from ambient state and tests can stand in for the
    /// network.
    /// </param>
    public MembershipMutationClient(
        Func<string, Task<string?>> resolveAccountAccessToken,
        Func<string, TimeSpan, HttpClient> buildAccountClient,
        Action<string>? log = null)
    {
        _resolveAccountAccessToken = resolveAccountAccessToken
            ?? throw new ArgumentNullException(nameof(resolveAccountAccessToken));
        _buildAccountClient = buildAccountClient
            ?? throw new ArgumentNullException(nameof(buildAccountClient));
        _log = log;
    }

    /// <summary>Whether a mediation is currently in flight.</summary>
    public bool IsBusy => Volatile.Read(ref _inFlight) != 0;

    /// <summary>
    /// Marks the running mediation as superseded; its remaining cards are not sent.
    /// </summary>
    public void CancelInFlight() => Interlocked.Increment(ref _generation);

    /// <summary>
    /// Applies a whole picker intent and reports what actually happened to each
    /// card. Never throws on an expected transport or server failure.
    /// </summary>
    public async Task<MembershipMutationReport> ApplyAsync(
        string serverUrl,
        MembershipChangeRequest request,
        long observedSnapshotRevision,
        CancellationToken cancellationToken = default)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));

        // Only one mediation runs at a time; a second caller gets the shared Concurrent report
        // instead of waiting.
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
            return MembershipMutationReport.Concurrent;

        try
        {
            return await ApplyCoreAsync(serverUrl, request, observedSnapshotRevision, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Released even if ApplyCoreAsync throws, so a fault cannot leave the client busy
            // forever.
            Volatile.Write(ref _inFlight, 0);
        }
    }

    private async Task<MembershipMutationReport> ApplyCoreAsync(
        string serverUrl,
        MembershipChangeRequest request,
        long observedSnapshotRevision,
        CancellationToken cancellationToken)
    {
        // Captured once, so any CancelInFlight after this point stops the remaining cards of this
        // mediation only.
        var generation = Volatile.Read(ref _generation);
        var results = new List<MembershipMutationResult>(request.Operations.Count);

        // Without a usable base URL nothing is sent; every card still gets a result so the report
        // keeps one entry per operation.
        if (!TryNormalizeServerUrl(serverUrl, out var baseUrl))
            return AllNotAttempted(request, results, reasonCode: "contacts_snapshot_failed");

        string? accessToken;
        try
        {
            accessToken = await _resolveAccountAccessToken(baseUrl).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Telemetry.CaptureError(
                "[contacts] could not resolve an account session for a membership change",
                exception);
            return AllNotAttempted(request, results, reasonCode: "contacts_snapshot_failed");
        }

        // Whitespace counts as no token; nothing is sent under a fallback identity.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            Telemetry.CaptureNotice(
                "[contacts] membership change skipped: no account session",
                "contacts",
                fingerprint: ["contacts-membership-no-session"]);
            return AllNotAttempted(request, results, reasonCode: "contacts_snapshot_failed");
        }

        // One client and one token serve every card in this mediation.
        using var http = _buildAccountClient(accessToken, RequestTimeout);

        foreach (var operation in request.Operations)
        {
            // Stop lazily between cards. A superseded intent abandons the rest
            // rather than racing a newer save that no longer agrees with it.
            if (generation != Volatile.Read(ref _generation) || cancellationToken.IsCancellationRequested)
            {
                // Skipped cards are still recorded, keeping results aligned with request
                // operations.
                results.Add(new MembershipMutationResult(operation, MembershipMutationOutcome.NotAttempted));
                continue;
            }

            results.Add(await SubmitAsync(
                    http,
                    baseUrl,
                    operation,
                    operation.IntentRevision ?? observedSnapshotRevision,
                    cancellationToken)
                .ConfigureAwait(false));
        }

        return new MembershipMutationReport(results);
    }

    private async Task<MembershipMutationResult> SubmitAsync(
        HttpClient http,
        string baseUrl,
        MembershipChangeOperation operation,
        long observedSnapshotRevision,
        CancellationToken cancellationToken)
    {
        try
        {
            return operation.Operation switch
            {
                MembershipOperation.Grant =>
                    await GrantAsync(http, baseUrl, operation, observedSnapshotRevision, cancellationToken)
                        .ConfigureAwait(false),
                MembershipOperation.RevokeAccess or MembershipOperation.RevokeInvitation
                    or MembershipOperation.Revoke or MembershipOperation.RemoveEffective =>
                    await RevokeAsync(http, baseUrl, operation, cancellationToken).ConfigureAwait(false),
                _ => new MembershipMutationResult(operation, MembershipMutationOutcome.AlreadySatisfied)
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation or timeout mid-send is reported as not attempted rather than a failure.
            return new MembershipMutationResult(operation, MembershipMutationOutcome.NotAttempted);
        }
        catch (Exception exception)
        {
            // A send fault on one card must not lose the rest. The reason is a
            // fixed code, never the exception.
            Telemetry.CaptureError("[contacts] membership change request failed", exception);
            // Only the exception type name goes to the log, not its message.
            _log?.Invoke("[contacts] membership change failed: " + exception.GetType().Name);
            return new MembershipMutationResult(
                operation,
                MembershipMutationOutcome.Failed,
                ReasonCode: "contacts_snapshot_failed");
        }
    }

    private async Task<MembershipMutationResult> GrantAsync(
        HttpClient http,
        string baseUrl,
        MembershipChangeOperation operation,
        long observedSnapshotRevision,
        CancellationToken cancellationToken)
    {
        // A role that cannot be shared is refused without a request.
        var wireRole = ContactFolderVocabulary.ToShareableWireRole(operation.GrantRole);
        // Refused locally with invalid_role; no request is made.
        if (wireRole is null)
        {
            return new MembershipMutationResult(
                operation,
                MembershipMutationOutcome.Refused,
                ReasonCode: "invalid_role");
        }

        var body = JsonSerializer.Serialize(
            new
            {
                contactUserId = operation.ContactUserId,
                role = wireRole,
                // Retrying the same operation at the same revision reuses its key.
                idempotencyKey = DeriveIdempotencyKey(operation, observedSnapshotRevision)
            });

        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await http
            .PostAsync($"{baseUrl}/folders/{Uri.EscapeDataString(operation.FolderId)}/contact-invitations", content,
                cancellationToken)
            .ConfigureAwait(false);

        if (response.IsSuccessStatusCode)
            return new MembershipMutationResult(operation, MembershipMutationOutcome.Applied);

        var reasonCode = await ReadReasonCodeAsync(response, cancellationToken).ConfigureAwait(false);

        // A conflict that names an existing member is the post-state already
        // holding, so it is a satisfied card and not a refusal.
        if (response.StatusCode == HttpStatusCode.Conflict
            && string.Equals(reasonCode, "already_member", StringComparison.Ordinal))
        {
            return new MembershipMutationResult(
                operation,
                MembershipMutationOutcome.AlreadySatisfied,
                reasonCode);
        }

        return new MembershipMutationResult(operation, ClassifyStatus(response.StatusCode), reasonCode);
    }

    private async Task<MembershipMutationResult> RevokeAsync(
        HttpClient http,
        string baseUrl,
        MembershipChangeOperation operation,
        CancellationToken cancellationToken)
    {
        using var response = await http
            .DeleteAsync(
                $"{baseUrl}/folders/{Uri.EscapeDataString(operation.FolderId)}" +
                $"/members/{Uri.EscapeDataString(operation.ContactUserId)}",
                cancellationToken)
            .ConfigureAwait(false);

        if (response.IsSuccessStatusCode)
            return new MembershipMutationResult(operation, MembershipMutationOutcome.Applied);

        var reasonCode = await ReadReasonCodeAsync(response, cancellationToken).ConfigureAwait(false);

        // Already not a member is the post-state the intent asked for.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new MembershipMutationResult(
                operation, MembershipMutationOutcome.AlreadySatisfied, reasonCode);
        }

        return new MembershipMutationResult(operation, ClassifyStatus(response.StatusCode), reasonCode);
    }

    /// <summary>
    /// A 4xx status is the server's refusal of the card. Anything else — 5xx or
    /// an upstream fault — is a failure on this card.
    /// </summary>
    private static MembershipMutationOutcome ClassifyStatus(HttpStatusCode status) =>
        (int)status >= 400 && (int)status < 500
            ? MembershipMutationOutcome.Refused
            : MembershipMutationOutcome.Failed;

    /// <summary>
    /// Derives a stable key from the operation and its intent revision, so a
    /// retry of the same card reuses it.
    /// </summary>
    internal static string DeriveIdempotencyKey(
        MembershipChangeOperation operation,
        long intentRevision)
    {
        // Fields are joined with the unit separator so values containing each other cannot run
        // together into the same material.
        var material = string.Join(
            '\u001F',
            operation.FolderId,
            operation.ContactUserId,
            operation.Operation.ToString(),
            operation.GrantRole.ToString(),
            intentRevision.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        // Keeps the first 16 bytes of the digest, giving a 32-character lowercase hex key.
        return Convert.ToHexString(digest, 0, 16).ToLowerInvariant();
    }

    private static MembershipMutationReport AllNotAttempted(
        MembershipChangeRequest request,
        List<MembershipMutationResult> results,
        string reasonCode)
    {
        foreach (var operation in request.Operations)
        {
            results.Add(new MembershipMutationResult(
                operation,
                MembershipMutationOutcome.NotAttempted,
                reasonCode));
        }

        return new MembershipMutationReport(results);
    }

    private static async Task<string?> ReadReasonCodeAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(text);

            // reasonCode is checked before code; the first string found decides, even if it is
            // then dropped.
            foreach (var property in new[] { "reasonCode", "code" })
            {
                if (document.RootElement.TryGetProperty(property, out var element)
                    && element.ValueKind == JsonValueKind.String)
                {
                    var code = element.GetString();

                    // Allow-list through the presenter — a code this client does
                    // not recognise is dropped.
                    return ContactErrorPresenter.Present(code).Disposition == ContactErrorDisposition.DropUnknown
                        ? null
                        : code;
                }
            }
        }
        catch
        {
            // Non-JSON or empty bodies carry no reason code — and a swallowed
            // parse fault here must not mask the status it came with.
        }

        return null;
    }

    private static bool TryNormalizeServerUrl(string serverUrl, out string baseUrl)
    {
        baseUrl = string.Empty;
        // Trailing slashes are removed so route paths join with a single slash.
        var trimmed = (serverUrl ?? string.Empty).Trim().TrimEnd('/');
        if (trimmed.Length == 0) return false;

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)) return false;
        // Only http and https bases are accepted.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;

        baseUrl = trimmed;
        return true;
    }
}
