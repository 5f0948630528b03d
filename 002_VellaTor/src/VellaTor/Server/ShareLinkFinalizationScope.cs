/*
 * Holds the state of one share-link finalization attempt and releases the stripe semaphore passed
 * in at construction when it is disposed. A Created scope that is disposed without being marked
 * Committed or Aborted asks the coordinator to abort it, and any failure there is logged.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Npgsql;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server;

internal sealed class ShareLinkFinalizationScope : IAsyncDisposable
{
    private readonly SemaphoreSlim _stripe;
    private readonly ShareLinkFinalizationCoordinator _coordinator;
    /// <summary>
    /// Stays 0 until the first DisposeAsync swaps it to 1, so repeated or concurrent calls return
    /// early and the stripe is released only once.
    /// </summary>
    private int _disposed;

    internal ShareLinkFinalizationScope(
        SemaphoreSlim stripe,
        ShareLinkFinalizationCoordinator coordinator,
        ShareLinkFinalizationDisposition disposition,
        ShareLinkFinalizationInput input,
        string fingerprint,
        string attemptId,
        string linkId,
        string storedFileName,
        string tokenKeyVersion,
        ShareLinkFinalizationResult result)
    {
        _stripe = stripe;
        _coordinator = coordinator;
        Disposition = disposition;
        Input = input;
        Fingerprint = fingerprint;
        AttemptId = attemptId;
        LinkId = linkId;
        StoredFileName = storedFileName;
        TokenKeyVersion = tokenKeyVersion;
        Result = result;
    }

    public ShareLinkFinalizationDisposition Disposition { get; }
    public ShareLinkFinalizationInput Input { get; }
    public string Fingerprint { get; }
    public string AttemptId { get; }
    public string LinkId { get; }
    public string StoredFileName { get; }
    public string TokenKeyVersion { get; }
    public ShareLinkFinalizationResult Result { get; }
    public bool BlobWritten { get; set; }
    public bool Committed { get; internal set; }
    internal bool Aborted { get; set; }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            // Other dispositions, and scopes that were already committed or aborted, skip the
            // rollback.
            if (Disposition == ShareLinkFinalizationDisposition.Created && !Committed && !Aborted)
            {
                try
                {
                    // CancellationToken.None keeps a cancelled caller from cutting the rollback
                    // short during disposal.
                    await _coordinator.AbortAsync(
                        this,
                        "finalization_scope_abandoned",
                        CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed, so disposal still reaches the
                    // release.
                    Telemetry.CaptureError("Share-link finalization scope rollback failed.", ex);
                }
            }
        }
        finally
        {
            // Placing this in finally frees the stripe even if telemetry throws.
            _stripe.Release();
        }
    }
}
