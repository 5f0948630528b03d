using System.Security.Cryptography;

/// <summary>
/// Helpers the start reads that nothing declared.
/// </summary>
internal partial class Program
{
    /// <summary>
    /// A rate-limit permit from the environment variable <paramref name="name"/>: a positive
    /// integer, else <paramref name="fallback"/> (unset, non-numeric, zero or negative).
    /// </summary>
    internal static int EnvPermit(string name, int fallback)
        => int.TryParse(Environment.GetEnvironmentVariable(name), out var permit) && permit > 0
            ? permit
            : fallback;

    /// <summary>
    /// The lifecycle ledger's HMAC secret: kept in lifecycle-hmac.key under the storage root, so
    /// the pseudonymous subjects it writes stay the same across restarts. The first start writes
    /// 32 random bytes (hex) there.
    /// </summary>
    internal static string LoadOrCreateLifecycleHmacSecret(string storageRoot)
    {
        var path = Path.Combine(storageRoot, "lifecycle-hmac.key");
        if (File.Exists(path))
        {
            var stored = File.ReadAllText(path).Trim();
            if (stored.Length > 0)
            {
                return stored;
            }
        }

        Directory.CreateDirectory(storageRoot);
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        File.WriteAllText(path, secret);
        return secret;
    }
}
