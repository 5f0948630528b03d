/*
 * Records that carry clipboard sync data: the outcome of an automatic apply, the request body for
 * publishing a clipboard entry, a publish attempt keyed by its snapshot, and a captured local
 * clipboard state. A snapshot's Origin is fixed when the record is built, from its remote-origin
 * marker.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    private sealed record ClipboardAutomaticApplyOutcome(
        ClipboardAutomaticApplyOutcomeKind Kind,
        string? SkipReason = null)
    {
        /// <summary>
        /// Applied, AcknowledgementOnly and Waiting are shared instances with no reason, while
        /// Skipped builds a new record per call. Record value equality still matches two Skipped
        /// outcomes with the same reason.
        /// </summary>
        internal static ClipboardAutomaticApplyOutcome Applied { get; } = new(ClipboardAutomaticApplyOutcomeKind.Applied);
        internal static ClipboardAutomaticApplyOutcome AcknowledgementOnly { get; } = new(ClipboardAutomaticApplyOutcomeKind.AcknowledgementOnly);
        internal static ClipboardAutomaticApplyOutcome Waiting { get; } = new(ClipboardAutomaticApplyOutcomeKind.Waiting);
        internal static ClipboardAutomaticApplyOutcome Skipped(string reason) => new(ClipboardAutomaticApplyOutcomeKind.Skipped, reason);
    }

    /// <summary>
    /// SaveToHistory defaults to false, so a caller must opt in to keeping the published entry in
    /// history.
    /// </summary>
    internal sealed record ClipboardPublishBody(
        string? Text,
        string ContentType,
        string? PayloadBase64,
        string OriginPlatform,
        string OriginDeviceId,
        bool Encrypted,
        string ClientEventId,
        int KeyVersion,
        bool SaveToHistory = false);

    /// <summary>
    /// Pairs the publish body with the snapshot key it was built from, so the body can be traced
    /// back to its local capture.
    /// </summary>
    internal sealed record ClipboardPublishAttempt(string SnapshotKey, ClipboardPublishBody Body);

    internal sealed record LocalClipboardSnapshot(
        string? ContentType,
        string? Text,
        string? ImageBase64,
        string HashSource,
        string? Hash,
        bool HasRemoteOriginMarker,
        string? PlainText = null,
        bool IsRich = false,
        string? ImageHash = null)
    {
        // The neutral origin lives in `Origin`, derived from the remote-origin marker.
        internal ClipboardOrigin Origin { get; init; } = HasRemoteOriginMarker ? ClipboardOrigin.Remote : ClipboardOrigin.Local;

        // Capture integrity witness (server-clipboard-patch.md §17.4). Held
        // on the record as an init-only property rather than a positional
        // parameter; it stays null unless set explicitly.
        internal ClipboardCaptureWitness? Witness { get; init; }

        /// <summary>
        /// Short form for plain captures: PlainText copies text, IsRich is false and ImageHash is
        /// null. For example, text "abc" also yields PlainText "abc".
        /// </summary>
        internal LocalClipboardSnapshot(
            string? contentType,
            string? text,
            string? imageBase64,
            string hashSource,
            string? hash,
            bool hasRemoteOriginMarker)
            : this(contentType, text, imageBase64, hashSource, hash, hasRemoteOriginMarker, text, false, null)
        {
        }
    }
}
