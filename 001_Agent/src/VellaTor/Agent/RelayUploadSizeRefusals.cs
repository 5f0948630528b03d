using VellaTor.Core.Transfers;

namespace VellaTor.Agent;

/// <summary>
/// Module-static memory of uploads this agent has seen the relay refuse as over its size cap,
/// keyed by full file path, so the sync cycle can stop re-attempting each one on every tick. It
/// is rebuilt empty on agent start and is never persisted.
///
/// A refusal is taken against the exact plaintext byte length that was refused. Re-running
/// <see cref="RecheckFolder"/> at the top of every cycle drops a refusal when the file has since
/// changed length, vanished or been excluded, so an edited or newly-excluded file is never
/// blocked by a refusal recorded for its old state.
///
/// Once <see cref="Paths"/> holds <see cref="Capacity"/> entries, a new path is kept in a separate
/// overflow group (itself bounded by <see cref="Capacity"/>) rather than evicting a previously
/// admitted refusal. <see cref="RecheckFolder"/> promotes overflow back into <see cref="Paths"/>
/// whenever there is room again.
/// </summary>
internal static class RelayUploadSizeRefusals
{
    /// <summary>
    /// Each of the two groups is capped separately, so this value bounds the attributed group and
    /// the overflow group alike.
    /// </summary>
    private const int Capacity = 4096;

    /// <summary>
    /// File paths compare case-insensitively on Windows and ordinally everywhere else.
    /// </summary>
    private static StringComparer PathComparer()
        => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// Records an attributed refusal of this path; see the full overload.
    /// </summary>
    internal static bool Note(string fullPath, long plaintextBytes, long wireBytes, long limit)
        => Note(fullPath, plaintextBytes, wireBytes, limit, unattributed: false, out _);

    /// <summary>
    /// Records that the relay refused this path at <paramref name="plaintextBytes"/> (sent as
    /// <paramref name="wireBytes"/>) under a cap of <paramref name="limit"/>. Returns <c>true</c>
    /// when the attributed group gained a new or changed entry, <c>false</c> when an identical
    /// entry was only refreshed or when the attributed group was full, in which case
    /// <paramref name="overflow"/> is set and the refusal is kept in the overflow group while that
    /// has room (or already holds this path).
    /// </summary>
    internal static bool Note(string fullPath, long plaintextBytes, long wireBytes, long limit, bool unattributed, out bool overflow)
    {
        overflow = false;
        // The key is the normalised full path, so different spellings of one file map to the same
        // entry. Comparison follows PathComparer's case rule.
        var key = Path.GetFullPath(fullPath);
        var now = Clock();
        lock (Gate)
        {
            if (Paths.TryGetValue(key, out var existing))
            {
                var unchanged = existing.PlaintextBytes == plaintextBytes
                    && existing.WireBytes == wireBytes
                    && existing.Limit == limit
                    && existing.Unattributed == unattributed;
                // The timestamp is refreshed even when the entry is unchanged, so an unattributed
                // refusal noted again gets a fresh UnattributedLifetime instead of expiring from
                // its first sighting.
                Paths[key] = existing with { NotedAt = now };
                if (unchanged) return false;
            }
            else if (Paths.Count >= Capacity)
            {
                // The overflow flag is set whether or not the overflow group had room, so callers
                // learn the attributed group was full even when the refusal was not stored.
                overflow = true;
                // Once the overflow group is full it stops taking new paths, but a path it already
                // holds is still updated in place. Both groups together hold at most 2 × Capacity
                // entries.
                if (Overflow.Count < Capacity || Overflow.ContainsKey(key))
                    Overflow[key] = new Refusal(plaintextBytes, wireBytes, limit, unattributed, now);
                return false;
            }

            // A new or changed attributed entry wins over any overflow copy of the same path, so a
            // path is never held in both groups after this point.
            Overflow.Remove(key);
            // The path's probe is dropped because a fresh refusal already answers what the probe
            // was testing.
            DropProbeFor(key);
            Paths[key] = new Refusal(plaintextBytes, wireBytes, limit, unattributed, now);
            return true;
        }
    }

