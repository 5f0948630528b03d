/*
 * Decides whether the local clipboard content must be read again. It does a cheap revision read
 * and compares it with the last too-large or already processed revision, and reads the content
 * only if they differ. That shortcut applies only when no baseline read or local publish is
 * pending and the recorded write-coordinator revision is even and still current.
 */
using Avalonia.Input.Platform;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Diagnostics;
using System.Net.Http.Json;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    async Task<(LocalClipboardSnapshot? Snapshot, ClipboardRevision? UnchangedRevision)> ReadChangedLocalClipboardAsync(
        IClipboard? clipboard)
    {
        // Cleared on every call so the flag describes only this read, and set again below when the
        // stored too-large revision still matches the clipboard.
        _tooLargeReadSkipped = false;
        if (!_baselineLocalClipboardOnNextRead &&
            _pendingLocalPublish is null &&
            (!IsolatedClipboardBackend.IsEnabled || RevisionReaderForQa is not null) &&
            _tooLargeRevision is { } tooLargeRevision &&
            (_tooLargeOwnRevision & 1L) == 0 &&
            _tooLargeOwnRevision == ClipboardWriteCoordinator.Revision &&
            await GuardClipboardOperationAsync(ReadClipboardRevisionAsync) == tooLargeRevision)
        {
            _tooLargeReadSkipped = true;
            return (null, null);
        }
        if (!_baselineLocalClipboardOnNextRead &&
            _pendingLocalPublish is null &&
            (!IsolatedClipboardBackend.IsEnabled || RevisionReaderForQa is not null) &&
            _processedLocalRevision is { } processedLocalRevision &&
            (_processedOwnRevision & 1L) == 0 &&
            _processedOwnRevision == ClipboardWriteCoordinator.Revision &&
            await GuardClipboardOperationAsync(ReadClipboardRevisionAsync) == processedLocalRevision)
        {
            // A null snapshot paired with a revision tells the caller the clipboard still holds
            // content it has already processed.
            return (null, processedLocalRevision);
        }
        var snapshot = await TryReadLocalClipboardAsync(clipboard);
        return (snapshot, null);
    }

}
