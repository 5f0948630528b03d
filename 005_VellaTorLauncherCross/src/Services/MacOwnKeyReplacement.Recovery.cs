using System.Diagnostics;
using VellaTor.Core;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The local steps of the recovery window: reading the one replacement record the window resumes,
/// reading a profile metadata file, and building the activation handoff for the restart helper.
/// </summary>
internal static partial class MacOwnKeyReplacement
{
    /// <summary>Metadata files the recovery reads are small; a larger one is refused rather than read.</summary>
    private const long MaxMetadataBytes = 1024 * 1024;

    /// <summary>
    /// The pending replacement record of <paramref name="operationId"/>. Anything else (no record,
    /// an unreadable or corrupt one, another operation's, or one already completed) throws, so the
    /// window never resumes a replacement it did not start.
    /// </summary>
    internal static MacOwnKeyReplacementRecord ReadRequiredRecovery(
        ProfileEpochGuard.IReadOnlyProfileEpochLease lease,
        Guid operationId)
    {
        ArgumentNullException.ThrowIfNull(lease);
        var read = Read(lease);
        if (read.State != SecureStoreState.Found || read.Value is not { } record)
            throw new IOException("The device-key replacement record is " + read.State + ".");
        if (operationId == Guid.Empty || record.OperationId != operationId)
            throw new IOException("The device-key replacement record belongs to another operation.");
        if (record.Phase == "completed")
            throw new IOException("The device-key replacement is already completed.");
        return record;
    }

    /// <summary>
    /// The text of a small profile metadata file. A link, a missing file or one over the size
    /// limit throws instead of being followed or read.
    /// </summary>
    internal static string ReadMetadataText(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("The metadata file is missing.", path);
        if (info.LinkTarget is not null || (info.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The metadata file is a link.");
        if (info.Length > MaxMetadataBytes) throw new IOException("The metadata file is too large.");
        return File.ReadAllText(path);
    }

    /// <summary>
    /// The restart helper's handoff for a replacement whose generation is prepared: this process
    /// and executable, the prepared generation and the replaced binding, digests of the profile's
    /// settings and account session, and the replacement's grant proof as the approval. Refused
    /// (throws) unless the stored record still authorizes this very replacement under the profile
    /// fence it started from.
    /// </summary>
    internal static MacCustodyActivationHandoff CreateActivationHandoff(
        ProfileEpochGuard.ProfileEpochLease lease,
        MacOwnKeyReplacementRecord replacement,
        MacOwnKeyPreparedGeneration prepared)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(replacement);
        ArgumentNullException.ThrowIfNull(prepared);
        if (!AuthorizesSourceCapture(lease, replacement))
            throw new IOException("The device-key replacement no longer authorizes this activation.");
        using var current = Process.GetCurrentProcess();
        var executable = Environment.ProcessPath ?? throw new IOException("The current apphost is unavailable.");
        return new MacCustodyActivationHandoff(
            1,
            Guid.NewGuid(),
            ClientVersionInfo.GitSha,
            MacOwnKeyActivation.CaptureProcess(current),
            executable,
            MacOwnKeyActivation.FileDigest(executable),
            prepared,
            replacement.Binding,
            "replacement",
            replacement.GrantProofSha256,
            MacOwnKeyActivation.FileDigest(Path.Combine(lease.ProfileRoot, "launcher-settings.json")),
            MacOwnKeyActivation.FileDigest(Path.Combine(lease.ProfileRoot, "account-session.json")),
            null,
            replacement.GrantProofSha256,
            DateTimeOffset.UtcNow.AddMinutes(5),
            Array.Empty<string>(),
            Array.Empty<MacCustodyProcessIdentity>(),
            replacement.OperationId);
    }
}