    /// <summary>
    /// How long an unattributed (<see cref="Refusal.Unattributed"/>) refusal stands, counted from
    /// its own <see cref="Refusal.NotedAt"/>, before it is treated as outdated.
    /// </summary>
    private static readonly TimeSpan UnattributedLifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Whether a refusal of exactly this plaintext length is still recorded for this path, in
    /// either group, and is not outdated against <paramref name="currentCeiling"/>.
    /// </summary>
    internal static bool IsRefused(string fullPath, long plaintextBytes, long currentCeiling = 0)
    {
        lock (Gate)
        {
            var key = Path.GetFullPath(fullPath);
            // The overflow group is checked first and the attributed group second. A hit in either
            // group blocks the upload only when its recorded length equals the current length.
            var noted = Overflow.TryGetValue(key, out var overflowRefusal)
                && overflowRefusal.PlaintextBytes == plaintextBytes
                && !IsOutdated(overflowRefusal, currentCeiling, Clock())
                ? overflowRefusal
                : Paths.TryGetValue(key, out var attributedRefusal)
                    && attributedRefusal.PlaintextBytes == plaintextBytes
                    && !IsOutdated(attributedRefusal, currentCeiling, Clock())
                    ? attributedRefusal
                    : default(Refusal?);
            return noted is not null;
        }
    }

    /// <summary>
    /// Whether a refusal no longer applies: an unattributed one once it has aged past
    /// <see cref="UnattributedLifetime"/> at <paramref name="now"/>, an attributed one once
    /// <paramref name="currentCeiling"/> is strictly above the limit it was refused at.
    /// </summary>
    private static bool IsOutdated(Refusal noted, long currentCeiling, DateTimeOffset now)
        => noted.Unattributed ? now - noted.NotedAt >= UnattributedLifetime : currentCeiling > noted.Limit;

    /// <summary>
    /// Forgets this path's recorded refusal, if any, in both groups.
    /// </summary>
    internal static void Clear(string fullPath)
    {
        lock (Gate)
        {
            var key = Path.GetFullPath(fullPath);
            Paths.Remove(key);
            Overflow.Remove(key);
        }
    }

    /// <summary>
    /// Drops every refusal under <paramref name="folderRoot"/>, in either group, whose file is now
    /// excluded, is outdated (<see cref="IsOutdated"/>), is absent or no longer matches the recorded
    /// plaintext length; a file whose length cannot be read is kept. Then promotes overflow back
    /// into the attributed group while there is room, drops probes started against another relay,
    /// and, when <paramref name="probeDue"/> is set, starts a probe for this folder (see
    /// <see cref="BeginProbe"/>).
    /// </summary>
    /// <returns>How many entries this call removed across both groups, plus one when a probe was
    /// started.</returns>
    internal static int RecheckFolder(string folderRoot, Func<string, bool>? isExcluded = null, long currentCeiling = 0, bool probeDue = false, string? relayBaseUrl = null)
    {
        var root = Path.GetFullPath(folderRoot);
        KeyValuePair<string, Refusal>[] attributed;
        KeyValuePair<string, Refusal>[] overflow;
        lock (Gate)
        {
            // Snapshot every refusal under this folder's root; each one is settled below, taking
            // the lock again only for its own removal.
            attributed = Paths.Where(pair => IsUnder(root, pair.Key)).ToArray();
            overflow = Overflow.Where(pair => IsUnder(root, pair.Key)).ToArray();
        }

        var dropped = 0;
        var now = Clock();
        foreach (var (fullPath, refusal) in attributed)
        {
            if ((isExcluded is not null && isExcluded(fullPath)) || IsOutdated(refusal, currentCeiling, now))
            {
                lock (Gate)
                {
                    // Remove may find the entry already gone if another thread removed it after
                    // the snapshot, so dropped counts only removals this call actually made.
                    if (Paths.Remove(fullPath)) dropped++;
                }
                continue;
            }
            // A failed match with unreadable set keeps the entry. Only a file that is missing or
            // has a different length is dropped.
            if (!LengthMatches(fullPath, refusal.PlaintextBytes, out var unreadable) && !unreadable)
            {
                // Absent or resized only: drop. An unreadable file is kept, since nothing has told us
                // its state has actually changed.
                lock (Gate)
                {
                    if (Paths.Remove(fullPath)) dropped++;
                }
            }
        }

        foreach (var (fullPath, refusal) in overflow)
        {
            // Overflow entries go through the same three checks as attributed ones, written here
            // as a single condition.
            if ((isExcluded is not null && isExcluded(fullPath)) || IsOutdated(refusal, currentCeiling, now) || (!LengthMatches(fullPath, refusal.PlaintextBytes, out var unreadable) && !unreadable))
            {
                lock (Gate)
                {
                    if (Overflow.Remove(fullPath)) dropped++;
                }
            }
        }

        lock (Gate)
        {
            // Promotion runs after the drops, so any room they freed is refilled from the overflow
            // group in this same cycle.
            PromoteOverflow();
            // This runs on every call, not only when a probe is due, so a relay change clears
            // stale probes even for folders that are not probing.
            DropProbesForOtherRelays(relayBaseUrl);
            if (probeDue)
            {
                // A started probe adds 1 to the return value. A caller that sees a non-zero result
                // cannot tell removals apart from a probe start.
                dropped += BeginProbe(root, now, relayBaseUrl);
            }
        }

        return dropped;
    }

