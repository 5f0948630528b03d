using VellaTor.Server;

// The clipboard history projection, moved unchanged out of the held Program.RecordAndInviteScopes.cs: the history
// handlers of Program.ClipboardHistoryAndAccountKeys build it.
internal partial class Program
{
    private sealed record ClipboardEventView(
        long Id,
        string OriginPlatform,
        string OriginDeviceId,
        string ContentType,
        string? Text,
        int TextLength,
        string Preview,
        int PayloadLength,
        string? PayloadBase64,
        DateTimeOffset CreatedAtUtc,
        bool Encrypted,
        string? ClientEventId,
        int KeyVersion,
        IReadOnlyList<string> Recipients,
        bool SaveToHistory);

    private sealed class ClipboardProjectionScope
    {
        public bool includeOpaquePayload;
        public Dictionary<long, IReadOnlyList<string>> recipients = null!;

        /// <summary>
        /// Lengths are reported as 0 for encrypted records so their size is not revealed; content,
        /// client event id and key version are sent only when includeOpaquePayload is set.
        /// </summary>
        internal ClipboardEventView ToView(ClipboardEventRecord x)
        {
            var textLength = x.Encrypted ? 0 : x.Text.Length;
            var payloadLength = x.Encrypted ? 0 : x.PayloadBase64?.Length ?? 0;
            return new ClipboardEventView(
                x.Id,
                x.OriginPlatform,
                x.OriginDeviceId,
                x.ContentType,
                includeOpaquePayload ? x.Text : null,
                textLength,
                string.Empty,
                payloadLength,
                includeOpaquePayload ? x.PayloadBase64 : null,
                x.CreatedAtUtc,
                x.Encrypted,
                includeOpaquePayload ? x.ClientEventId : null,
                includeOpaquePayload ? x.KeyVersion : 0,
                recipients.GetValueOrDefault(x.Id, Array.Empty<string>()),
                x.SaveToHistory);
        }
    }
}
