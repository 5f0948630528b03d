using System.IO;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Which account owns the account-scoped local stores in the profile root, and moving them when the
/// owner changes. An owner marker beside the stores names the account they belong to. Signing out parks
/// them under <c>_parked/&lt;account&gt;</c>; signing that account in again restores them. Stores whose owner
/// is unknown or contradicted are parked under <c>_unattributed/&lt;time&gt;</c>, never handed to another
/// account and never deleted. A switch between accounts is recorded as pending until the new session is
/// committed; an "Add email" adoption keeps the stores and owes the adopted account's parked history a
/// merge, which is retried in the background.
/// </summary>
internal static partial class AccountLocalStoreCustody
{
    internal const string OwnerMarkerFileName = "account-store-owner";
    internal const string PendingSwitchFileName = "account-store-switch.pending";
    internal const string OwedMergesFileName = "account-store-owed-merges.json";
    internal const string ParkedDirectoryName = "_parked";
    internal const string UnattributedDirectoryName = "_unattributed";

    // An owed merge is tried this many times, with a doubling wait from the first delay, then given up.
    private const int MaxOwedMergeAttempts = 5;
    private static readonly TimeSpan FirstOwedMergeDelay = TimeSpan.FromMinutes(1);

    /// <summary>The profile-root entries that belong to the signed-in account (files and directories).</summary>
    internal static readonly IReadOnlyList<string> AccountStoreNames =
    [
        SentHistoryLocalStore.FileName,
        "sent-files-local.json",
        "share-links-local.json",
        "share-link-retry-intent.json",
        "received-transfers.json",
        "received-transfers.json.batches-v1",
        "received-batches-v1",
        "received-batches-v2",
        "received-contact-batches",
        "contact-clipboard-history.json",
        OwnerAliasesFileName,
    ];

    private static readonly object Gate = new();

    /// <summary>How an identity-verified owner adoption ended.</summary>
    internal sealed record AuthoritativeOwnerOutcome(
        AccountLocalStoreMoveReport? Parked = null,
        bool Relabelled = false,
        bool Superseded = false,
        bool Deferred = false);

    /// <summary>Where an owed Add email merge stands.</summary>
    internal enum OwedMergeState
    {
        Owed,
        Merged,
        Exhausted,
    }

    /// <summary>One owed merge after a retry pass.</summary>
    internal sealed record OwedMergeOutcome(
        string UserId,
        OwedMergeState State,
        bool StateChanged,
        AccountLocalStoreMoveReport? Report,
        DateTimeOffset? NextAttemptUtc,
        string Location,
        bool KeptApart);

    private sealed record OwedMergeEntry(string UserId, int Attempts, DateTimeOffset NextAttemptUtc);

    /// <summary>True while an account switch waits for its session commit (the marker is removed by <see cref="CompleteSwitch"/>).</summary>
    internal static bool HasPendingSwitch(string root) =>
        !string.IsNullOrWhiteSpace(root) && File.Exists(Path.Combine(root, PendingSwitchFileName));

    /// <summary>
    /// The principal a folder list requested with <paramref name="requestAccessToken"/> belongs to: the
    /// account session's owner when that session's bearer made the request, else none.
    /// </summary>
    internal static string? FolderListPrincipal(string? accountAccessToken, string? accountOwnerUserId, string? requestAccessToken)
    {
        var owner = accountOwnerUserId?.Trim();
        return !string.IsNullOrWhiteSpace(requestAccessToken)
               && string.Equals(accountAccessToken, requestAccessToken, StringComparison.Ordinal)
               && IsSafeUserId(owner)
            ? owner
            : null;
    }

    /// <summary>Parks the signed-out account's stores under its own name (under _unattributed when no owner is recorded).</summary>
    internal static AccountLocalStoreMoveReport ParkAtSignOut(string root)
    {
        lock (Gate)
        {
            var owner = ReadOwner(root);
            var report = owner is null
                ? MoveStores(root, UnattributedDestination(root))
                : MoveStores(root, Path.Combine(root, ParkedDirectoryName, owner));
            if (report.Complete)
                DeleteIfExists(Path.Combine(root, OwnerMarkerFileName));
            return report;
        }
    }

