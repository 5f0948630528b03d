/*
 * Nested types the clipboard sync service uses while capturing, publishing and persisting.
 * CapturedItemImageSource wraps a captured data transfer. It caches the bitmap it reads, returns
 * raw data for other formats, and can fall back to native platform bytes or a PNG target read.
 * SelectedItemData presents one item as a whole transfer. The records carry poll results, capture
 * witnesses, snapshot reads and fallback snapshots. The exceptions signal refused or superseded
 * session saves and a missing account key.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Input.Raw;
using CommunityToolkit.Mvvm.ComponentModel;
using Sentry;
using SkiaSharp;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    private sealed partial record LongPollContext;

    /// <summary>
    /// Pairs a long-poll context with its outcome; Response and Failure are both nullable and
    /// nothing here forces exactly one to be set.
    /// </summary>
    private sealed record ReceivedPoll(
        LongPollContext Context,
        HttpResponseMessage? Response,
        Exception? Failure);

    private sealed class CapturedItemImageSource : IClipboardImageSource, IDisposable
    {
        private readonly IAsyncDataTransfer _data;
        private readonly AvaloniaClipboardImageSource _nativeSource;
        /// <summary>
        /// When false, Dispose only drops the cached bitmap and leaves disposing it to whoever owns
        /// it.
        /// </summary>
        private readonly bool _ownsBitmap;
        private readonly bool _allowNativeFallback;
        private readonly bool _foreignSelection;
        private readonly ClipboardRevision? _snapshotRevision;
        private Bitmap? _bitmap;
        /// <summary>
        /// Reset at the start of every TryReadPngTargetFirstAsync call, so it reflects only the
        /// latest read.
        /// </summary>
        private bool _pngTargetWasTooLarge;

        public CapturedItemImageSource(
            IAsyncDataTransfer data,
            AvaloniaClipboardImageSource nativeSource,
            bool ownsBitmap,
            bool allowNativeFallback = true,
            bool foreignSelection = false,
            ClipboardRevision? snapshotRevision = null)
        {
            _data = data;
            _nativeSource = nativeSource;
            _ownsBitmap = ownsBitmap;
            _allowNativeFallback = allowNativeFallback;
            _foreignSelection = foreignSelection;
            _snapshotRevision = snapshotRevision;
        }

        public async Task<Bitmap?> TryGetBitmapAsync()
        {
            try
            {
                // A null result is stored as null, so a later call reads again; only a non-null
                // bitmap is reused.
                return _bitmap ??= await _data.TryGetBitmapAsync();
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates, while any other failure is reported as no bitmap.
                throw;
            }
            catch
            {
                return null;
            }
        }

        public void Dispose()
        {
            if (_ownsBitmap)
                _bitmap?.Dispose();
            // Clearing the field means a later TryGetBitmapAsync reads again instead of returning
            // a disposed bitmap.
            _bitmap = null;
        }

        public Task<IReadOnlyList<string>> GetDataFormatsAsync()
            => Task.FromResult<IReadOnlyList<string>>(_data.Formats.Select(f => f.Identifier).ToArray());

        public async Task<object?> GetDataAsync(string format)
        {
            // Matching ignores case; bitmap requests return null here and are served by
            // TryGetBitmapAsync instead.
            var nativeFormat = _data.Formats.FirstOrDefault(
                f => string.Equals(f.Identifier, format, StringComparison.OrdinalIgnoreCase));
            if (nativeFormat is null || nativeFormat == DataFormat.Bitmap)
                return null;
            try
            {
                // Items are tried in order and the first non-null raw value wins; non-cancellation
                // errors are swallowed and give null.
                foreach (var item in _data.Items)
                {
                    if (await item.TryGetRawAsync(nativeFormat) is { } raw)
                        return raw;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// With native fallback off, a completed null task is returned without touching the native
        /// source.
        /// </summary>
        public Task<byte[]?> TryGetPlatformImageBytesAsync()
            => _allowNativeFallback ? _nativeSource.TryGetPlatformImageBytesAsync() : Task.FromResult<byte[]?>(null);

        public bool PngTargetWasTooLarge
            => _pngTargetWasTooLarge;

        public async Task<byte[]?> TryReadPngTargetFirstAsync()
        {
            _pngTargetWasTooLarge = false;
            // Reads only when native fallback is allowed, the selection is foreign and a reader is
            // available; otherwise null with the flag left false.
            if (!_allowNativeFallback || !_foreignSelection || X11PngTargetRead.ForCapture() is not { } read) return null;
            var result = await read.TryReadWithOutcomeAsync(
                _snapshotRevision, DesktopClipboardAdapter.Current.CurrentDeadline);
            // Lets callers tell a size refusal apart from absent data; the bytes are returned
            // whatever the outcome.
            _pngTargetWasTooLarge = result.Outcome == X11SelectionReader.Outcome.TooLarge;
            return result.Bytes;
        }
    }

    internal sealed record ContactFallbackSnapshot(
        LocalClipboardSnapshot Value,
        string? Html,
        bool HtmlReadable,
        bool IsOwned,
        string Formats,
        uint WindowsRevision,
        long? MacRevision,
        bool IsRemote = false);

    /// <summary>
    /// Format list is copied once at construction; Dispose does nothing, so the wrapped item is
    /// never disposed through this wrapper.
    /// </summary>
    private sealed class SelectedItemData(IAsyncDataTransferItem item) : IAsyncDataTransfer, IDisposable
    {
        public IReadOnlyList<DataFormat> Formats { get; } = item.Formats.ToArray();
        public IReadOnlyList<IAsyncDataTransferItem> Items { get; } = [item];
        public void Dispose() { }
    }

    internal sealed record ClipboardCaptureWitness(
        ClipboardRevision Revision,
        long OwnRevision,
        IAsyncDataTransfer? BorrowedData,
        string? IsolatedText);

    internal readonly record struct ClipboardSnapshotValueRead(bool Succeeded, string? Value);
    internal readonly record struct ClipboardRemoteOriginMarkerRead(
        bool Succeeded,
        bool IsMarked);

    /// <summary>
    /// Deriving from OperationCanceledException means catch blocks that rethrow cancellation, like
    /// those above, pass this on too.
    /// </summary>
    internal sealed class ClipboardSessionPersistSupersededException
        : OperationCanceledException
    {
        public ClipboardSessionPersistSupersededException()
            : base("Clipboard session publication was refused.")
        {
        }
    }

    /// <summary>
    /// Keeps the refusal reason so callers can react to why the minted session was not saved.
    /// </summary>
    internal sealed class ClipboardSessionPersistRefusedException : Exception
    {
        public ClipboardSessionPersistRefusedException(
            AuthTokenService.AccountSessionPersistRefusal refusal)
            : base("The relay minted a clipboard session, but this device could not save it.")
        {
            Refusal = refusal;
        }

        internal AuthTokenService.AccountSessionPersistRefusal Refusal { get; }
    }

    internal sealed class ClipboardEncryptionUnavailableException : InvalidOperationException
    {
        public ClipboardEncryptionUnavailableException()
            : base("A current account key is required; refusing to publish plaintext.")
        {
        }
    }

    private sealed partial record ClipboardTargetRoster
    {
        /// <summary>
        /// The three collections are stored as given, not copied, so later changes by their owner
        /// show through.
        /// </summary>
        public ClipboardTargetRoster(
            IReadOnlyDictionary<string, string> eligiblePlatforms,
            IReadOnlySet<string> incompatibleDeviceIds,
            IReadOnlySet<string> pendingDeviceIds)
        {
            EligiblePlatforms = eligiblePlatforms;
            IncompatibleDeviceIds = incompatibleDeviceIds;
            PendingDeviceIds = pendingDeviceIds;
        }
    }
}
