using System.Text;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Marker file naming the owner of a legacy account API key.  A missing
/// marker, a readable owner and an unreadable or malformed marker are kept
/// as distinct states.  The marker holds a single identity token and never a
/// credential.
/// </summary>
internal static class LegacyAccountKeyOwnerRecord
{
    internal const string FileName = "legacy-account-key-owner";

    internal static string DefaultPath => LauncherRuntimeOptions.GetVellaTorPath(FileName);

    internal enum State
    {
        Missing,
        Found,
        Unreadable,
    }

    internal readonly record struct Read(State State, string? Owner);

    internal static Read ReadAt(string path)
    {
        try
        {
            // A directory at the path is reported as unreadable rather than missing, so that
            // TryRecord does not try to write over it.
            if (Directory.Exists(path))
                return new Read(State.Unreadable, null);
            if (!File.Exists(path))
                return new Read(State.Missing, null);
            var first = File.ReadAllText(path, Encoding.UTF8).Trim();
            // Blank text, more than 256 characters or any control character makes the marker
            // unreadable, because a marker is expected to hold exactly one identity token.
            return string.IsNullOrWhiteSpace(first)
                || first.Length > 256
                || first.Any(char.IsControl)
                    ? new Read(State.Unreadable, null)
                    : new Read(State.Found, first);
        }
        catch (Exception) { return new Read(State.Unreadable, null); }
    }

    internal static bool TryRecord(string path, string owner)
    {
        if (string.IsNullOrWhiteSpace(owner)) return false;
        owner = owner.Trim();
        SweepCrashedWrites(path);
        var existing = ReadAt(path);
        // An existing marker is never replaced, even an unreadable one, so the first recorded
        // owner wins.
        if (existing.State != State.Missing) return true;
        // A unique scratch name keeps concurrent writers from colliding on a shared temporary
        // file.
        var tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var stream = new FileStream(tmp, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                var bytes = Encoding.UTF8.GetBytes(owner);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // With overwrite false, a marker that another writer moved into place first is left
            // intact, and the move throws here instead.
            File.Move(tmp, path, overwrite: false);
        }
        catch (Exception)
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch (Exception) { /* left for the next sweep */ }
        }
        // The outcome is decided by re-reading the file, so losing the race to another writer
        // still counts as success once any marker exists.
        var final = ReadAt(path);
        return final.State is State.Unreadable or State.Found;
    }

    // Removes scratch files left behind by writes that crashed between
    // creating the scratch file and moving it into place.
    private static void SweepCrashedWrites(string path)
    {
        try
        {
            var folder = Path.GetDirectoryName(path);
            if (folder is null || !Directory.Exists(folder)) return;
            foreach (var leak in Directory.EnumerateFiles(folder,
                         Path.GetFileName(path) + ".tmp-*"))
                try { File.Delete(leak); }
                catch (Exception) { /* in use or protected: leave it */ }
        }
        catch (Exception) { /* best-effort cleanup */ }
    }
}
