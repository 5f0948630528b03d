/*
 * Fetches one clipboard history event from the user API and writes it to the local clipboard. A
 * 401 causes one workspace session refresh and a single retry. Entries are rejected if they fail
 * the ownership, size, compact-sync or encryption-mode checks. Local-keychain entries are
 * decrypted before being passed to the shared clipboard writer. A helper captures the local
 * clipboard by trying a rich reader first and falling back to a plain reader.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

#pragma warning disable CS0618

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Never throws. Cancellation returns "Clipboard copy cancelled." and any other exception
    /// returns its message. The fetch, deserialization and decryption observe cancellationToken.
    /// The write step gets completionCancellationToken, or CancellationToken.None when it is null.
    /// </summary>
    public async Task<ClipboardHistoryActionResult> CopyHistoryEventToLocalClipboardAsync(long eventId, Action<ClipboardEventPayload>? previewReader = null, CancellationToken cancellationToken = default, CancellationToken? completionCancellationToken = null)
    {
        var ws = SettingsStore.LoadAgentAuthSession(_settings);
        if (ws is null) return ClipboardHistoryActionResult.Failed("Not signed in.");
        var httpClient = AgentApiClient.CreateUserApiClient(_settings);
        var completionTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var completionCtRegistration = completionCancellationToken?.Register(static state => ((CancellationTokenSource)state!).Cancel(), completionTimeout);
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body is streamed into the
            // deserializer rather than buffered first.
            var response = await httpClient.GetAsync($"/api/v1/clipboards/{eventId}", HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            using var _ = response;

            // If the refresh returns null, no retry happens and the original 401 falls through to
            // the failure check below.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                ws = await RefreshWorkspaceForCurrentUserAsync(throwOnError: false);
                if (ws is not null)
                {
                    AgentApiClient.ApplyWorkspaceSession(httpClient, ws);
                    response = await httpClient.GetAsync($"/api/v1/clipboards/{eventId}", HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                }
            }
            // Example: a 401 after the retry yields "Not signed in or session expired.", while a
            // 404 yields "HTTP 404".
            if (!response.IsSuccessStatusCode)
                return ClipboardHistoryActionResult.Failed(response.StatusCode == System.Net.HttpStatusCode.Unauthorized ? "Not signed in or session expired." : $"HTTP {(int)response.StatusCode}");
            using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var payload = await JsonSerializer.DeserializeAsync<ClipboardEventPayload>(responseStream, cancellationToken: cancellationToken);
            // The ownership check runs before the null check, so it receives the payload even when
            // deserialization produced null.
            if (!IsCurrentUserClipboardEvent(eventId, payload))
                return ClipboardHistoryActionResult.Failed("Clipboard entry is not owned by the current user.");
            if (payload is null) return ClipboardHistoryActionResult.Failed("No data.");
            if (payload.EventKind == "compact_sync")
                return ClipboardHistoryActionResult.Failed("Metadata-only clipboard event.");
            if (IsOversizedPayload(payload))
                return ClipboardHistoryActionResult.Failed("Clipboard entry too large.");
            // Only LocalKeychainV1 payloads with ciphertext present can be decrypted. Any other
            // encrypted form is refused before the passphrase is looked up.
            if (payload.Encrypted && (payload.EncryptionMode != AgentEncryptionModes.LocalKeychainV1 || payload.CiphertextBase64 is null))
                return ClipboardHistoryActionResult.Failed("Unsupported encrypted clipboard payload.");
            if (payload.Encrypted)
            {
                // A missing passphrase becomes empty, so missing and empty fail with the same
                // message.
                var passphrase = SettingsStore.LoadPassphrase(ws) ?? "";
                if (passphrase.Length == 0)
                    return ClipboardHistoryActionResult.Failed("Local encryption key unavailable.");
                var decrypted = await DecryptPayloadForLocalClipboardAsync(ws, passphrase, payload, cancellationToken);
                // A non-null Result is a finished failure returned unchanged. Otherwise Payload
                // holds the decrypted event, and the passphrase is passed on to the writer.
                if (decrypted.Result is not null)
                    return decrypted.Result;
                return await WriteClipboardPayloadAsync(eventId, ws, httpClient, passphrase, decrypted.Payload!, previewReader, completionCancellationToken ?? CancellationToken.None);
            }
            // Plain entries reach the writer with a null passphrase.
            return await WriteClipboardPayloadAsync(eventId, ws, httpClient, null, payload, previewReader, completionCancellationToken ?? CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            return ClipboardHistoryActionResult.Failed("Clipboard copy cancelled.");
        }
        catch (Exception ex) { return ClipboardHistoryActionResult.Failed(ex.Message); }
        finally
        {
            completionCtRegistration?.Dispose();
            completionTimeout.Dispose();
        }
    }

    /// <summary>
    /// Returns the snapshot, whether the plain reader produced it, and the rich reader's exception
    /// if it threw. Example: the rich reader throws IOException, giving (plain snapshot, true, that
    /// exception). The rich reader returns null, giving (plain snapshot, true, null). Exceptions
    /// from the plain reader propagate.
    /// </summary>
    private static async Task<(LocalClipboardSnapshot? Snapshot, bool UsedPlainFallback, Exception? RichError)> CaptureLocalClipboardWithFallbackAsync(
        Func<Task<LocalClipboardSnapshot>> readRichAsync,
        Func<Task<LocalClipboardSnapshot>> readPlainFallbackAsync)
    {
        ArgumentNullException.ThrowIfNull(readRichAsync);
        ArgumentNullException.ThrowIfNull(readPlainFallbackAsync);

        try
        {
            var snapshot = await readRichAsync();
            if (snapshot is not null)
                return (snapshot, false, (Exception?)null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it stops the capture instead of triggering the plain
            // fallback.
            throw;
        }
        catch (Exception ex)
        {
            var fallback = await readPlainFallbackAsync();
            return (fallback, true, ex);
        }

        // Reached only when the rich read returned null without throwing.
        var plainFallback = await readPlainFallbackAsync();
        return (plainFallback, true, (Exception?)null);
    }
}
