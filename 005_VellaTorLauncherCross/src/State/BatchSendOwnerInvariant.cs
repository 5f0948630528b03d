using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// How a batch owner's personal identifiers are kept out of public snapshots: each value is
/// stored only as a domain-separated SHA-256 (64 lowercase hex chars), so two snapshots can be
/// compared without either holding the raw value.
/// </summary>
internal static class BatchSendOwnerInvariant
{
    private const string Domain = "vellator-desktop-batch-owner-v1";

    internal static string Hash(string? value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Domain + "\n" + (value ?? string.Empty)))).ToLowerInvariant();
}