    /// <summary>
    /// Moves the stores from the outgoing account to <paramref name="incomingUserId"/> once every folder
    /// Agent has exited (<paramref name="pauseAgents"/>). Null when the exit could not be confirmed or the
    /// session moved on meanwhile: nothing moved. A linked adoption (<paramref name="linkedFromUserId"/>)
    /// keeps the stores in place under the incoming account and owes its parked history a merge.
    /// </summary>
    internal static async Task<IReadOnlyList<(string Step, AccountLocalStoreMoveReport Report)>?> SwitchAfterExitAsync(
        string root,
        string incomingUserId,
        Func<Task<bool>> pauseAgents,
        Func<bool> stillCurrent,
        string? linkedFromUserId)
    {
        ArgumentNullException.ThrowIfNull(pauseAgents);
        ArgumentNullException.ThrowIfNull(stillCurrent);
        var incoming = incomingUserId?.Trim();
        if (!IsSafeUserId(incoming))
            throw new IOException("The incoming account id cannot own local stores.");
        if (!await pauseAgents().ConfigureAwait(true) || !stillCurrent())
            return null;

        lock (Gate)
        {
            WriteText(Path.Combine(root, PendingSwitchFileName), incoming!);
            var steps = new List<(string Step, AccountLocalStoreMoveReport Report)>();
            var outgoing = ReadOwner(root);
            var linked = linkedFromUserId?.Trim();
            if (IsSafeUserId(linked) && string.Equals(outgoing ?? linked, linked, StringComparison.Ordinal))
            {
                // The adopted account's stores become the incoming account's: its rows keep their old
                // owner id, which the alias map resolves to the incoming account.
                WriteAlias(root, linked!, incoming!);
                WriteText(Path.Combine(root, OwnerMarkerFileName), incoming!);
                var parked = Path.Combine(root, ParkedDirectoryName, incoming!);
                if (Directory.Exists(parked) && Directory.EnumerateFileSystemEntries(parked).Any())
                {
                    OweMerge(root, incoming!, DateTimeOffset.UtcNow);
                    steps.Add(("merge-owed", new AccountLocalStoreMoveReport(
                        [], [], Directory.EnumerateFileSystemEntries(parked).Select(Path.GetFileName).OfType<string>().ToList(), parked)));
                }
                return steps;
            }

            // The stores already belong to the incoming account: nothing moves.
            if (string.Equals(outgoing, incoming, StringComparison.Ordinal))
                return steps;

            var park = outgoing is null
                ? MoveStores(root, UnattributedDestination(root))
                : MoveStores(root, Path.Combine(root, ParkedDirectoryName, outgoing));
            steps.Add((outgoing is null ? "park-unattributed" : "park", park));
            if (!park.Complete)
                return steps;
            steps.Add(("restore", Restore(root, incoming!)));
            return steps;
        }
    }

    /// <summary>Completes the pending switch to <paramref name="incomingUserId"/> after its session was committed.</summary>
    internal static void CompleteSwitch(string root, string incomingUserId)
    {
        lock (Gate)
        {
            var marker = Path.Combine(root, PendingSwitchFileName);
            var pending = File.Exists(marker) ? File.ReadAllText(marker).Trim() : null;
            if (pending is not null && !string.Equals(pending, incomingUserId?.Trim(), StringComparison.Ordinal))
                throw new IOException("The pending account switch names another account.");
            WriteText(Path.Combine(root, OwnerMarkerFileName), incomingUserId!.Trim());
            DeleteIfExists(marker);
        }
    }