    /// <summary>
    /// Moves overflow entries back into the attributed group while it has room, called with
    /// <see cref="Gate"/> held. It promotes at most <c>Capacity - Paths.Count</c> of them, in
    /// whatever order the overflow group enumerates.
    /// </summary>
    private static void PromoteOverflow()
    {
        foreach (var pair in Overflow.ToArray())
        {
            if (Paths.Count >= Capacity) break;
            Paths[pair.Key] = pair.Value;
            Overflow.Remove(pair.Key);
        }
    }

    /// <summary>
    /// The identity a probe is attributed against: the relay's base URL as configured, trimmed of
    /// trailing slashes and case-folded (a coarse match, not a canonicaliser). A missing URL yields
    /// <c>null</c>.
    /// </summary>
    private static string? RelayKey(string? relayBaseUrl)
        => string.IsNullOrWhiteSpace(relayBaseUrl) ? null : relayBaseUrl.Trim().TrimEnd('/').ToLowerInvariant();

    /// <summary>
    /// Drops every probe for one path, called with <see cref="Gate"/> held when that path gets a
    /// new refusal recorded: a probe verifies a refusal, so a fresh refusal leaves it no job.
    /// </summary>
    private static void DropProbeFor(string fullPath)
    {
        foreach (var pair in Probes.Where(pair => PathComparer().Equals(pair.Value.FullPath, fullPath)).ToArray())
            Probes.Remove(pair.Key);
    }

    /// <summary>
    /// Drops every probe attributed to a relay other than <paramref name="relayBaseUrl"/>, called
    /// with <see cref="Gate"/> held from <see cref="RecheckFolder"/> every cycle, so a probe started
    /// against one relay is never settled against another.
    /// </summary>
    private static void DropProbesForOtherRelays(string? relayBaseUrl)
    {
        var relay = RelayKey(relayBaseUrl);
        foreach (var pair in Probes.Where(pair => pair.Value.Relay != relay).ToArray())
            Probes.Remove(pair.Key);
    }

