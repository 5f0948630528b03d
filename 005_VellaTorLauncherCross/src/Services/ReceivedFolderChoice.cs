using System;
using System.IO;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

// UnavailableConfigured: a configured folder the launcher could not use and quietly stepped around.
internal readonly record struct ReceivedFolderChoice(
    string Path,
    string? UnavailableConfigured)
{
    /// <summary>
    /// True only when a configured folder was set aside for the default.
    /// </summary>
    public bool FellBack => !string.IsNullOrEmpty(UnavailableConfigured);
}

internal static class ReceivedFolderFallback
{
    /// <summary>
    /// Chooses the folder for received files. An empty or whitespace setting, or one equal to the
    /// default, yields the default without reporting a fallback.
    /// </summary>
    public static ReceivedFolderChoice Resolve(
        string? configured,
        string? defaultFolder,
        Func<string, bool> directoryExists,
        bool allowTemporary = false)
    {
        var chosen = (configured ?? string.Empty).Trim();
        if (chosen.Length == 0)
        {
            return new ReceivedFolderChoice(defaultFolder!, null);
        }

        if (string.Equals(chosen, defaultFolder, StringComparison.Ordinal))
        {
            return new ReceivedFolderChoice(defaultFolder!, null);
        }

        // The temporary refusal is applied here, not only where the folder is
        // picked: a choice made before this refusal existed, left committed to
        // the settings file, must be ignored on the next launch too.
        if ((!allowTemporary && ReceivedFolderSafety.IsTemporary(chosen))
            || !directoryExists(chosen))
        {
            // The refused value is kept so the fallback can be reported.
            return new ReceivedFolderChoice(defaultFolder!, chosen);
        }

        return new ReceivedFolderChoice(chosen, null);
    }
}

internal readonly record struct ReceivedFolderInputResult(
    ReceivedFolderInputKind Kind,
    string Path);

// Turns the received-folder box's typed text into something committable.
internal static class ReceivedFolderInput
{
    /// <summary>
    /// Ensures the directory exists only for a value that will actually be committed.
    /// </summary>
    public static ReceivedFolderInputResult Evaluate(
        string? typed,
        string? committed,
        string defaultFolder,
        string homeDirectory,
        Func<string, bool> ensureDirectory)
    {
        var candidate = (typed ?? string.Empty).Trim();

        // Compared before any normalising, so retyping the committed text exactly does nothing.
        if (string.Equals(candidate, (committed ?? string.Empty).Trim(), StringComparison.Ordinal))
        {
            return new ReceivedFolderInputResult(ReceivedFolderInputKind.Unchanged, candidate);
        }

        if (candidate.Length == 0)
        {
            // Clearing the box commits the default folder.
            return new ReceivedFolderInputResult(ReceivedFolderInputKind.Commit, defaultFolder);
        }

        // A box that means "save my received files in ~/Downloads" and instead
        // opens a directory literally named "~" is a box that silently does the
        // opposite of what it says. A folder chosen with the Browse button is
        // always absolute; this is for the folder that was typed.
        if (candidate == "~")
        {
            candidate = homeDirectory;
        }
        else if (candidate.StartsWith("~/", StringComparison.Ordinal)
            || candidate.StartsWith("~\\", StringComparison.Ordinal))
        {
            // For example, "~/Downloads" with home "/home/u" becomes "/home/u/Downloads".
            candidate = Path.Combine(homeDirectory, candidate[2..]);
        }

        // A relative path is resolved against the launcher's own working
        // directory, which is nobody's mental model of "my Downloads", and gets
        // persisted for every later launcher as well.
        if (!Path.IsPathFullyQualified(candidate)
            || candidate.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            return new ReceivedFolderInputResult(ReceivedFolderInputKind.Rejected, candidate);
        }

        string full;
        try
        {
            // "~/Downloads" and "~/Downloads/" must commit as the same value:
            // the box rewrites the committed value, and a mismatch re-commits.
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return new ReceivedFolderInputResult(ReceivedFolderInputKind.Rejected, candidate);
        }

        // Normalising can turn a typed spelling into the already-committed
        // folder, which is not a commit worth doing or reporting.
        if (string.Equals(full, (committed ?? string.Empty).Trim(), StringComparison.Ordinal))
        {
            return new ReceivedFolderInputResult(ReceivedFolderInputKind.Unchanged, full);
        }

        if (!ensureDirectory(full))
        {
            return new ReceivedFolderInputResult(ReceivedFolderInputKind.Rejected, full);
        }

        return new ReceivedFolderInputResult(ReceivedFolderInputKind.Commit, full);
    }

    // The budget is on the RESULT, not only on creating the folder: an in-flight
    // check cannot be interrupted, so waiting on Task.Delay until the check wins
    // makes the budget real. On expiry this returns false, exactly like a folder
    // that does not exist, and the check keeps running in the background.
    public static Task<bool> TryEnsureDirectoryAsync(string path)
        => TryEnsureDirectoryAsync(
            path,
            EnsureDirectoryTimeout,
            EnsureDirectoryOverride ?? TryEnsureDirectory);

    /// <summary>
    /// A timeout, an exception or a false result all come back as false.
    /// </summary>
    internal static async Task<bool> TryEnsureDirectoryAsync(
        string path, TimeSpan timeout, Func<string, bool> ensure)
    {
        // Run on the pool so a hung file system cannot block the caller.
        var check = Task.Run(() => ensure(path));
        if (await Task.WhenAny(check, Task.Delay(timeout)) != check)
        {
            // Observed even if it lands as a fault nobody awaits.
            _ = check.ContinueWith(
                t => { _ = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
            return false;
        }
        try
        {
            return await check;
        }
        catch (Exception)
        {
            // A failed check reads as a folder that could not be used.
            return false;
        }
    }

    // When null, TryEnsureDirectory is used.
    internal static Func<string, bool>? EnsureDirectoryOverride { get; set; }

    /// <summary>
    /// Applies only to the public overload; the internal one takes its own timeout.
    /// </summary>
    public static readonly TimeSpan EnsureDirectoryTimeout = TimeSpan.FromSeconds(30);

    public static bool TryEnsureDirectory(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            // Re-checked because the path may exist as something other than a directory
            // afterwards.
            if (!Directory.Exists(path))
            {
                return false;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return false;
        }

        // CreateDirectory succeeds against a directory the process cannot write,
        // so probe with a fresh file name and CreateNew. CreateNew also refuses to
        // follow a pre-planted file the way FileMode.Create's truncate-and-open
        // would. The probe name is unique per call so this can neither collide
        // with nor clobber anything.
        string probePath;
        try
        {
            probePath = Path.Combine(
                path,
                $".vellator-inbound-probe-{Guid.NewGuid():N}.tmp");
            using (var probe = new FileStream(probePath, FileMode.CreateNew, FileAccess.Write))
            {
                probe.WriteByte(0);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return false;
        }

        try
        {
            // Removed right away so the probe does not linger in the folder.
            File.Delete(probePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Left behind is at worst a stray file; never worth failing a box that just
            // proved the folder is writable.
        }
        return true;
    }
}
