/*
 * Appends text to a log file while keeping the file no larger than a byte cap, under a lock that
 * serialises callers in this process only. When the new bytes fit beside the current file, they
 * are appended in place. Otherwise the newest complete lines that still fit are read from the file
 * and written, followed by the new text, to a temporary file that is then moved over the original.
 * Text larger than the whole cap is first cut down to its trailing characters.
 */
namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>
/// Keeps a compact diagnostic view while preserving the current line-oriented file format.
/// </summary>
internal static class BoundedLogWriter
{
    internal const int DefaultMaxBytes = 5 * 1024 * 1024;
    internal const int DefaultRetainedBytes = 2 * 1024 * 1024;
    private static readonly object Gate = new();
    private static readonly System.Text.UTF8Encoding Utf8 = new(false);

    internal static void Append(string path, string text)
    {
        Append(path, text, DefaultMaxBytes, DefaultRetainedBytes);
    }

    internal static void Append(string path, string text, int maxBytes, int retainedBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
        ArgumentOutOfRangeException.ThrowIfNegative(retainedBytes);

        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Trimming to maxBytes keeps incoming.Length at or below maxBytes, so the subtraction
            // on the retention step never goes negative.
            byte[] incoming = EncodeTail(text, maxBytes);
            long currentBytes = File.Exists(path) ? new FileInfo(path).Length : 0;

            if (currentBytes + incoming.Length <= maxBytes)
            {
                AppendBytes(path, incoming);
                return;
            }

            // Example with the defaults: a 4.5 MiB file plus 1 MiB of new text exceeds 5 MiB, so
            // min(2 MiB, 5 MiB − 1 MiB) = 2 MiB of old content is kept.
            int retentionBytes = Math.Min(retainedBytes, maxBytes - incoming.Length);
            byte[] retained = ReadCompleteLineTail(path, retentionBytes);
            Compact(path, retained, incoming);
        }
    }

    private static byte[] EncodeTail(string text, int byteBudget)
    {
        if (Utf8.GetByteCount(text) <= byteBudget)
            return Utf8.GetBytes(text);

        int end = text.Length;
        int retainedBytes = 0;

        while (end > 0)
        {
            // Steps back one code point at a time, so a surrogate pair is counted as a unit and
            // never split across the cut.
            int units = end >= 2 && char.IsSurrogatePair(text[end - 2], text[end - 1]) ? 2 : 1;
            int start = end - units;
            int bytes = Utf8.GetByteCount(text.AsSpan(start, units));
            // Stops at the first code point that would overflow, so the result is at most
            // byteBudget bytes.
            if (retainedBytes + bytes > byteBudget)
                break;

            retainedBytes += bytes;
            end = start;
        }

        return Utf8.GetBytes(text[end..]);
    }

    private static byte[] ReadCompleteLineTail(string path, int byteBudget)
    {
        if (byteBudget <= 0 || !File.Exists(path))
            return [];

        using FileStream input = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);

        // The cast is safe because the value is capped by an int budget.
        int count = (int)Math.Min(input.Length, byteBudget);
        if (count == 0)
            return [];

        long offset = input.Length - count;
        input.Position = offset;
        byte[] tail = new byte[count];
        input.ReadExactly(tail);

        // The whole file fits, so the tail already starts at a line boundary.
        if (offset == 0)
            return tail;

        int lineEnd = Array.IndexOf(tail, (byte)'\n');
        // With no newline the tail is all one partial line, and a newline in the final byte leaves
        // nothing after it, so both cases keep no old content.
        if (lineEnd < 0 || lineEnd == tail.Length - 1)
            return [];

        return tail[(lineEnd + 1)..];
    }

    private static void AppendBytes(string path, byte[] bytes)
    {
        using FileStream output = new(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        output.Write(bytes);
    }

    private static void Compact(string path, byte[] previous, byte[] incoming)
    {
        // Process id plus a GUID gives each compaction its own name, and CreateNew fails rather
        // than reuse an existing file.
        string temporary = $"{path}.compact-{Environment.ProcessId}-{Guid.NewGuid():N}";
        try
        {
            using (FileStream output = new(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.Read))
            {
                output.Write(previous);
                output.Write(incoming);
                // Flushes to disk before the move, so the replaced log never holds half-written
                // data.
                output.Flush(true);
            }

            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // A temp file left behind by a failed write or move is removed; after a successful
            // move it no longer exists.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }
}
