/*
 * Captures a native clipboard readback as a snapshot only after the adapter verifies the built
 * bundle against that readback, and writes a snapshot back through a caller-supplied
 * write-then-read delegate, verifying the readback against the same bundle. A snapshot owns its
 * bundle until Clear disposes it. The reader disposes the bundle whenever capture fails, so
 * ownership passes to the snapshot only on success. The writer reports failure as a result for
 * format and invalid-operation errors and disposes any payload it created.
 */
using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

public sealed class ClipboardSnapshot
{
    private ClipboardBundle? _bundle;

    internal ClipboardSnapshot(ClipboardBundle bundle, DateTimeOffset capturedAtUtc)
    {
        _bundle = bundle;
        CapturedAtUtc = capturedAtUtc;
    }

    public DateTimeOffset CapturedAtUtc { get; }
    public bool IsCleared => _bundle is null;

    /// <summary>
    /// After Clear, reading Bundle throws ObjectDisposedException, so callers that may hold a
    /// cleared snapshot check IsCleared first.
    /// </summary>
    public ClipboardBundle Bundle =>
        _bundle ?? throw new ObjectDisposedException(nameof(ClipboardSnapshot));

    public void Clear()
    {
        // Repeated calls are harmless: once the field is null, nothing is disposed again.
        _bundle?.Dispose();
        _bundle = null;
    }
}

public sealed class ClipboardSnapshotReader
{
    private readonly IClipboardNativeAdapter _adapter;

    public ClipboardSnapshotReader(IClipboardNativeAdapter adapter)
    {
        _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
    }

    public ClipboardSnapshot Capture(
        ClipboardNativeReadback readback,
        DateTimeOffset? capturedAtUtc = null)
    {
        ArgumentNullException.ThrowIfNull(readback);
        var bundle = ClipboardBundle.Create(readback.PlainText, readback.Html);
        // Verification failures and any adapter exception dispose the bundle before rethrowing, so
        // no undisposed bundle leaks.
        try
        {
            var verification = _adapter.VerifyReadback(bundle, readback);
            if (!verification.Succeeded)
            {
                throw new ClipboardBundleFormatException(
                    verification.FailureReason ?? "Native clipboard capture could not be verified.");
            }
            // The default timestamp is taken after verification, not when Capture was called.
            return new ClipboardSnapshot(bundle, capturedAtUtc ?? DateTimeOffset.UtcNow);
        }
        catch
        {
            bundle.Dispose();
            throw;
        }
    }
}

public sealed record ClipboardWriteResult(bool Succeeded, string? FailureReason)
{
    public static ClipboardWriteResult Success { get; } = new(true, null);
    public static ClipboardWriteResult Failure(string reason) => new(false, reason);
}

public sealed class ClipboardSnapshotWriter
{
    private readonly IClipboardNativeAdapter _adapter;

    public ClipboardSnapshotWriter(IClipboardNativeAdapter adapter)
    {
        _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
    }

    public ClipboardWriteResult WriteAndVerify(
        ClipboardSnapshot snapshot,
        Func<ClipboardNativePayload, ClipboardNativeReadback> writeAndRead)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(writeAndRead);
        ClipboardNativePayload? payload = null;
        try
        {
            payload = _adapter.CreatePayload(snapshot.Bundle);
            // Such payloads are refused before the delegate runs, so nothing is written.
            if (payload.RequiresProcessLifetime)
            {
                return ClipboardWriteResult.Failure("Native clipboard requires a process-lifetime data owner.");
            }

            var readback = writeAndRead(payload);
            var verification = _adapter.VerifyReadback(snapshot.Bundle, readback);
            return verification.Succeeded
                ? ClipboardWriteResult.Success
                : ClipboardWriteResult.Failure(
                    verification.FailureReason ?? "Native clipboard write/readback could not be verified.");
        }
        catch (Exception ex) when (ex is ClipboardBundleFormatException or InvalidOperationException)
        {
            // Other exception types propagate, but the finally block still disposes the payload.
            return ClipboardWriteResult.Failure("Native clipboard write/readback could not be verified.");
        }
        finally
        {
            // Payload stays null when CreatePayload itself threw.
            payload?.Dispose();
        }
    }
}
