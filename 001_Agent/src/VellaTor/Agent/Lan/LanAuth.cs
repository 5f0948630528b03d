using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Crypto;

namespace VellaTor.Agent.Lan;

/// <summary>
/// Request authentication between LAN peers of one folder. A request carries
/// <c>X-Lan-Timestamp</c> (Unix seconds) and <c>X-Lan-Token</c>, an HMAC-SHA256 over the folder id,
/// method, path and timestamp, keyed by a secret derived from the folder key that every member of
/// the folder holds. A folder whose key this agent has not configured accepts no LAN request.
/// </summary>
internal static class LanAuth
{
    /// <summary>How far a request's timestamp may be from this clock.</summary>
    internal static readonly TimeSpan MaxClockSkew = TimeSpan.FromSeconds(60);

    private static readonly ConcurrentDictionary<string, byte[]> Keys = new(StringComparer.Ordinal);

    /// <summary>Enables LAN authentication for <paramref name="folderId" /> with its folder key.</summary>
    internal static void Configure(string folderId, FolderKey folderKey)
    {
        // A dedicated derivation keeps the LAN secret separate from the content key.
        Keys[folderId] = HMACSHA256.HashData(folderKey.AsSpan(), Encoding.UTF8.GetBytes("vellator-lan-auth-v1:" + folderId));
    }

    /// <summary>The token for one request, or null when the folder has no configured key.</summary>
    internal static string? CreateToken(string folderId, string method, string path, long timestamp)
    {
        return Keys.TryGetValue(folderId, out var key) ? Sign(key, folderId, method, path, timestamp) : null;
    }

    /// <summary>True when the token is this folder's signature of the request and its timestamp is fresh.</summary>
    internal static bool ValidateToken(string folderId, string method, string path, string token, long timestamp)
    {
        if (!Keys.TryGetValue(folderId, out var key))
            return false;
        var age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timestamp;
        if (Math.Abs(age) > (long)MaxClockSkew.TotalSeconds)
            return false;
        var expected = Encoding.ASCII.GetBytes(Sign(key, folderId, method, path, timestamp));
        var actual = Encoding.ASCII.GetBytes(token.Trim());
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    private static string Sign(byte[] key, string folderId, string method, string path, long timestamp)
    {
        var message = $"{folderId}\n{method.ToUpperInvariant()}\n{path}\n{timestamp}";
        return Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(message)));
    }
}
