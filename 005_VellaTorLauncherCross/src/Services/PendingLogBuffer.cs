/*
 * Holds log entries in memory until they are drained, bounding the entry count, an estimated byte
 * total and each entry's length. Enqueue marks each entry critical or ordinary, truncates long
 * text and evicts the oldest ordinary entries first to make room, counting every dropped or
 * truncated entry. TryDequeue hands entries out oldest first, but emits one summary line first
 * whenever those counters are nonzero, then resets them. Clear drops queued entries and can close
 * the buffer for good. All state is read and changed under a single lock.
 */
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services
{
    /// <summary>
    /// A memory-bounded buffer for log entries produced before the UI is ready.
    /// Critical entries are kept in preference to ordinary ones, and omitted or
    /// truncated entries are reported through a single summary line.
    /// </summary>
    internal sealed class PendingLogBuffer : IEnumerable<(DateTime Timestamp, string Text, string? Friendly)>
    {
        private readonly int _capacity;
        private readonly int _maximumBytes;
        private readonly int _maximumChars;
        private readonly object _gate = new();
        private readonly LinkedList<Entry> _entries = new();
        private int _bytes;
        private long _omitted, _omittedCritical, _truncated;
        private bool _closed;
        internal PendingLogBuffer(int capacity = 2500,
            int maximumBytes = 2 * 1024 * 1024, int maximumChars = 4096)
        {
            // Needs a positive capacity and character limit and a byte budget of at least 1024.
            if (capacity <= 0 || maximumBytes < 1024 || maximumChars <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            _capacity = capacity; _maximumBytes = maximumBytes; _maximumChars = maximumChars;
        }

        /// <summary>
        /// Stays false while a summary is still owed, even with no queued entries, because the next
        /// dequeue would still yield that summary line.
        /// </summary>
        internal bool IsEmpty { get { lock (_gate) return _entries.Count == 0 && _omitted == 0 && _truncated == 0; } }
        internal (int Entries, int Bytes) Snapshot { get { lock (_gate) return (_entries.Count, _bytes); } }

        internal void Enqueue((DateTime Timestamp, string Text, string? Friendly) item)
        {
            // Classification uses the text with incidental values stripped.
            var structuralText = Telemetry.StripIncidentalValues(item.Text);
            // An entry is critical if it carries the (user) prefix, is a device-revoked line, or
            // classifies as a fatal error once incidental values are stripped.
            var critical = item.Text.StartsWith("(user)", StringComparison.Ordinal)
                || MainWindow.IsDeviceRevokedLine(item.Text)
                || Telemetry.ClassifyLogLine(structuralText) == Telemetry.LogClass.FatalErrorLine;
            var text = Limit(item.Text);
            var friendly = item.Friendly == null ? null : Limit(item.Friendly);
            // Estimated cost is 128 plus two bytes per character of text and friendly text; a
            // 100-character text with no friendly text costs 328. Checked arithmetic throws on
            // overflow.
            var bytes = checked(128 + 2 * (text.Length + (friendly?.Length ?? 0)));
            lock (_gate)
            {
                if (_closed) return;
                // Limit returns the same instance when nothing is cut, so a new reference means
                // truncation happened; this is counted even if the entry is then dropped.
                if (!ReferenceEquals(text, item.Text) || !ReferenceEquals(friendly, item.Friendly)) _truncated++;
                // An entry larger than the whole budget can never fit, so it is dropped without
                // evicting anything.
                if (bytes > _maximumBytes) { Omit(critical); return; }
                while (_entries.Count >= _capacity || _bytes + bytes > _maximumBytes) {
                    LinkedListNode<Entry>? oldest = _entries.First;
                    while (oldest != null && oldest.Value.Critical) oldest = oldest.Next;
                    // If every queued entry is critical, an ordinary newcomer is the one dropped;
                    // a critical newcomer instead evicts the oldest critical entry.
                    if (oldest == null && !critical) { Omit(critical); return; }
                    oldest ??= _entries.First!;
                    _bytes -= oldest.Value.Bytes;
                    Omit(oldest.Value.Critical);
                    _entries.Remove(oldest);
                }
                _entries.AddLast(new Entry(item.Timestamp, text, friendly, critical, bytes));
                _bytes += bytes;
            }
        }
        /// <summary>
        /// The marker is appended after cutting, so truncated text runs past the limit by the
        /// marker's length.
        /// </summary>
        private string Limit(string text) => text.Length <= _maximumChars ? text : text[.._maximumChars] + " [display truncated]";
        private void Omit(bool critical) { _omitted++; if (critical) _omittedCritical++; }

        internal bool TryDequeue(out (DateTime Timestamp, string Text, string? Friendly) item)
            => TryDequeue(int.MaxValue, out item, out _);
        /// <summary>
        /// Returns false without removing anything when the next item costs more than
        /// remainingBytes, leaving it for a later drain.
        /// </summary>
        internal bool TryDequeue(int remainingBytes, out (DateTime Timestamp, string Text, string? Friendly) item, out int bytes)
        {
            lock (_gate) {
                // The summary always comes before queued entries, and the counters reset only once
                // it is actually handed out.
                if (_omitted > 0 || _truncated > 0) {
                    item = (DateTime.Now, "(user) Log display backlog: " + _omitted + " lines omitted (" + _omittedCritical + " critical); " + _truncated + " entries truncated. Diagnostic handling is separate from this limited display.", null);
                    bytes = 128 + 2 * item.Text.Length;
                    if (bytes > remainingBytes) { item = default; bytes = 0; return false; }
                    _omitted = _omittedCritical = _truncated = 0;
                    return true;
                }
                var node = _entries.First;
                if (node is null || node.Value.Bytes > remainingBytes) { item = default; bytes = 0; return false; }
                _entries.RemoveFirst(); _bytes -= node.Value.Bytes;
                item = (node.Value.Timestamp, node.Value.Text, node.Value.Friendly);
                bytes = node.Value.Bytes;
                return true;
            }
        }
        /// <summary>
        /// Once closed, the buffer stays closed, and every later Enqueue is ignored. With
        /// <paramref name="requestDrain"/> an open buffer counts the dropped entries as omitted, so the
        /// next drain reports them in its summary line; without it the clear leaves nothing to drain.
        /// </summary>
        internal void Clear(bool close = false, bool requestDrain = true)
        {
            lock (_gate)
            {
                // Or-assignment means a later Clear with close false cannot reopen the buffer.
                _closed |= close;
                if (requestDrain && !_closed)
                {
                    foreach (var entry in _entries) Omit(entry.Critical);
                }
                else
                {
                    // Closing, or clearing without a drain request, also discards the pending
                    // summary.
                    _omitted = _omittedCritical = _truncated = 0;
                }
                _entries.Clear(); _bytes = 0;
            }
        }
        public IEnumerator<(DateTime Timestamp, string Text, string? Friendly)> GetEnumerator()
        { lock (_gate) return _entries.Select(e => (e.Timestamp, e.Text, e.Friendly)).ToArray().AsEnumerable().GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        private sealed record Entry(DateTime Timestamp, string Text, string? Friendly, bool Critical, int Bytes);
    }
}
