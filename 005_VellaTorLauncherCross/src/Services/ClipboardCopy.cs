using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// Shared desktop clipboard write for the simple single-format copy buttons across the sign-in flow and
/// the list pages. The platform backend does the actual set — AppKit on macOS (via
/// <see cref="DesktopClipboardAdapter"/>), Avalonia elsewhere — then writes are verified at set-time
/// and with short write-back retries before a copy is reported as successful.
internal static class ClipboardCopy {
    /// <summary>
    /// Twenty seconds bounds the whole set-and-verify transaction, covering the publish plus every
    /// read-back retry, not each attempt separately.
    /// </summary>
    private static readonly TimeSpan CopyDeadline = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Three waits give four read-back probes in total. The worst case adds 50 + 100 + 200 = 350 ms
    /// of delay, plus the time each probe takes.
    /// </summary>
    private static readonly TimeSpan[] VerificationRetryDelays =
    [
        TimeSpan.FromMilliseconds(50),
        TimeSpan.FromMilliseconds(100),
        TimeSpan.FromMilliseconds(200),
    ];

    /// <summary>
    /// Write <paramref name="text"/> to <paramref name="clipboard"/> as remote-origin text, returning <c>true</c>
    /// only when the set either read back the same string or the backend/provider cannot offer a read-back
    /// inverse and the set itself succeeded. Outright copy failures and readable mismatches return <c>false</c>
    /// and are recorded as telemetry notices. Callers must not claim copy success from this method's return value alone.
    /// </summary>
    internal static async Task<bool> TrySetTextAsync(IClipboard clipboard, string text) =>
        IsOptimisticSuccess(await TrySetTextWithVerificationAsync(clipboard, text, true));

    /// <summary>
    /// A result counts as success when the text read back matched, or when the set succeeded but
    /// nothing readable came back. NoReadableValue, WriteFailed and TimedOut all return false.
    /// </summary>
    private static bool IsOptimisticSuccess(ClipboardCopyVerificationResult result) =>
        result == ClipboardCopyVerificationResult.Copied ||
        result == ClipboardCopyVerificationResult.ReadbackUnavailable;

    /// <inheritdoc cref="TrySetTextWithVerificationAsync(Func{string, Task}, Func{Task{string}}, string)"/>
    internal static async Task<ClipboardCopyVerificationResult> TrySetTextWithVerificationAsync(
        IClipboard clipboard,
        string text,
        bool markRemoteOrigin = false)
    {
        // This source belongs to this call alone and is disposed on return. It is only armed
        // inside the adapter callback, so time spent waiting for the adapter to start does not
        // count against the deadline.
        using var deadline = new CancellationTokenSource();
        var adapter = DesktopClipboardAdapter.Current;
        // Set only when the adapter already recorded a failed publish, so the notice below is not
        // captured a second time for the same failure.
        var adapterCaptured = false;
        // CopyDeadline supervises the two-step set-and-verify transaction.
        // The adapter timeout remains per publication attempt; a transaction-level
        // cancellation may still return late from the inner await and does not
        // roll back that inner attempt.
        var landed = false; // Set at the declaration boundary before readback; observed on timeout.
        // Every path through the try and both catches assigns this before it is read.
        ClipboardCopyVerificationResult result;

        try {
            result = await adapter.RunAsync(async () =>
            {
                // The timer starts only once the adapter runs the callback, so the deadline
                // measures the set and verify themselves.
                deadline.CancelAfter(CopyDeadline);
                // Publishing gets CancellationToken.None, so the transaction deadline cancels the
                // outer wait but never the publish itself. A late publish can still land after a
                // timeout has been reported.
                var published = await adapter.PublishAsync(
                    clipboard,
                    markRemoteOrigin
                        ? ClipboardRemoteOriginData.CreateText(text ?? string.Empty)
                        : UnmarkedText(text ?? string.Empty),
                    cancellationToken: CancellationToken.None);
                // A failed publish returns before the read-back, and landed stays false.
                if (!published.Succeeded)
                {
                    adapterCaptured = true;
                    return ClipboardCopyVerificationResult.WriteFailed;
                }
                // Published before the read-back begins, so a deadline that fires during
                // verification reports ReadbackUnavailable rather than TimedOut. Volatile makes
                // the write visible to the catch, which may run on another thread.
                Volatile.Write(ref landed, true);
                // Avalonia 12 has no delayed-provider fulfillment callback. The
                // adapter therefore uses the synchronous official backend surface
                // (GetClipboard as the snapshot source) for the text inverse. Rich
                // carrier copies still use the owning clipboard's official surface.
                return await TrySetTextWithVerificationAsync(
                    static _ => Task.CompletedTask,
                    () => ClipboardReadScope.ReadTextAsync(clipboard),
                    text);
            }, deadline.Token, captureFailures: true, propagateCancellation: true);
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested)
        {
            // Timing out after the text landed means only the read-back was cut short. Timing out
            // before it landed means the copy itself never confirmed.
            result = Volatile.Read(ref landed)
                ? ClipboardCopyVerificationResult.ReadbackUnavailable
                : ClipboardCopyVerificationResult.TimedOut;
        }
        catch
        {
            // Any other failure, including a cancellation not caused by this deadline, is reported
            // as a write failure.
            result = ClipboardCopyVerificationResult.WriteFailed;
        }

        // Only the Copied result is silent. ReadbackUnavailable is still reported here even though
        // the bool overload treats it as success.
        if (result != ClipboardCopyVerificationResult.Copied && !adapterCaptured)
        {
            // The result name goes into the fingerprint, so each outcome groups as its own notice.
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice($"Clipboard text copy failed: {result}.",
                component: "clipboard",
                fingerprint: $"clipboard-copy-did-not-land.{result}");
            DesktopClipboardAdapter.NoticeObserverForTests?.Invoke($"clipboard-copy-did-not-land.{result}");
        }
        return result;
    }

