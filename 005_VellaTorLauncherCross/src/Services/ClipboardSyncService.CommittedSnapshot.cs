/*
 * Captures a local clipboard snapshot only if the clipboard stays unchanged for the whole read. A
 * revision witness is read first. Then an image and a text bundle are read through guarded
 * operations and combined into a snapshot tagged with its origin. Afterwards the revision, the
 * write coordinator counter and any isolated backend text are checked again, and any change yields
 * null instead of a snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using SkiaSharp;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using AvaloniaThreading = Avalonia.Threading;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Returns null whenever a consistent capture cannot be proven. On success it returns a
    /// snapshot carrying a witness of the state it was read from.
    /// </summary>
    private async Task<LocalClipboardSnapshot?> TryCaptureCommittedSnapshotAsync(
        IClipboard clipboard,
        bool plainOnly)
    {
        await RequireCurrentClipboardOperationAsync();
        var initialWrites = ClipboardWriteCoordinator.Revision;
        // An odd coordinator revision aborts the capture before anything is read.
        if ((initialWrites & 1) != 0) return null;

        ClipboardRevision? before = await GuardClipboardOperationAsync(ReadClipboardRevisionAsync);
        // Without a starting revision there is nothing to compare against at the end, so the
        // capture is dropped.
        if (before is null)
        {
            LogOriginSuppression("capture", "witness_unavailable");
            return null;
        }

        // Read before opening the scope so the final check can detect isolated-backend text
        // changing during the capture.
        var isolatedText = IsolatedClipboardBackend.IsEnabled
            ? IsolatedClipboardBackend.TryGetText()
            : null;
        using ClipboardReadScope readScope = await ClipboardReadScope.OpenAsync(clipboard);
        var data = readScope.Data;
        // Data that exists but is not owned by the scope counts as borrowed, and only borrowed
        // data is kept in the witness.
        var borrowed = data is not null && !readScope.OwnsData;
        await RequireCurrentClipboardOperationAsync();

        LocalClipboardSnapshot local;
        if (data is null)
        {
            var formatResult = await GuardClipboardOperationAsync(
                () => ClipboardReadScope.ReadFormatsAsync(clipboard));
            // Only a clipboard with no formats at all falls back to a plain snapshot. Formats
            // without readable data make the capture fail.
            if (formatResult.Count > 0) return null;
            local = CreatePlainFallbackLocalSnapshot(isolatedText, null, false);
        }
        else
        {
            var origin = await GuardClipboardOperationAsync(
                () => ReadCapturedOriginAsync(data));
            var selected = SelectSnapshotItem(data);

            using var imageSource = new AvaloniaClipboardImageSource(clipboard);
            using var itemImage = new CapturedItemImageSource(
                selected,
                imageSource,
                !borrowed || ClipboardImageDataTransfer.IsOwnedImage(data),
                allowNativeFallback: true,
                foreignSelection:
                    !borrowed && !ClipboardImageDataTransfer.IsOwnedImage(data),
                snapshotRevision: before);
            var imageRead = await GuardClipboardOperationAsync(
                () => TryReadClipboardImageAsPngBase64Async(clipboard, itemImage));
            // A failed image read fails the whole capture rather than dropping only the image.
            if (!imageRead.Succeeded) return null;

            using var bundle = await GuardClipboardOperationAsync(
                () => TryCaptureTextBundleAsync(
                    clipboard,
                    selected,
                    !string.IsNullOrEmpty(imageRead.Value),
                    plainOnly,
                    !borrowed && data.Items.Count <= 1));
            local = CreateLocalSnapshot(bundle, imageRead.Value, origin != ClipboardOrigin.External)
                with { Origin = origin };

            // With neither text nor image, a hash is built from the version and the non-marker
            // format identifiers. For example, version 7 with formats A and B hashes
            // "non-syncable:7:A\nB", so changed contents still change the hash.
            if (bundle is null && string.IsNullOrEmpty(imageRead.Value))
            {
                var nonSyncableFormats = selected.Formats
                    .Select(format => format.Identifier)
                    .Where(format => !ClipboardImageDataTransfer.IsOwnershipMarkerFormat(format))
                    .ToArray();
                if (nonSyncableFormats.Length > 0)
                {
                    var marker = $"non-syncable:{before.Value.Version}:" +
                                 string.Join('\n', nonSyncableFormats);
                    local = local with { Hash = LauncherHelpers.ComputeHash(marker) };
                }
            }

            // Any non-external origin is logged, with unknown and app-written origins logged
            // separately.
            if (origin != ClipboardOrigin.External)
                LogOriginSuppression(
                    "capture",
                    origin == ClipboardOrigin.Unknown
                        ? "origin_unknown"
                        : "app_written");
        }

        ClipboardRevision? after = await GuardClipboardOperationAsync(ReadClipboardRevisionAsync);
        // Any difference in revision, write counter or isolated text means the clipboard changed
        // mid-read.
        if (before != after || initialWrites != ClipboardWriteCoordinator.Revision
            || (IsolatedClipboardBackend.IsEnabled
                && IsolatedClipboardBackend.TryGetText() != isolatedText))
            return null;

        // The witness records the starting revision, write counter, borrowed data and isolated
        // text.
        return local with
        {
            Witness = new ClipboardCaptureWitness(
                before.Value,
                initialWrites,
                borrowed ? data : null,
                isolatedText)
        };
    }
}
