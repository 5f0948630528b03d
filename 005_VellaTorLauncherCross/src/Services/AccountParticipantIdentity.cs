/*
 * Resolves the participant GUID for an expected account owner on a relay, trying up to three
 * lookups in order: the owner's identity record, the owner's own contact-clipboard key set, and
 * then the member lists of the given folders. ResolveAsync wraps ResolveCoreAsync in an idle
 * timeout. A shared progress callback re-arms that timeout on each response and each body chunk.
 * Every request goes through ReadAsync, which calls checkCurrent before and after the request,
 * caps the body size and deserializes the JSON. A failed check goes to
 * ManualTransferE2eProtocol.Require with the code manual_e2e_control_unavailable, the same code
 * thrown on a stall, while a 401 raises ManualTransferE2eHttpException.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

internal static class AccountParticipantIdentity
{
    /// <summary>
    /// Web defaults use camelCase, case-insensitive property matching, so OwnerIdentity and the
    /// DTOs bind to JSON names such as userId and participantId.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    // The idle deadline is shared across the lookup and re-armed on every bit of
    // progress, so a live exchange can continue while a stalled one is bounded.
    internal static readonly TimeSpan DefaultDeadline = TimeSpan.FromSeconds(30);

    internal static async Task<Guid> ResolveAsync(
        string expectedOwner, string relay,
        IReadOnlyList<string> folderIds,
        Func<string, CancellationToken, Task<HttpResponseMessage>> get,
        Action<CancellationToken> checkCurrent,
        CancellationToken ct,
        TimeSpan? deadline = null)
    {
        var idle = deadline ?? DefaultDeadline;
        // Linked to the caller's token, so either the caller or the idle timer can cancel the
        // lookup; the source is disposed when the method returns.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bounded.CancelAfter(idle);
        Action progress = () =>
        {
            // Restarts the idle countdown from now. CancelAfter on a disposed source throws
            // ObjectDisposedException, which is swallowed so that a progress call after exit does
            // nothing.
            try { bounded.CancelAfter(idle); }
            catch (ObjectDisposedException) { }
        };
        try
        {
            return await ResolveCoreAsync(
                expectedOwner, relay, folderIds,
                async (path, token) =>
                {
                    var response = await get(path, token);
                    // Headers arriving count as progress before any body is read.
                    progress();
                    return response;
                },
                checkCurrent, progress, bounded.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && bounded.IsCancellationRequested)
        {
            // A stalled lookup is reported the same way as an unavailable relay.
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                $"account participant lookup made no progress for {idle.TotalSeconds:0} s; the caller reports the relay as unavailable",
                "manual-transfer",
                "account-participant-lookup-stalled");
            // Only the idle timer's cancellation reaches here; a cancelled ct fails the filter and
            // propagates as OperationCanceledException.
            throw new ManualTransferE2eException("manual_e2e_control_unavailable");
        }
    }

    // Resolution is identity-first: the owner's own participant identifier, then the
    // participant-key endpoint, then folder metadata for an already-enrolled member.
    private static async Task<Guid> ResolveCoreAsync(
        string expectedOwner, string relay,
        IReadOnlyList<string> folderIds,
        Func<string, CancellationToken, Task<HttpResponseMessage>> get,
        Action<CancellationToken> checkCurrent,
        Action progress,
        CancellationToken ct)
    {
        var owner = await ReadAsync<OwnerIdentity>("/me/quota", get, checkCurrent, progress, ct);
        // A non-200 reply leaves Value null, so the user check fails with it; the user ID must
        // equal expectedOwner exactly (ordinal string equality).
        Require(owner.Value?.UserId == expectedOwner && owner.Status == HttpStatusCode.OK);
        // A participant ID on the identity record ends the lookup with no further requests.
        if (owner.Value.ParticipantId is { } participant) return Parse(participant);

        var own = await ReadAsync<ContactClipboard.ContactClipboardKeySetDto>(
            "/contact-clipboard/v1/me/keyset?includeRekey=true", get, checkCurrent, progress, ct);
        if (own.Status == HttpStatusCode.OK)
        {
            // A 200 means the owner has a key set, and it must name this relay, compared against
            // the normalized relay origin.
            Require(own.Value is not null &&
                own.Value.RelayDomain == VellaTor.Core.Crypto.ContactClipboardCanonical.NormalizeRelayOrigin(relay));
            return own.Value.ToPublicKeySet().ParticipantId;
        }
        // Only 404, meaning no key set, falls through to the folder search; any other status
        // fails.
        Require(own.Status == HttpStatusCode.NotFound);

        Guid? resolved = null;
        // Blank and repeated folder IDs (ordinal) are skipped, so each folder is fetched once.
        foreach (var folder in folderIds.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal))
        {
            var response = await ReadAsync<FolderMembersResponse>(
                "/folders/" + Uri.EscapeDataString(folder) + "/members", get, checkCurrent, progress, ct);
            // Folders that are forbidden or gone are skipped rather than failing the whole lookup.
            if (response.Status is HttpStatusCode.Forbidden or HttpStatusCode.NotFound) continue;
            Require(response.Status == HttpStatusCode.OK && response.Value?.Members is not null);
            Require(response.Value.Members.All(member => member is not null));
            var matches = response.Value.Members.Where(member => member.UserId == expectedOwner).ToArray();
            if (matches.Length == 0) continue;
            // The owner must appear exactly once, on a row for this same folder and with status
            // "active".
            Require(matches.Length == 1 && matches[0].FolderId == folder && matches[0].Status == "active");
            var candidate = Parse(matches[0].ParticipantId);
            // Every folder that lists the owner must agree. For example, folders A and B both
            // yielding the same GUID pass, but differing GUIDs fail.
            Require(resolved is null || resolved == candidate);
            resolved = candidate;
        }
        checkCurrent(ct);
        // Fails when no folder listed the owner.
        Require(resolved is not null);
        return resolved.Value;
    }

    private static async Task<(HttpStatusCode Status, T? Value)> ReadAsync<T>(
        string path, Func<string, CancellationToken, Task<HttpResponseMessage>> get, Action<CancellationToken> checkCurrent,
        Action progress, CancellationToken ct)
    {
        // A cancelled or superseded lookup sends no request; checkCurrent runs again once the
        // reply is in.
        ct.ThrowIfCancellationRequested();
        checkCurrent(ct);
        using var response = await get(path, ct);
        checkCurrent(ct);
        // A 401 escapes as its own exception type instead of the unavailable code; any other
        // non-success status is returned with a default value for the caller to judge.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new ManualTransferE2eHttpException(response.StatusCode);
        if (!response.IsSuccessStatusCode) return (response.StatusCode, default);
        using var body = await response.Content.ReadAsStreamAsync(ct);
        using var bounded = new MemoryStream();
        var buffer = new byte[8192];
        int consumed;
        while ((consumed = await body.ReadAsync(buffer, ct)) != 0)
        {
            // Caps the body at 256 KiB (262,144 bytes), checked before each write: a body of
            // exactly 262,144 bytes passes, and one more byte fails.
            Require(bounded.Length + consumed <= 256 * 1024);
            await bounded.WriteAsync(buffer.AsMemory(0, consumed), ct);
            // Each chunk re-arms the idle timer, so a slow but steady body is not cut off.
            progress();
        }
        bounded.Position = 0;
        // A JSON null body yields a null Value with status 200, which each caller's Require check
        // rejects.
        var value = await JsonSerializer.DeserializeAsync<T>(bounded, Json, ct);
        ct.ThrowIfCancellationRequested();
        checkCurrent(ct);
        return (response.StatusCode, value);
    }

    private static Guid Parse(string participant)
    {
        // Accepts 32 plain hex digits ("N") or the hyphenated form ("D"); the second parse runs
        // only when the first fails.
        Require(Guid.TryParseExact(participant, "N", out var parsed)
                || Guid.TryParseExact(participant, "D", out parsed));
        // The all-zero GUID is rejected as a participant.
        Require(parsed != Guid.Empty);
        return parsed;
    }

    private static void Require(bool condition) =>
        ManualTransferE2eProtocol.Require(condition, "manual_e2e_control_unavailable");

    private sealed record OwnerIdentity(string UserId, string? ParticipantId);
}