    /// <summary>
    /// At startup, for the signed-in <paramref name="userId"/>: a switch to this account whose owner marker
    /// already names it is completed; stores with no recorded owner are adopted when the stored session is
    /// this account's; stores recorded for another account are parked unattributed; and this account's
    /// parked stores are restored when the live ones are its own or gone.
    /// </summary>
    internal static IReadOnlyList<(string Step, AccountLocalStoreMoveReport Report)> AdoptOwnerAtStartup(
        string root, string userId, string sessionOwnerUserId)
    {
        var steps = new List<(string Step, AccountLocalStoreMoveReport Report)>();
        var user = userId?.Trim();
        if (!IsSafeUserId(user))
            return steps;
        lock (Gate)
        {
            var owner = ReadOwner(root);
            var pendingMarker = Path.Combine(root, PendingSwitchFileName);
            if (File.Exists(pendingMarker)
                && string.Equals(File.ReadAllText(pendingMarker).Trim(), user, StringComparison.Ordinal)
                && string.Equals(owner, user, StringComparison.Ordinal))
                DeleteIfExists(pendingMarker);

            if (owner is null)
            {
                if (!PresentStores(root).Any() || string.Equals(sessionOwnerUserId?.Trim(), user, StringComparison.Ordinal))
                {
                    WriteText(Path.Combine(root, OwnerMarkerFileName), user!);
                }
                else
                {
                    var unknown = MoveStores(root, UnattributedDestination(root));
                    steps.Add(("park-unattributed", unknown));
                    if (!unknown.Complete)
                        return steps;
                }
            }
            else if (!string.Equals(owner, user, StringComparison.Ordinal))
            {
                var stale = MoveStores(root, UnattributedDestination(root));
                steps.Add(("park-unattributed-stale-owner", stale));
                if (!stale.Complete)
                    return steps;
            }

            if (Directory.Exists(Path.Combine(root, ParkedDirectoryName, user!)))
                steps.Add(("restore", Restore(root, user!)));
            else
                WriteText(Path.Combine(root, OwnerMarkerFileName), user!);
            return steps;
        }
    }

    /// <summary>
    /// The identity flow verified that the session belongs to <paramref name="userId"/>. Stores already
    /// recorded for it stay; stores recorded for the session's previous owner id (or for none) are
    /// re-labelled to it; stores recorded for any other account are parked unattributed once the folder
    /// Agents have exited. <paramref name="onCommitted"/> runs after a re-label is written.
    /// </summary>
    internal static async Task<AuthoritativeOwnerOutcome> AdoptAuthoritativeOwnerAsync(
        string root,
        string userId,
        string sessionOwnerBefore,
        Func<Task<bool>> pauseAgents,
        Func<bool> stillCurrent,
        Action? onCommitted = null)
    {
        var user = userId?.Trim();
        if (!IsSafeUserId(user))
            return new AuthoritativeOwnerOutcome();
        string? owner;
        lock (Gate)
        {
            owner = ReadOwner(root);
            if (string.Equals(owner, user, StringComparison.Ordinal))
                return new AuthoritativeOwnerOutcome();
            var before = sessionOwnerBefore?.Trim();
            if (owner is null || string.Equals(owner, before, StringComparison.Ordinal))
            {
                if (!stillCurrent())
                    return new AuthoritativeOwnerOutcome(Superseded: true);
                if (owner is not null)
                    WriteAlias(root, owner, user!);
                WriteText(Path.Combine(root, OwnerMarkerFileName), user!);
                onCommitted?.Invoke();
                return new AuthoritativeOwnerOutcome(Relabelled: true);
            }
        }

        // The marker names a third account: its stores are not this account's to keep.
        if (!await pauseAgents().ConfigureAwait(true))
            return new AuthoritativeOwnerOutcome(Deferred: true);
        if (!stillCurrent())
            return new AuthoritativeOwnerOutcome(Superseded: true);
        lock (Gate)
        {
            if (!string.Equals(ReadOwner(root), owner, StringComparison.Ordinal))
                return new AuthoritativeOwnerOutcome(Superseded: true);
            var parked = MoveStores(root, UnattributedDestination(root));
            if (parked.Complete)
                WriteText(Path.Combine(root, OwnerMarkerFileName), user!);
            return new AuthoritativeOwnerOutcome(Parked: parked);
        }
    }

