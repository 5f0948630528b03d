using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Activation of a macOS own-key custody generation. Its digest is the one every custody record,
/// seal and carrier is compared by: lowercase hex SHA-256 of the UTF-8 text.
/// </summary>
internal static partial class MacOwnKeyActivation
{
    /// <summary>
    /// A null value digests as the empty text, so a missing carrier never matches a recorded
    /// digest of real content.
    /// </summary>
    internal static string Digest(string? value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty))).ToLowerInvariant();

    /// <summary>Lowercase hex SHA-256 of a file's bytes, the executable digest identities carry.</summary>
    internal static string FileDigest(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// A live process's identity: its id, its start time in UTC ticks and the digest of its
    /// executable. A process whose start time or executable cannot be read throws, so no partial
    /// identity is ever recorded.
    /// </summary>
    internal static MacCustodyProcessIdentity CaptureProcess(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        var startUtcTicks = process.StartTime.ToUniversalTime().Ticks;
        var executable = process.MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(executable))
            throw new InvalidOperationException("The process executable is unavailable.");
        return new MacCustodyProcessIdentity(process.Id, startUtcTicks, FileDigest(executable));
    }

    /// <summary>
    /// Compares a recorded identity with the live process table. Gone only when provable: no
    /// process has the id, or the process under it started at another time or runs another
    /// executable. Anything unreadable is Unknown, so callers never act on a guess.
    /// </summary>
    internal static CustodyProcessState InspectProcess(MacCustodyProcessIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        Process process;
        try
        {
            process = Process.GetProcessById(identity.Pid);
        }
        catch (ArgumentException)
        {
            return CustodyProcessState.Gone;
        }
        catch
        {
            return CustodyProcessState.Unknown;
        }
        using (process)
        {
            try
            {
                if (process.HasExited) return CustodyProcessState.Gone;
                if (process.StartTime.ToUniversalTime().Ticks != identity.StartUtcTicks) return CustodyProcessState.Gone;
                var executable = process.MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(executable)) return CustodyProcessState.Unknown;
                return string.Equals(FileDigest(executable), identity.ExecutableSha256, StringComparison.Ordinal)
                    ? CustodyProcessState.Running
                    : CustodyProcessState.Gone;
            }
            catch
            {
                return CustodyProcessState.Unknown;
            }
        }
    }
}
