using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One persisted attention state.
/// </summary>
internal sealed record AttentionSnapshot(
    int Version,
    string Scope,
    Dictionary<string, DateTimeOffset> Unseen,
    HashSet<string> Seen,
    HashSet<string> Retired,
    HashSet<string> Announced,
    HashSet<string> Invitations,
    HashSet<string>? BatchIds = null);

/// <summary>
/// Reads and writes the attention journal as JSON.
/// </summary>
internal sealed class AttentionJournal : IAttentionJournal
{
    string _path;

    public AttentionJournal(string path)
    {
        _path = path;
    }

    /// <summary>
    /// Reads the journal from disk. A missing file is a legitimate first launch. Any other I/O or parse error,
    /// or an empty document, reports failure so the monitor retries the exact missed load instead of
    /// initializing a fresh baseline.
    /// </summary>
    public bool TryLoad(out AttentionSnapshot? snapshot)
    {
        snapshot = null;
        try
        {
            // A file containing the JSON literal null deserializes to null and reports failure,
            // the same as a parse error.
            snapshot = JsonSerializer.Deserialize<AttentionSnapshot>(File.ReadAllText(_path));
            return snapshot is not null;
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or directory reports success with a null snapshot, which callers
            // treat as a first launch.
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the journal to disk through a unique sibling temporary file and commits it with replacement.
    /// Callers never share a deterministic temp endpoint, and failure reports false so callers keep the exact
    /// change set until a later complete save succeeds.
    /// </summary>
    public bool TrySave(AttentionSnapshot snapshot)
    {
        // A fresh GUID suffix per call keeps concurrent or retried saves from colliding; CreateNew
        // below fails instead of reusing an existing file.
        string temporaryPath = _path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            string? directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                JsonSerializer.Serialize(stream, snapshot);
                // The data is flushed to disk before the move, so the replaced journal never
                // points at content still only in buffers.
                stream.Flush(flushToDisk: true);
            }

            // The move replaces the journal in one step, so a reader sees either the old or the
            // new document, never a partial write.
            File.Move(temporaryPath, _path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            try
            {
                // After a successful move the temporary path no longer exists, so this only
                // removes leftovers from a failed save.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Cleanup is best effort. The next save uses a different sibling name and never consumes an
                // older temporary artifact as its publication target.
            }
        }
    }
}
