/*
 * Builds clipboard payloads for one image from a PNG byte array, and later checks whether the
 * system clipboard still holds what was published. ClipboardImageDataTransfer.Create puts the PNG
 * into a single DataTransferItem and wraps it in an OwnedImageTransfer. The item offers the image
 * as a bitmap and as per-platform PNG byte formats, along with optional remote-origin and
 * contact-owner markers and a random nonce marker. ConfirmNativeOwnershipAsync reads the clipboard
 * back and compares that nonce. ClipboardImagePublication holds one pending transfer, hands it
 * once to ClipboardWriteCoordinator, and releases it on failure or disposal. NativeImagePayload
 * keeps a shared count of live payload bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public static class ClipboardImageDataTransfer
{
    /// <summary>
    /// Compared ordinally in IsOwnershipMarkerFormat and used to create the native byte marker
    /// format that carries the nonce.
    /// </summary>
    private const string OwnershipMarkerIdentifier = "application/x-vellator-owned-image";

    /// <summary>
    /// Default upper bound on the PNG length accepted by Create; callers may pass a different
    /// maxBytes.
    /// </summary>
    internal const int MaxNativePayloadBytes = 536870912;

    /// <summary>
    /// A format counts as an ownership marker if the shared owned-data check accepts it, or it
    /// equals this identifier, or it equals the native marker format's identifier; all comparisons
    /// here are ordinal, so case matters.
    /// </summary>
    internal static bool IsOwnershipMarkerFormat(string? identifier)
        => ClipboardOwnedDataTransfer.IsOwnershipMarkerFormat(identifier) ||
           string.Equals(identifier, OwnershipMarkerIdentifier, StringComparison.Ordinal) ||
           OwnershipMarkerFormat is not null &&
               string.Equals(identifier, OwnershipMarkerFormat.Identifier, StringComparison.Ordinal);

    /// <summary>
    /// Null when the native marker format cannot be created; then Create attaches no nonce, and
    /// ConfirmNativeOwnershipAsync can only confirm by reference identity.
    /// </summary>
    private static readonly DataFormat<byte[]>? OwnershipMarkerFormat =
        ClipboardRemoteOriginData.TryCreateNativeMarkerFormat(OwnershipMarkerIdentifier);

    /// <summary>
    /// Each identifier becomes its own byte format carrying the same PNG copy, so Windows and macOS
    /// each get two formats and other systems one.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<string> GetPngByteFormatIdentifiers()
    {
        if (OperatingSystem.IsWindows())
            return new[] { "PNG", "image/png" };
        return OperatingSystem.IsMacOS()
            ? new[] { "public.png", "image/png" }
            : new[] { "image/png" };
    }

    /// <summary>
    /// Throws for a null bitmap and for an empty or over-limit PNG. The marker pair is set only
    /// when both format and value are non-null. The returned transfer has already disposed the
    /// bitmap, because delivery decodes from the PNG copy instead.
    /// </summary>
    public static IAsyncDataTransfer Create(
        Bitmap bitmap,
        byte[] pngBytes,
        DataFormat<string>? markerFormat = null,
        string? markerValue = null,
        byte[]? contactOwner = null,
        int maxBytes = MaxNativePayloadBytes)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        if (pngBytes.Length > maxBytes)
            throw new ArgumentException("PNG clipboard payload exceeds the image limit.", nameof(pngBytes));
        if (pngBytes.Length == 0)
            throw new ArgumentException("PNG clipboard payload must not be empty.", nameof(pngBytes));

        // The payload copies pngBytes, so later changes to the caller's array do not alter what
        // the clipboard delivers.
        var payload = new NativeImagePayload(pngBytes);
        var item = new DataTransferItem();
        // The bitmap format is registered before the PNG byte formats on most systems but after
        // them on macOS; every format here is a delegate that runs only when a consumer asks for
        // it.
        if (!OperatingSystem.IsMacOS())
            item.Set(DataFormat.Bitmap, payload.CreateBitmap);
        foreach (var identifier in GetPngByteFormatIdentifiers())
            item.Set(DataFormat.CreateBytesPlatformFormat(identifier), payload.CopyBytes);
        if (OperatingSystem.IsMacOS())
            item.Set(DataFormat.Bitmap, payload.CreateBitmap);
        if (markerFormat is not null && markerValue is not null)
            item.Set(markerFormat, markerValue);
        if (contactOwner is not null)
        {
            // WHY: a delivery callback may run long after the caller returned; use an immutable copy.
            var contactToken = contactOwner.ToArray();
            // Each request returns a fresh copy, so a consumer that mutates its array cannot
            // change later deliveries.
            item.Set(ClipboardContactOwnerData.Format, () => contactToken.ToArray());
        }
        // A random 16-byte GUID identifies this publication; ConfirmNativeOwnershipAsync compares
        // it byte for byte against what the clipboard returns.
        var nonce = Guid.NewGuid().ToByteArray();
        if (OwnershipMarkerFormat is not null)
            item.Set(OwnershipMarkerFormat, nonce);
        var data = new DataTransfer();
        data.Add(item);
        var owned = new OwnedImageTransfer(data, bitmap, nonce);
        // Disposes the caller's bitmap right away; the transfer keeps only the payload delegates
        // and the nonce.
        owned.ReleasePublisher();
        return owned;
    }

    /// <summary>
    /// Null or non-publication transfers are ignored; repeated calls are harmless because
    /// ReleasePublisher disposes the bitmap at most once.
    /// </summary>
    internal static void Release(IAsyncDataTransfer? transfer)
    {
        if (transfer is IClipboardPublication publication)
            publication.ReleasePublisher();
    }

    internal static bool IsOwnedImage(IAsyncDataTransfer? transfer)
        => transfer is OwnedImageTransfer;

    /// <summary>
    /// Returns null when previous is not an owned publication or when ownership can't be decided.
    /// Returns true when the clipboard hands back the same object or the first length-matching
    /// nonce is equal. Returns false when that nonce differs or the clipboard lacks the marker
    /// format. Every null from an owned transfer also raises a one-time telemetry notice.
    /// </summary>
    internal static async Task<bool?> ConfirmNativeOwnershipAsync(
        IClipboard clipboard,
        IAsyncDataTransfer? previous)
    {
        if (previous is not IClipboardPublication owned)
            return null;
        var ownershipFormat = owned.OwnershipFormat;
        IAsyncDataTransfer? native = null;
        try
        {
            native = await clipboard.TryGetDataAsync();
            // Same reference means the clipboard returned our own transfer; the finally block
            // relies on this to avoid disposing it.
            if (ReferenceEquals(native, previous)) return true;
            if (native is null)
                return ReportParentOwnershipUnconfirmed(owned);
            if (ownershipFormat is null)
                return ReportParentOwnershipUnconfirmed(owned);
            // A clipboard without our marker format holds someone else's content, so this is a
            // definite false with no telemetry.
            if (!native.Formats.Contains(ownershipFormat)) return false;
            foreach (var nativeItem in native.Items)
            {
                // Only the first item whose nonce has the expected length decides the result;
                // items with other lengths are skipped.
                if (nativeItem.Formats.Contains(ownershipFormat) &&
                    await nativeItem.TryGetRawAsync(ownershipFormat) is byte[] nonce &&
                    nonce.Length == owned.OwnershipToken.Length)
                    return nonce.AsSpan().SequenceEqual(owned.OwnershipToken);
            }
            return ReportParentOwnershipUnconfirmed(owned);
        }
        catch
        {
            // WHY: backend errors are not liveness evidence. Return null and let the
            // caller preserve the previous proven owner.
            return ReportParentOwnershipUnconfirmed(owned);
        }
        finally
        {
            // Only read-back objects distinct from ours are disposed; a failing dispose is
            // reported as unconfirmed but neither throws nor changes the result already chosen.
            if (native is not null && !ReferenceEquals(native, previous))
            {
                try { native.Dispose(); }
                catch { owned.ReportOwnershipUnconfirmed(); }
            }
        }
    }

    /// <summary>
    /// Sends the once-per-transfer notice and returns null so callers can write it as one return
    /// expression.
    /// </summary>
    private static bool? ReportParentOwnershipUnconfirmed(IClipboardPublication owned)
    {
        owned.ReportOwnershipUnconfirmed();
        return null;
    }

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read even on 32-bit processes.
    /// </summary>
    internal static long LivePayloadBytes => System.Threading.Interlocked.Read(ref NativeImagePayload.LiveBytes);

    /// <summary>
    /// Immutable PNG copy kept alive by the format delegates that reference it; LiveBytes rises by
    /// its length on construction and falls again in the finalizer.
    /// </summary>
    private sealed class NativeImagePayload
    {
        internal static long LiveBytes;
        private readonly byte[] _bytes;

        internal NativeImagePayload(byte[] bytes)
        {
            _bytes = bytes.ToArray();
            System.Threading.Interlocked.Add(ref LiveBytes, _bytes.Length);
        }

        internal byte[] CopyBytes()
        {
            var copy = _bytes.ToArray();
            // Keeps the payload reachable until the copy finishes, so the finalizer cannot zero
            // _bytes mid-read.
            System.GC.KeepAlive(this);
            return copy;
        }

        internal Avalonia.Media.Imaging.Bitmap CreateBitmap()
        {
            // Decodes from a read-only stream over the stored array without copying it; the stream
            // is disposed once the bitmap is built.
            using var decodeStream = new MemoryStream(_bytes, writable: false);
            var result = new RequestBitmap(decodeStream);
            System.GC.KeepAlive(this);
            return result;
        }

        ~NativeImagePayload()
        {
            // Null only when construction threw before _bytes was assigned, in which case nothing
            // was added to LiveBytes.
            if (_bytes is not null)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(_bytes);
                // WHY: Interlocked, not a plain read-modify-write; finalizers run concurrently off-thread.
                System.Threading.Interlocked.Add(ref LiveBytes, -_bytes.LongLength);
            }
        }
    }

    /// <summary>
    /// Bitmap given to clipboard consumers; its finalizer disposes it if no consumer does,
    /// swallowing errors because an exception escaping a finalizer ends the process.
    /// </summary>
    private sealed class RequestBitmap(Stream encoded) : Avalonia.Media.Imaging.Bitmap(encoded)
    {
        ~RequestBitmap()
        {
            try { Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Owns an Avalonia transfer until it is accepted by the platform clipboard or the
    /// owning channel abandons it.
    /// </summary>
    private sealed class OwnedImageTransfer(
        DataTransfer data,
        Bitmap bitmap,
        byte[] ownershipToken) : IDataTransfer, IDisposable, IAsyncDataTransfer, IClipboardPublication
    {
        private readonly DataTransfer _data = data;
        private Bitmap? _bitmap = bitmap;
        /// <summary>
        /// Zero until the first ownership-unconfirmed report, then one, so the telemetry notice is
        /// sent at most once per transfer.
        /// </summary>
        private int _ownershipFailureReported;

        public byte[] OwnershipToken { get; } = ownershipToken;
        /// <summary>
        /// Same shared static format for every transfer; null when it could not be created.
        /// </summary>
        public DataFormat<byte[]>? OwnershipFormat => OwnershipMarkerFormat;
        // Bind DataTransfer's collections directly. Returning ((IAsyncDataTransfer)this)
        // members here would call back into this wrapper and overflow the stack.
        public IReadOnlyList<DataFormat> Formats => _data.Formats;
        public IReadOnlyList<IDataTransferItem> Items => _data.Items;
        IReadOnlyList<IAsyncDataTransferItem> IAsyncDataTransfer.Items
            => ((IAsyncDataTransfer)_data).Items;

        public void Dispose()
        {
            // WHY: Dispose is not a clipboard release hook.
        }

        public void ReportOwnershipUnconfirmed()
        {
            // Exchange returns the old value, so only the first caller sees 0 and sends the
            // notice.
            if (Interlocked.Exchange(ref _ownershipFailureReported, 1) == 0)
            {
                Telemetry.CaptureNotice(
                    "Native clipboard ownership could not be confirmed; the last proven owner was retained.",
                    "clipboard",
                    "clipboard.owned-transfer.ownership-unconfirmed");
            }
        }

        // WHY: the transfer publishes the canonical PNG bytes, never this bitmap.
        public void ReleasePublisher()
        {
            try
            {
                // Swapping in null first means concurrent or repeated calls dispose the bitmap
                // only once.
                Interlocked.Exchange(ref _bitmap, null)?.Dispose();
            }
            catch
            {
                Telemetry.CaptureNotice("A clipboard publisher reference could not be released.",
                    "clipboard", "clipboard.owned-transfer.release-failed");
            }
        }
    }
}

/// <summary>
/// Single-use holder for one image publication: built with a pending transfer, then either
/// published or disposed, never both.
/// </summary>
internal sealed class ClipboardImagePublication : IDisposable
{
    /// <summary>
    /// Set by the constructor and cleared by whichever of PublishAsync or Dispose runs first.
    /// </summary>
    private IAsyncDataTransfer? _pending;

    internal static bool HasPublications
        => DesktopClipboardAdapter.Current.HasPublication;

    internal ClipboardImagePublication(
        Bitmap bitmap,
        byte[] pngBytes,
        byte[]? contactOwner = null,
        int maxBytes = ClipboardImageDataTransfer.MaxNativePayloadBytes)
    {
        // Even ownership marker construction can fail before clipboard I/O. Never let that
        // strand the caller's transient bitmap on an exception path.
        try
        {
            // Marks the transfer with the remote-origin marker format and the value "remote".
            _pending = ClipboardImageDataTransfer.Create(
                bitmap, pngBytes, ClipboardRemoteOriginData.MarkerFormat, "remote",
                contactOwner, maxBytes);
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }

    internal async Task PublishAsync(
        IClipboard clipboard,
        Action? requireCurrent = null)
    {
        // Taking the transfer atomically makes publishing single-shot; a second call, or one after
        // Dispose, throws ObjectDisposedException.
        var transfer = Interlocked.Exchange(ref _pending, null)
                       ?? throw new ObjectDisposedException(nameof(ClipboardImagePublication));
        try
        {
            // Uses CancellationToken.None, so the write cannot be cancelled from here;
            // requireCurrent is passed through unchanged.
            await ClipboardWriteCoordinator
                .SetDataAsync(clipboard, transfer, requireCurrent, CancellationToken.None);
        }
        catch
        {
            // On a failed write the transfer is released and the original exception rethrown; a
            // successful write leaves the transfer to the clipboard.
            ClipboardImageDataTransfer.Release(transfer);
            throw;
        }
    }

    public void Dispose()
    {
        // After a publish, _pending is already null, so Dispose does nothing.
        var transfer = Interlocked.Exchange(ref _pending, null);
        ClipboardImageDataTransfer.Release(transfer);
    }

    /// <summary>
    /// These static members forward to the shared DesktopClipboardAdapter.Current, which keeps the
    /// published-transfer state.
    /// </summary>
    internal static void Written(IClipboard clipboard, IAsyncDataTransfer transfer)
        => DesktopClipboardAdapter.Current.TrackPublication(clipboard, transfer);

    internal static Task ObserveOwnershipAsync(IClipboard clipboard)
        => DesktopClipboardAdapter.Current.ObserveOwnershipAsync();

    internal static void ReleaseAll()
        => DesktopClipboardAdapter.Current.ReleasePublication();
}
