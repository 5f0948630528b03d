using System.IO;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Custody of the account-scoped local stores (sent history, received-transfers journal, ...) that
/// live in the launcher's profile folder. When the identity flow re-labels the stores to another
/// owner id, the old id is recorded as an alias of the new one in <c>account-owner-aliases.json</c>
/// beside the stores, so rows written under the old id keep belonging to the same account.
/// </summary>
internal static partial class AccountLocalStoreCustody
{
    internal const string OwnerAliasesFileName = "account-owner-aliases.json";

    // An alias chain longer than this is treated as a loop and not followed further.
    private const int MaxAliasHops = 16;

    private static readonly IReadOnlyDictionary<string, string> NoAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the alias map (old owner id to current owner id) kept in <paramref name="directory"/>.
    /// A missing directory or file, unreadable or malformed JSON, and unsafe ids read as no aliases,
    /// so a damaged alias file never re-labels anything.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> ReadOwnerAliases(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) return NoAliases;
        var path = Path.Combine(directory, OwnerAliasesFileName);
        try
        {
            if (!File.Exists(path)) return NoAliases;
            var raw = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
            if (raw is null || raw.Count == 0) return NoAliases;
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (from, to) in raw)
            {
                var source = from?.Trim();
                var target = to?.Trim();
                if (!IsSafeUserId(source) || !IsSafeUserId(target) ||
                    string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                aliases[source!] = target!;
            }

            return aliases;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return NoAliases;
        }
    }

    /// <summary>
    /// The current owner id that <paramref name="accountId"/> stands for, following the alias chain;
    /// null when no alias maps it (or the chain loops back to where it started).
    /// </summary>
    internal static string? ResolveOwnerAlias(IReadOnlyDictionary<string, string> aliases, string? accountId)
    {
        ArgumentNullException.ThrowIfNull(aliases);
        var start = accountId?.Trim();
        if (string.IsNullOrEmpty(start) || aliases.Count == 0) return null;
        var current = start;
        for (var hop = 0; hop < MaxAliasHops && aliases.TryGetValue(current, out var next); hop++)
        {
            current = next;
        }

        return string.Equals(current, start, StringComparison.OrdinalIgnoreCase) ? null : current;
    }

    /// <summary>
    /// An owner id that may name a local store: non-blank, at most 128 characters, and only letters,
    /// digits, '-', '_', '.' and '@'.
    /// </summary>
    internal static bool IsSafeUserId(string? userId) =>
        !string.IsNullOrWhiteSpace(userId) && userId.Length <= 128 &&
        userId.Trim('.').Length > 0 &&
        userId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '@');
}
