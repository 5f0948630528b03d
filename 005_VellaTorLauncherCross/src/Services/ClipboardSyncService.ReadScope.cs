using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using VellaTor.Core.Clipboard;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using static VellaTor.Launcher.Cross.Helpers.LauncherHelpers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Synchronizes the text, rich-text, HTML, and PNG representations that the
/// latest clipboard copy during consent-backed clipboard access contains.
/// A generation counter prevents a publish execution from continuing after
/// consent, conversation, or recipient authority changes.
/// </summary>
public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Wire shape of a publish request; every member is nullable, so a request may carry text in
    /// Message, an image in Image, or both.
    /// </summary>
    private sealed record ClipboardPublishBody(string? ConversationId, string? Recipient, string? Message, string? Image);
    private sealed record LocalClipboardSnapshot(
        string ContentType,
        string? Image,
        string? Html,
        string Text,
        string Hash,
        bool IsRemoteOrigin);

    private sealed record ClipboardAutomaticApplyOutcome(
        ClipboardApplyResult Result,
        int SkipReason,
        bool Suppressed);

    // Marks clipboard content written by the live Contact clipboard owner.
    internal static readonly DataFormat<byte[]> ContactApplyOwnerFormat = DataFormat.CreateBytesPlatformFormat(
        VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardDocument.PrivateOwnerFormat);

    /// <summary>
    /// Lifetime scope: one completed native read. By default it owns Avalonia's
    /// read-only IAsyncDataTransfer.
    /// </summary>
    internal sealed class ClipboardReadScope : IDisposable
    {
        /// <summary>
        /// May be null when the platform read returned nothing; every consumer must handle an empty
        /// scope.
        /// </summary>
        private readonly IAsyncDataTransfer? _data;
        private readonly bool _ownsData;

        private ClipboardReadScope(
            IAsyncDataTransfer? data,
            bool ownsData)
        {
            _data = data;
            _ownsData = ownsData;
        }

        public IAsyncDataTransfer? Data => _data;
        public bool OwnsData => _ownsData;

        /// <summary>
        /// The scope always takes ownership here, so the caller must dispose it once reading is
        /// finished, not before.
        /// </summary>
        public static async Task<ClipboardReadScope> OpenAsync(IClipboard clipboard)
        {
            return new ClipboardReadScope(
                await clipboard.TryGetDataAsync(),
                true);
        }

        public void Dispose()
        {
            // Only owned transfers are disposed; a borrowed transfer stays alive for whoever
            // handed it in.
            if (_ownsData)
                _data?.Dispose();
        }
    }

    /// <summary>
    /// Sequence and MacRevision are platform change counters; MacRevision is nullable where no
    /// revision is available.
    /// </summary>
    private readonly record struct ContactFallbackSnapshot(
        LocalClipboardSnapshot? Plain,
        string? Html,
        bool HtmlReadable,
        bool IsOwned,
        string RawFormatSet,
        uint Sequence,
        long? MacRevision,
        bool IsRemote);
    /// <summary>
    /// HasValue separates a format that was absent from one that was present but held null.
    /// </summary>
    private readonly record struct ClipboardSnapshotValueRead(
        bool HasValue,
        string? Value);
}