    /// <summary>
    /// Starts at most one probe for <paramref name="root"/>: keeps an existing probe that has not
    /// yet outlived <see cref="ProbeLifetime"/>, otherwise takes the smallest attributed refusal
    /// under this folder (ties broken by path) out of <see cref="Paths"/> and records it in
    /// <see cref="Probes"/>. Unattributed entries are never probed. Called with
    /// <see cref="Gate"/> held.
    /// </summary>
    /// <returns>1 when a probe was started, otherwise 0.</returns>
    private static int BeginProbe(string root, DateTimeOffset now, string? relayBaseUrl)
    {
        // Probes are keyed by folder root, so each folder has at most one. A probe younger than
        // ProbeLifetime is left running, and an older one is replaced below.
        if (Probes.TryGetValue(root, out var existing) && now - existing.StartedAt < ProbeLifetime)
            return 0;

        Probes.Remove(root);

        // The smallest refused file is picked as the cheapest retry. For example, with refusals at
        // 5 MB and 9 MB, the 5 MB file is probed. Ordinal ordering on the path makes the pick
        // repeatable between equal sizes.
        var candidate = Paths
            .Where(pair => !pair.Value.Unattributed && IsUnder(root, pair.Key))
            .OrderBy(pair => pair.Value.PlaintextBytes)
            .ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Cast<KeyValuePair<string, Refusal>?>()
            .FirstOrDefault();
        if (candidate is not { } probeFile) return 0;

        // The entry leaves the attributed group, so that group no longer blocks the file and the
        // sync cycle attempts the upload again.
        Paths.Remove(probeFile.Key);
        Probes[root] = new Probe(
            FullPath: probeFile.Key,
            RelativePath: Path.GetRelativePath(root, probeFile.Key).Replace('\\', '/'),
            Bytes: probeFile.Value.PlaintextBytes,
            StartedAt: now,
            Relay: RelayKey(relayBaseUrl));
        // This is called with Gate held.
        RelayTransferLimits.RearmProbe(relayBaseUrl);

        return 1;
    }

    /// <summary>
    /// Whether an upload of this folder-relative path and plaintext length is the folder's probe
    /// (see <see cref="BeginProbe"/>) and that probe has not yet expired.
    /// </summary>
    internal static bool IsProbe(string? folderRoot, string? relativePath, long plaintextBytes)
    {
        // With no folder root there is nothing to look up, so the answer is false.
        if (string.IsNullOrEmpty(folderRoot)) return false;
        lock (Gate)
        {
            var root = Path.GetFullPath(folderRoot);
            return Probes.TryGetValue(root, out var probe)
                && probe.Bytes == plaintextBytes
                && string.Equals(probe.RelativePath, relativePath, StringComparison.Ordinal)
                && Clock() - probe.StartedAt < ProbeLifetime;
        }
    }

    /// <summary>
    /// Called after an upload succeeded. When that upload was the folder's live probe, the probe is
    /// finished: it is removed, and if it was started against this same relay the relay's learned
    /// limit is forgotten and <c>true</c> is returned. Returns <c>false</c> when the upload was not
    /// a probe or the probe belonged to another relay.
    /// </summary>
    internal static bool NoteUploadSucceeded(string? folderRoot, string? relativePath, long plaintextBytes, string? relayBaseUrl)
    {
        // IsProbe takes the lock on its own, so the probe is looked up again below under a second
        // lock before anything is removed.
        if (!IsProbe(folderRoot, relativePath, plaintextBytes)) return false;

        var root = Path.GetFullPath(folderRoot!);
        lock (Gate)
        {
            // A probe started against a different relay is discarded without forgetting any
            // learned limit.
            if (Probes.TryGetValue(root, out var probe) && probe.Relay != RelayKey(relayBaseUrl))
            {
                Probes.Remove(root);
                return false;
            }

            Probes.Remove(root);
        }

        // The learned limit is forgotten outside Gate, and only after this folder's probe has been
        // removed.
        RelayTransferLimits.ForgetLearned(relayBaseUrl);
        return true;
    }

    /// <summary>
    /// Whether the file at <paramref name="path"/> still has <paramref name="expected"/> as its
    /// exact length. An unreadable file (it raced a delete, a permission flip) is reported as
    /// <c>false</c> with <paramref name="unreadable"/> set, so the caller can tell a transient read
    /// failure apart from a file that is really gone or resized.
    /// </summary>
    private static bool LengthMatches(string path, long expected, out bool unreadable)
    {
        unreadable = false;
        try
        {
            // A missing file yields false with unreadable left unset, so the caller treats it as
            // gone rather than as a transient failure.
            return File.Exists(path) && new FileInfo(path).Length == expected;
        }
        catch (IOException)
        {
            unreadable = true;
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            unreadable = true;
            return false;
        }
    }

