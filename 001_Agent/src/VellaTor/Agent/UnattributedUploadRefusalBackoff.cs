namespace VellaTor.Agent;


// Backs off re-attempting an upload of this agent's own file after the
// server refused it as unattributed, instead of retrying the same
// refused content immediately.
internal static class UnattributedUploadRefusalBackoff
{
    private static readonly object Gate = new();
    // Keys for still-refused unattributed upload paths.  The pair
    // includes the content hash, so a refusal is deferred independently
    // of later same-path changes.
    private static readonly Dictionary<string, (DateTimeOffset NotBefore, int Attempts)> Deferred =
        new(StringComparer.Ordinal);
    private const int SoftCapacity = 1024;
    private const int HardCapacity = 4096;

    // The Nth consecutive refusal at the same path with the same content
    // waits until this instant before its upload is attempted again.
    internal const int CardAfterRefusals = 5;

    private static string Key(string relativePath, string contentHash) =>
        // Relative locations are whitespace-sensitive user data, so
        // they must not be trimmed.  A lone line feed cannot appear in
        // this protocol's Base64url hash and is therefore unambiguous
        // as the key delimiter.
        relativePath + "\n" + contentHash;

    // 15, 30, 60, 120, then 240 seconds; capped at 300 seconds.
    internal static TimeSpan Delay(int attempts) =>
        TimeSpan.FromSeconds(Math.Min(300L, 15L << Math.Clamp(attempts - 1, 0, 5)));

    internal static int Defer(string relativePath, string contentHash, DateTimeOffset now)
    {
        lock (Gate)
        {
            var key = Key(relativePath, contentHash);
            // The count saturates at 16, so repeated refusals never overflow it.
            var attempts = Deferred.TryGetValue(key, out var current)
                ? Math.Min(current.Attempts + 1, 16)
                : 1;
            // Only a new key can trigger eviction; re-deferring a known key never displaces
            // another entry.
            if (Deferred.Count >= SoftCapacity && !Deferred.ContainsKey(key))
                Evict(now);

            Deferred[key] = (now + Delay(attempts), attempts);
            return attempts;
        }
    }

    private static void Evict(DateTimeOffset now)
    {
        // Among entries still waiting, the one with the fewest attempts is dropped first.
        var victim = Deferred
            .Where(pair => pair.Value.NotBefore > now)
            .OrderBy(pair => pair.Value.Attempts)
            .FirstOrDefault();
        if (victim.Key is not null)
        {
            Deferred.Remove(victim.Key);
            return;
        }

        // With no pending entry to drop, expired entries may accumulate until the hard capacity is
        // reached.
        if (Deferred.Count < HardCapacity)
            return;

        // At 4096 entries, the entry with the fewest attempts is removed whether or not it has
        // expired.
        Deferred.Remove(Deferred.MinBy(pair => pair.Value.Attempts).Key);
    }

    internal static bool IsDeferred(string relativePath, string contentHash, DateTimeOffset now)
    {
        // An expired entry reports false but stays stored, so the next Defer on the same key
        // continues its attempt count.
        lock (Gate)
            return Deferred.TryGetValue(Key(relativePath, contentHash), out var entry)
                && now < entry.NotBefore;
    }

    // Visible to tests only.
    internal static void ResetForTesting()
    {
        lock (Gate)
            Deferred.Clear();
    }
}
