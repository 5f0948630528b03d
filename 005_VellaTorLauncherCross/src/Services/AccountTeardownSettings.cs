/*
 * Builds and checks the settings left after a sign-out or account reset. Create copies the current
 * settings, clears account-bound fields, keeps the device identity and sets SignedOutDeliberately.
 * Through KeptSignedOutFolderBindings, it keeps other accounts' signed-out folder bindings with
 * their emails removed. ParkDeletedAccountFolders moves a deleted account's folders under a new
 * "deleted:" owner and drops older parked duplicates. IsClean tests whether settings match that
 * signed-out shape for a given outgoing user.
 */
using System.Linq;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Settings forms shared by the deliberate sign-out and destructive reset flows. Prior-account
/// state is cleared, while this device's identity is kept and a signed-out preference is
/// recorded so a signed-in session is not reopened.
/// </summary>
internal static class AccountTeardownSettings
{
    internal static LauncherSettings Create(
        LauncherSettings current, string serverUrl, string deviceId, string deviceName,
        string? outgoingUserId = null)
    {
        ArgumentNullException.ThrowIfNull(current);
        // A blank outgoingUserId falls back to the current UserId, so the departing account's
        // bindings are dropped either way.
        var signedOutBindings = KeptSignedOutFolderBindings(
            current.SignedOutFolderBindings,
            string.IsNullOrWhiteSpace(outgoingUserId) ? current.UserId : outgoingUserId);
        // Fields not listed carry over unchanged through the with copy. An empty kept list is
        // stored as null rather than as an empty list.
        return current with
        {
            ServerUrl = serverUrl.Trim(),
            Token = string.Empty,
            DeviceId = deviceId,
            DeviceName = deviceName,
            UserId = null,
            Folders = new(),
            FolderPath = null,
            FolderId = null,
            EmailSkipped = false,
            BrowseRoots = null,
            BackupNudgeDismissed = false,
            AccountEmail = null,
            EnableClipboardSync = false,
            RemoteAccessEnabled = false,
            SignedOutDeliberately = true,
            ClipboardDevices = null,
            ClipboardSelfDeviceId = null,
            ClipboardSelfServerStampMs = 0,
            ClipboardSelfDisablePending = false,
            ClipboardPendingOffUserId = null,
            ClipboardPendingOffStampMs = 0,
            FolderRestingStates = null,
            ServerBindings = null,
            SignedOutFolderBindings = signedOutBindings.Count > 0 ? signedOutBindings : null,
            RemoteDesktopPreferences = null
        };
    }

    /// <summary>
    /// Bindings whose UserId equals the trimmed outgoing ID (ordinal, case-sensitive) are removed,
    /// and a null outgoing ID compares as the empty string. Remaining bindings are copied with
    /// AccountEmail cleared.
    /// </summary>
    internal static List<AccountFolderBinding> KeptSignedOutFolderBindings(
        IEnumerable<AccountFolderBinding>? bindings, string outgoingUserId) =>
        AccountFolderBindingStore.Normalize(bindings)
            .Where(binding => !string.Equals(
                binding.UserId, outgoingUserId?.Trim() ?? string.Empty, StringComparison.Ordinal))
            .Select(binding => binding with { AccountEmail = null })
            .ToList();

    /// <summary>
    /// Owner prefix for parked rows of deleted accounts; the cleanup below recognizes older parked
    /// rows by it.
    /// </summary>
    internal const string DeletedAccountOwnerPrefix = "deleted:";

    internal static List<AccountFolderBinding> ParkDeletedAccountFolders(
        IEnumerable<AccountFolderBinding>? bindings, string outgoingUserId,
        IEnumerable<FolderEntry> liveFolders)
    {
        var outgoing = outgoingUserId?.Trim() ?? string.Empty;
        var incoming = AccountFolderBindingStore.Normalize(bindings);
        // Folders the outgoing account already had in stored bindings are parked along with the
        // live folders; with a blank outgoing ID, none are taken.
        var keptLive = outgoing.Length == 0
            ? new List<FolderEntry>()
            : incoming
                .Where(binding => string.Equals(binding.UserId, outgoing, StringComparison.Ordinal))
                .Select(binding => binding.Folder)
                .ToList();
        // Park the live roster under a fresh, account-free identity that no login matches.
        var owner = DeletedAccountOwnerPrefix + Guid.NewGuid().ToString("N");
        // The outgoing account's own bindings are filtered out first, so its folders come back
        // only under the new owner.
        var parked = AccountFolderBindingStore.Park(
            KeptSignedOutFolderBindings(incoming, outgoing), owner, null,
            keptLive.Concat(liveFolders));
        // Folders just parked under the new owner. Afterwards, only earlier "deleted:" rows with
        // the same folder ID (ordinal) and the same path are removed, and other accounts' rows
        // stay. For example, an older parked row for folder F at the same path goes, while one at
        // a different path is kept.
        var fresh = parked
            .Where(binding => binding.UserId == owner)
            .Select(binding => binding.Folder)
            .ToList();
        // Older parked rows that duplicate a freshly parked folder are dropped.
        parked.RemoveAll(binding =>
            binding.UserId != owner &&
            (binding.UserId ?? string.Empty).StartsWith(DeletedAccountOwnerPrefix, StringComparison.Ordinal) &&
            fresh.Any(folder =>
                string.Equals(folder.FolderId, binding.Folder.FolderId, StringComparison.Ordinal) &&
                StarterFolderPlacement.SamePath(folder.LocalPath, binding.Folder.LocalPath)));
        return parked;
    }

    /// <summary>
    /// Null settings are not clean. A signed-out binding belonging to the outgoing user also makes
    /// settings unclean. When outgoingUserId is null, a binding whose UserId is null counts as the
    /// outgoing user's, since both sides trim to null.
    /// </summary>
    internal static bool IsClean(LauncherSettings? settings, string? outgoingUserId = null)
    {
        return settings is not null &&
               string.IsNullOrWhiteSpace(settings.Token) &&
               string.IsNullOrWhiteSpace(settings.UserId) &&
               (settings.Folders is null || settings.Folders.Count == 0) &&
               string.IsNullOrWhiteSpace(settings.AccountEmail) &&
               settings.SignedOutDeliberately &&
               !settings.EnableClipboardSync &&
               !settings.ClipboardSelfDisablePending &&
               string.IsNullOrWhiteSpace(settings.ClipboardPendingOffUserId) &&
               settings.ClipboardPendingOffStampMs == 0 &&
               !settings.RemoteAccessEnabled &&
               string.IsNullOrWhiteSpace(settings.BrowseRoots) &&
               !settings.BackupNudgeDismissed &&
               (settings.ClipboardDevices is null || settings.ClipboardDevices.Count == 0) &&
               string.IsNullOrWhiteSpace(settings.ClipboardSelfDeviceId) &&
               (settings.FolderRestingStates is null || settings.FolderRestingStates.Count == 0) &&
               (settings.RemoteDesktopPreferences is null || settings.RemoteDesktopPreferences.Count == 0) &&
               (settings.ServerBindings is null || settings.ServerBindings.Count == 0) &&
               !(settings.SignedOutFolderBindings?.Any(binding =>
                   string.Equals(binding.UserId?.Trim(), outgoingUserId?.Trim(), StringComparison.Ordinal)) ?? false);
    }
}
