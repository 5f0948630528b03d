using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The custody side of a macOS device-key replacement: the approved replacement record kept in
/// the profile's custody control directory, whether it closes ordinary custody admission, whether
/// it authorizes a source capture, and whether startup must open only the recovery window.
/// </summary>
internal static partial class MacOwnKeyReplacement
{
    /// <summary>The control-directory slot that holds the one pending replacement record.</summary>
    internal const string RecordSlot = "own-key-replacement-v1";

    /// <summary>Set by <see cref="PrepareRecoveryStartupCore"/> when this start is a recovery start;
    /// the profile whose replacement the recovery window resumes.</summary>
    internal static string? RecoveryProfile { get; private set; }

    /// <summary>
    /// Reads the replacement record. No control directory or no record is NotFound; an unreadable
    /// directory is Unavailable and a record that does not parse is Corrupt, so neither is ever
    /// mistaken for "no replacement".
    /// </summary>
    internal static SecureStoreRead<MacOwnKeyReplacementRecord> Read(ProfileEpochGuard.IReadOnlyProfileEpochLease lease)
    {
        var directory = Path.Combine(lease.ProfileRoot, MacOwnKeyCustody.DirectoryName);
        if (!Directory.Exists(directory)) return SecureStoreRead<MacOwnKeyReplacementRecord>.NotFound();
        var files = MacOwnKeyCustodyFiles.Open(directory, logDiagnostics: true);
        if (files is null) return SecureStoreRead<MacOwnKeyReplacementRecord>.Unavailable();
        var read = files.Read(RecordSlot);
        if (read.State != SecureStoreState.Found)
            return read.State switch
            {
                SecureStoreState.NotFound => SecureStoreRead<MacOwnKeyReplacementRecord>.NotFound(),
                SecureStoreState.Corrupt => SecureStoreRead<MacOwnKeyReplacementRecord>.Corrupt(),
                _ => SecureStoreRead<MacOwnKeyReplacementRecord>.Unavailable()
            };
        try
        {
            var record = MacOwnKeyCustody.Parse<MacOwnKeyReplacementRecord>(read.Value!);
            return record.OperationId == Guid.Empty || string.IsNullOrWhiteSpace(record.Phase)
                ? SecureStoreRead<MacOwnKeyReplacementRecord>.Corrupt()
                : SecureStoreRead<MacOwnKeyReplacementRecord>.Found(record);
        }
        catch
        {
            return SecureStoreRead<MacOwnKeyReplacementRecord>.Corrupt();
        }
    }

    /// <summary>
    /// Ordinary custody admission stays open only when no replacement is pending: no record, or a
    /// completed one. An unreadable or corrupt record keeps it closed.
    /// </summary>
    internal static bool AdmissionOpen(ProfileEpochGuard.IReadOnlyProfileEpochLease lease)
    {
        var read = Read(lease);
        return read.State == SecureStoreState.NotFound
            || (read.State == SecureStoreState.Found && read.Value!.Phase == "completed");
    }

    /// <summary>
    /// A source capture is authorized for a replacement only when the stored record is this very
    /// record, it is still pending, and the profile fence is still the one it started from.
    /// </summary>
    internal static bool AuthorizesSourceCapture(
        ProfileEpochGuard.IReadOnlyProfileEpochLease lease,
        MacOwnKeyReplacementRecord replacement)
    {
        var read = Read(lease);
        return read.State == SecureStoreState.Found
            && read.Value! == replacement
            && replacement.Phase != "completed"
            && lease.ReadFence() == replacement.BeforeFence;
    }

    /// <summary>
    /// Startup step for a normal macOS profile: a pending replacement makes this a recovery-only
    /// start (and, when <paramref name="publishRecoverySelection"/> is set, publishes the profile
    /// as <see cref="RecoveryProfile"/> for the app). A record that cannot be read refuses
    /// startup by throwing, as every other startup stage does.
    /// </summary>
    internal static bool PrepareRecoveryStartupCore(string profile, bool publishRecoverySelection)
    {
        using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        using var lease = ProfileEpochGuard.AcquireAsync(profile, budget.Token).GetAwaiter().GetResult();
        var read = Read(lease);
        if (read.State == SecureStoreState.NotFound) return false;
        if (read.State != SecureStoreState.Found)
            throw new IOException("The device-key replacement record is unavailable.");
        if (read.Value!.Phase == "completed") return false;
        if (publishRecoverySelection) RecoveryProfile = profile;
        return true;
    }
}