    /// <summary>
    /// The refusals recorded under <paramref name="folderRoot"/> in the attributed group, as
    /// forward-slash paths relative to the root, together with the smallest limit recorded among
    /// the attributed (not unattributed) entries, together with the relative paths recorded as
    /// unattributed.
    /// </summary>
    internal static (IReadOnlyList<string> Paths, long LimitBytes, IReadOnlyList<string> Unattributed) ForFolder(string folderRoot)
    {
        var root = Path.GetFullPath(folderRoot);
        lock (Gate)
        {
            var attributed = Paths.Where(pair => IsUnder(root, pair.Key)).ToArray();
            var limited = attributed.Where(pair => !pair.Value.Unattributed).ToArray();
            return (
                attributed.Select(pair => Path.GetRelativePath(root, pair.Key).Replace('\\', '/')).Order(StringComparer.Ordinal).ToArray(),
                // Unattributed entries do not get a vote on the folder's limit.
                limited.Length == 0 ? 0 : limited.Min(pair => pair.Value.Limit),
                attributed.Where(pair => pair.Value.Unattributed).Select(pair => Path.GetRelativePath(root, pair.Key).Replace('\\', '/')).Order(StringComparer.Ordinal).ToArray());
        }
    }

    /// <summary>
    /// How many refusals under this folder currently sit in the overflow group rather than the
    /// attributed one (see <see cref="RecheckFolder"/>).
    /// </summary>
    internal static int OverflowCountFor(string folderRoot)
    {
        var root = Path.GetFullPath(folderRoot);
        lock (Gate) return Overflow.Keys.Count(key => IsUnder(root, key));
    }

    /// <summary>
    /// Forgets both groups' memory and every in-flight probe, and restores the real clock, for
    /// tests: a test needs an empty starting point rather than whatever an earlier test left in
    /// the same process.
    /// </summary>
    internal static void ResetForTesting()
    {
        lock (Gate)
        {
            Paths.Clear();
            Overflow.Clear();
            Probes.Clear();
        }
        // The real clock is restored so that a fake Clock from one test does not leak into the
        // next.
        Clock = () => DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Whether <paramref name="path"/> lies beneath <paramref name="root"/>, comparing on the
    /// path's shape rather than on a literal string prefix so a folder whose name merely begins
    /// with another folder's name (<c>Inspections</c> vs <c>Inspections_archive</c>) is not
    /// mistaken for it.
    /// </summary>
    private static bool IsUnder(string root, string path)
    {
        var relative = Path.GetRelativePath(root, path);
        // The root itself gives "." and is not counted as under itself. A path on a different
        // volume comes back rooted, and is also excluded.
        return relative != "." && !relative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relative);
    }

    private static readonly object Gate = new();

    private static readonly Dictionary<string, Refusal> Paths = new(PathComparer());

    /// <summary>
    /// Refusals noted while <see cref="Paths"/> was full, held here (up to <see cref="Capacity"/>
    /// entries) until <see cref="PromoteOverflow"/> finds room for them.
    /// </summary>
    private static readonly Dictionary<string, Refusal> Overflow = new(PathComparer());

    /// <summary>
    /// The probe currently in flight for each folder root.
    /// </summary>
    private static readonly Dictionary<string, Probe> Probes = new(PathComparer());

    /// <summary>
    /// How long a started probe stays in flight before <see cref="BeginProbe"/> may replace it and
    /// <see cref="IsProbe"/> stops recognising it.
    /// </summary>
    private static readonly TimeSpan ProbeLifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The clock is settable so that tests can drive the refusal and probe lifetimes without
    /// waiting.
    /// </summary>
    internal static Func<DateTimeOffset> Clock = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// A refused file picked for one more attempt, relative to its folder root.
    /// </summary>
    private readonly record struct Probe(string FullPath, string RelativePath, long Bytes, DateTimeOffset StartedAt, string? Relay);

    /// <summary>
    /// One recorded refusal: the plaintext and wire lengths that were refused, the cap that refused
    /// them, whether it was noted without folder attribution, and when it was last noted.
    /// </summary>
    private readonly record struct Refusal(long PlaintextBytes, long WireBytes, long Limit, bool Unattributed, DateTimeOffset NotedAt);
}