    /// <summary>
    /// One pass over the owed Add email merges: each one that is due moves its parked entries into the
    /// live stores (a received-transfers journal present on both sides is merged row by row); entries that
    /// conflict with the live ones are kept apart in the parked data. A merge that keeps failing is given
    /// up after its last attempt, leaving the parked data in place.
    /// </summary>
    internal static IReadOnlyList<OwedMergeOutcome> RetryOwedMerges(string root, DateTimeOffset nowUtc)
    {
        lock (Gate)
        {
            var outcomes = new List<OwedMergeOutcome>();
            var remaining = new List<OwedMergeEntry>();
            foreach (var entry in ReadOwedMerges(root))
            {
                var parked = Path.Combine(root, ParkedDirectoryName, entry.UserId);
                if (entry.NextAttemptUtc > nowUtc)
                {
                    remaining.Add(entry);
                    outcomes.Add(new OwedMergeOutcome(entry.UserId, OwedMergeState.Owed, false, null, entry.NextAttemptUtc, parked, false));
                    continue;
                }

                var report = MergeParked(root, parked, out var keptApart);
                var attempts = entry.Attempts + 1;
                if (report.Complete && !keptApart)
                {
                    TryDeleteEmptyDirectory(parked);
                    outcomes.Add(new OwedMergeOutcome(entry.UserId, OwedMergeState.Merged, true, report, null, parked, false));
                }
                else if (keptApart || attempts >= MaxOwedMergeAttempts)
                {
                    outcomes.Add(new OwedMergeOutcome(entry.UserId, OwedMergeState.Exhausted, true, report, null, parked, keptApart));
                }
                else
                {
                    var next = nowUtc + FirstOwedMergeDelay * Math.Pow(2, attempts - 1);
                    remaining.Add(entry with { Attempts = attempts, NextAttemptUtc = next });
                    outcomes.Add(new OwedMergeOutcome(entry.UserId, OwedMergeState.Owed, false, report, next, parked, false));
                }
            }

            WriteOwedMerges(root, remaining);
            return outcomes;
        }
    }

