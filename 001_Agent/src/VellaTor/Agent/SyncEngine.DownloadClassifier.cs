using System.Net.Sockets;
using System.Net.WebSockets;
using FastRsync.Core;
using FastRsync.Signature;

namespace VellaTor.Agent;

/// <summary>
/// Checks downloaded bytes against their manifest entry. A length mismatch is reported
/// once as a poison notice and raised as a <see cref="DownloadPoisonException"/>.
/// </summary>
internal static class DownloadIntegrityGuard
{
    /// <param name="id">The download object id (path).</param>
    /// <param name="expectedBytes">The authoritative manifest <c>Length</c>; a negative value means no expected length is known.</param>
    /// <param name="actualBytes">The actual downloaded/materialized byte count.</param>
    internal static void RequireExpectedLength(string id, long expectedBytes, long actualBytes)
    {
        // A negative expected length skips the check entirely, so only a known manifest length can
        // poison a download; a zero expected length still requires zero bytes.
        if (expectedBytes >= 0 && actualBytes != expectedBytes)
        {
            // The notice is captured before throwing so the mismatch is recorded even if a caller
            // swallows the exception.
            DownloadCandidateFinalizer.CapturePoisonNoticeOnce(id, "size-mismatch",
                $"[sync] Downloaded object was the wrong length for its manifest entry; " +
                $"treated as poison. id={id} expected={expectedBytes} actual={actualBytes}");
            // Raised as poison rather than a plain IOException so callers can tell bad object
            // bytes from local disk or key failures.
            throw new DownloadPoisonException("size-mismatch",
                $"Download size mismatch id={id} expected={expectedBytes} actual={actualBytes}");
        }
    }
}

/// <summary>
/// Typed integrity failure for a downloaded object whose bytes arrived but that
/// cannot be reconstructed. Carries a stable <see cref="Reason"/>.
/// </summary>
internal sealed class DownloadPoisonException : IOException
{
    public string Reason { get; }

    /// <summary>Optional stable marker-detail suffix, independent from the safe `Reason`. Falls back to `Reason` when not set.</summary>
    private readonly string? _markerDetail;
    /// <summary>
    /// When no detail is set, the marker detail falls back to Reason, so both values are always
    /// non-null if Reason is.
    /// </summary>
    public string MarkerDetail { get => _markerDetail ?? Reason; init => _markerDetail = value; }

    public DownloadPoisonException(string reason, string message, Exception? innerException = null) : base(message, innerException)
    {
        Reason = reason;
    }
}

/// <summary>
/// Typed local-finalization capacity failure. This is NOT object poison.
/// </summary>
internal sealed class DownloadCapacityException : IOException
{
    public DownloadCapacityException(long requiredBytes, long availableBytes)
        : this($"Not enough free space for inbound finalization volume: need {requiredBytes} bytes, have {availableBytes}.")
    {
        // The HResult is set only by this constructor; the message-only constructor keeps the base
        // IOException HResult.
        HResult = unchecked((int)0x80070070); // ERROR_DISK_FULL
    }

    public DownloadCapacityException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Encrypted-folder finalization could not obtain decrypt material.
/// </summary>
internal sealed class FolderKeyUnavailableForDownloadException : IOException
{
    /// <summary>
    /// The reason is spliced into the message as a clause, so it should read after "because".
    /// </summary>
    public FolderKeyUnavailableForDownloadException(string id, string reason)
        : base("Encrypted download cannot be finalized because " + reason + "; id=" + id)
    {
    }
}
