using System.Collections.Concurrent;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// A local FILE NAME that contains <c>\</c> cannot be represented on other
/// platforms: those systems read <c>\</c> as a folder separator, so the name would
/// materialize on every peer as a folder path the named file does not match.
///
/// Such a file is kept on ONE device only and never renamed: the operator decides how to
/// rename it. The first sighting of a name per (process, tree) logs a console line and
/// raises a telemetry notice; <see cref="Current"/> exposes the names still present.
/// </summary>
internal static class LocalBackslashNames
{
    // OBSERVED names only. A concurrent map so the first-sighting
    // check-and-record is one atomic operation.
    //
    // The value is the RAW relative path as the OS enumerated it, not a cleaned form:
    // "foo\bar.txt" and "foo/bar.txt" are distinct files on Unix, and rendering the cleaned
    // path would misreport the former as the latter. Keyed by root too, so one tree never
    // surfaces another tree's names.
    private static readonly ConcurrentDictionary<string, string> Observed = new(StringComparer.Ordinal);

    /// <summary>
    /// True for the one case that matters: a path whose NAME contains <c>\</c> on a platform
    /// where a name cannot carry it (every non-Windows host — on Windows <c>\</c> is already
    /// the folder separator, so a raw-<c>\</c> relative path is a NESTED path, not a
    /// backslash-inside-one-name).
    /// </summary>
    internal static bool IsBlocked(string rawRelativePath)
        => Path.DirectorySeparatorChar != '\\' && rawRelativePath.Contains('\\');

    /// <summary>
    /// Record one sighting; ONE console line and ONE telemetry notice per (process, tree, name).
    /// </summary>
    internal static void Observe(string rootFolder, string rawRelativePath)
    {
        // TryAdd fails on a key already present, so under a race exactly one caller logs and
        // raises the notice, and later sightings return here.
        if (!Observed.TryAdd(Key(rootFolder, rawRelativePath), rawRelativePath))
        {
            return;
        }

        Console.WriteLine(
            $"[sync][BLOCKED] reason=SYNC_INCOMPATIBLE_NAME path={LogValue.Escape(rawRelativePath)} " +
            "local name contains \"\\\"; kept on this device only. Rename it to sync it.");

        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            "A local file name contains a backslash, which other devices read as a folder separator; it is kept on this device only until renamed.",
            "agent-sync",
            new[] { "agent-local-backslash-name" });
    }

    /// <summary>
    /// The names observed for this tree, re-verified against the disk so a file removed since
    /// the sighting stops being advertised; ordinal-sorted for a stable payload.
    /// </summary>
    internal static IReadOnlyList<string> Current(string rootFolder)
    {
        // NUL never occurs in a path, so the separator stops a root such as "/a" from matching
        // keys for "/ab".
        var prefix = rootFolder + "\0";
        var names = new List<string>();

        // Keys carry the root prefix; values are the raw relative paths.
        foreach (var (key, raw) in Observed)
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            var full = Path.Combine(rootFolder, raw);
            // A directory counts as present too, since the raw name may have become a folder.
            if (File.Exists(full) || Directory.Exists(full))
            {
                names.Add(raw);
            }
            else
            {
                // Dropping the entry re-arms Observe, so a file that reappears under the same name
                // is reported again.
                Observed.TryRemove(key, out _);
            }
        }

        // Ordinal sorting keeps the order independent of culture, so the same set of names always
        // yields the same list.
        names.Sort(StringComparer.Ordinal);
        return names;
    }

    /// <summary>Test-only reset of the per-process dedupe state.</summary>
    internal static void ResetForTests() => Observed.Clear();

    // Raw rather than slash-normalized, so a file named "foo\bar.txt" on Unix remains
    // distinct from "foo/bar.txt" instead of colliding with it.
    private static string Key(string rootFolder, string raw) => rootFolder + "\0" + raw;
}