    private static AccountLocalStoreMoveReport MergeParked(string root, string parked, out bool keptApart)
    {
        keptApart = false;
        var moved = new List<string>();
        var failed = new List<string>();
        var kept = new List<string>();
        if (!Directory.Exists(parked))
            return new AccountLocalStoreMoveReport(moved, failed, kept, parked);
        foreach (var source in Directory.EnumerateFileSystemEntries(parked).ToList())
        {
            var name = Path.GetFileName(source);
            var live = Path.Combine(root, name);
            try
            {
                if (!File.Exists(live) && !Directory.Exists(live))
                {
                    MoveEntry(source, live);
                    moved.Add(name);
                }
                else if (name == "received-transfers.json" && File.Exists(source))
                {
                    var merged = new ReceivedTransferStore(live).MergeFrom(source, out var overlap);
                    if (merged != true)
                    {
                        failed.Add(name);
                        continue;
                    }
                    moved.Add(name);
                    if (overlap)
                    {
                        // Rows that disagree with the account's own stay in the parked journal.
                        keptApart = true;
                        kept.Add(name);
                    }
                    else
                    {
                        File.Delete(source);
                    }
                }
                else
                {
                    keptApart = true;
                    kept.Add(name);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                failed.Add(name);
            }
        }

        return new AccountLocalStoreMoveReport(moved, failed, kept, parked);
    }

    private static AccountLocalStoreMoveReport Restore(string root, string userId)
    {
        var parked = Path.Combine(root, ParkedDirectoryName, userId);
        var moved = new List<string>();
        var failed = new List<string>();
        var kept = new List<string>();
        if (Directory.Exists(parked))
        {
            foreach (var source in Directory.EnumerateFileSystemEntries(parked).ToList())
            {
                var name = Path.GetFileName(source);
                var live = Path.Combine(root, name);
                // A live entry of the same name is never overwritten: the parked one stays parked.
                if (File.Exists(live) || Directory.Exists(live))
                {
                    kept.Add(name);
                    continue;
                }
                try
                {
                    MoveEntry(source, live);
                    moved.Add(name);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    failed.Add(name);
                }
            }
            TryDeleteEmptyDirectory(parked);
        }

        WriteText(Path.Combine(root, OwnerMarkerFileName), userId);
        return new AccountLocalStoreMoveReport(moved, failed, kept, parked);
    }

    private static AccountLocalStoreMoveReport MoveStores(string root, string destination)
    {
        var moved = new List<string>();
        var failed = new List<string>();
        foreach (var name in PresentStores(root))
        {
            var target = Path.Combine(destination, name);
            try
            {
                Directory.CreateDirectory(destination);
                // An older parked copy of the same name is kept aside rather than overwritten.
                if (File.Exists(target) || Directory.Exists(target))
                    MoveEntry(target, Path.Combine(UnattributedDestination(root), name));
                MoveEntry(Path.Combine(root, name), target);
                moved.Add(name);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                failed.Add(name);
            }
        }

        return new AccountLocalStoreMoveReport(moved, failed, null, destination);
    }

    private static IEnumerable<string> PresentStores(string root) =>
        AccountStoreNames.Where(name => File.Exists(Path.Combine(root, name)) || Directory.Exists(Path.Combine(root, name)));

    private static void MoveEntry(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        if (Directory.Exists(source))
            Directory.Move(source, destination);
        else
            File.Move(source, destination);
    }

    private static string UnattributedDestination(string root) =>
        Path.Combine(root, UnattributedDirectoryName,
            DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", System.Globalization.CultureInfo.InvariantCulture));

    private static string? ReadOwner(string root)
    {
        var path = Path.Combine(root, OwnerMarkerFileName);
        if (!File.Exists(path))
            return null;
        var owner = File.ReadAllText(path).Trim();
        return IsSafeUserId(owner) ? owner : null;
    }

    private static void WriteAlias(string root, string fromUserId, string toUserId)
    {
        if (string.Equals(fromUserId, toUserId, StringComparison.OrdinalIgnoreCase))
            return;
        var aliases = new Dictionary<string, string>(ReadOwnerAliases(root), StringComparer.OrdinalIgnoreCase)
        {
            [fromUserId] = toUserId
        };
        WriteText(Path.Combine(root, OwnerAliasesFileName), JsonSerializer.Serialize(aliases));
    }

    private static void OweMerge(string root, string userId, DateTimeOffset nowUtc)
    {
        var owed = ReadOwedMerges(root).Where(entry => !string.Equals(entry.UserId, userId, StringComparison.Ordinal)).ToList();
        owed.Add(new OwedMergeEntry(userId, 0, nowUtc));
        WriteOwedMerges(root, owed);
    }

    private static List<OwedMergeEntry> ReadOwedMerges(string root)
    {
        var path = Path.Combine(root, OwedMergesFileName);
        try
        {
            if (!File.Exists(path))
                return [];
            return (JsonSerializer.Deserialize<List<OwedMergeEntry>>(File.ReadAllText(path)) ?? [])
                .Where(entry => IsSafeUserId(entry.UserId))
                .ToList();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static void WriteOwedMerges(string root, IReadOnlyList<OwedMergeEntry> owed)
    {
        var path = Path.Combine(root, OwedMergesFileName);
        if (owed.Count == 0)
            DeleteIfExists(path);
        else
            WriteText(path, JsonSerializer.Serialize(owed));
    }

    private static void WriteText(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, overwrite: true);
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }

    private static void TryDeleteEmptyDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
                Directory.Delete(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // An emptied parked directory that cannot be removed is harmless; it is retried next time.
        }
    }
}