    // Plain text data for local copies; remote-origin writes use the marked data instead.
    private static DataTransfer UnmarkedText(string text)
    {
        // A single text item with no remote-origin marker.
        var written = new DataTransfer();
        written.Add(DataTransferItem.Create(DataFormat.Text, text));
        return written;
    }

    /// <summary>
    /// The clipboard-choice seam that <see cref="TrySetTextWithVerificationAsync(IClipboard, string, bool)"/>
    /// wraps for real backends. Writes through <paramref name="write"/>, then reads back through
    /// <paramref name="readBack"/> with a short retry window before deciding whether the write actually
    /// landed.
    ///
    /// Native set can succeed while the same provider's readback temporarily returns <c>null</c>/stale
    /// text; that is not clipboard-ownership loss. The optimistic success only excludes an outright
    /// copy failure or a readable value that never matched, not a read-back inverse that transient
    /// timing can fail to mirror.
    ///
    /// Internal (not public) so the unit tests can exercise it through fakes only.
    /// </summary>
    /// <param name="write">Sets the text on the clipboard (the real
    /// nullable <c>SetTextAsync</c>).</param>
    /// <param name="readBack">Reads the text back (the
    /// real nullable <c>TryGetTextAsync</c>, mapping a null out-param to null).</param>
    /// <param name="text">The text we set — the value the read-back must match.</param>
    /// <returns>The verification outcome.
    /// <c>Copied</c> only if the set read back the same value. <c>ReadbackUnavailable</c> when the
    /// read-back timed out or stayed unreadable after an otherwise successful set. <c>NoReadableValue</c>
    /// when values were readable but none matched after every retry. <c>WriteFailed</c> when the
    /// platform write itself throws.</returns>
    internal static async Task<ClipboardCopyVerificationResult> TrySetTextWithVerificationAsync(
        Func<string, Task> write,
        Func<Task<string?>> readBack,
        string text)
    {
        // A null text is written and compared as the empty string, so a read-back of "" matches
        // it.
        var value = text ?? string.Empty;
        try
        {
            // Local explicit strings remain unchanged in v2: every provider uses its existing
            // plain-text API contract. Remote writes take the marked overload instead.
            await write(value);
        }
        catch
        {
            // Nothing is read back after a throwing write.
            return ClipboardCopyVerificationResult.WriteFailed;
        }

        // A provider whose READ side is silent even after an otherwise successful set must not be treated
        // as failure. Retry with a bounded backoff until we either
        // land a value or give up after the retry window.
        var readableValueObserved = false;
        // Uses <= so there is one more probe than there are delays. With three delays, attempts
        // run 0 through 3.
        for (var attempt = 0; attempt <= VerificationRetryDelays.Length; attempt++)
        {
            try
            {
                // A null result is silence, not a readable observation. Only a non-null read sets
                // the flag.
                var landed = await readBack();
                if (landed is not null)
                    readableValueObserved = true;
                // Ordinal comparison, so any difference in case or normalization counts as a
                // mismatch.
                if (string.Equals(landed, value, StringComparison.Ordinal))
                    return ClipboardCopyVerificationResult.Copied;
            }
            // The backend-native reader observes the same bounded method after an ownerless provider
            // timeout. Preserve that distinct fact instead of retrying or misclassifying it as silence.
            catch (TimeoutException)
            {
                // Returned at once without further retries, even on the first attempt.
                return ClipboardCopyVerificationResult.ReadbackUnavailable;
            }
            catch
            {
                // Treat a probe error like an unavailable reading; the set itself already returned
                // success above, so do not let one bad read-back convert that
                // write into failure.
            }

            // Bounded wait before the next readable inspection — either because
            // the readback was unavailable or mismatched.
            if (attempt < VerificationRetryDelays.Length)
                await Task.Delay(VerificationRetryDelays[attempt]);
        }

        // Successful set but only silence across the full bounded window means
        // the readback is unavailable for this process/provider. Readable values that never
        // matched are reported as NoReadableValue.
        return readableValueObserved
            ? ClipboardCopyVerificationResult.NoReadableValue
            : ClipboardCopyVerificationResult.ReadbackUnavailable;
    }

    /// <inheritdoc cref="TrySetTextWithVerificationAsync(Func{string, Task}, Func{Task{string}}, string)"/>
    internal static async Task<bool> TrySetTextAsync(Func<string, Task> write, Func<Task<string?>> readBack, string text) =>
        IsOptimisticSuccess(await TrySetTextWithVerificationAsync(write, readBack, text));
}
