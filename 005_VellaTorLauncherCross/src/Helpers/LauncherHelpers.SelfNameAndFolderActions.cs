using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Helpers;

// The helpers the MainWindow pieces call on LauncherHelpers (self-name reconcile, device name,
// add-folder picker start, folder management failure texts, the folder action policy).
internal static partial class LauncherHelpers
{
    /// <summary>What the launcher does with the device name the server reports for this device.</summary>
    internal enum SelfNameAction
    {
        /// <summary>The server's name is the one shown here; nothing to do.</summary>
        None,

        /// <summary>The queued rename reached the server; the queue is cleared.</summary>
        ClearPending,

        /// <summary>The device was renamed elsewhere; the server's name is adopted here.</summary>
        Adopt,

        /// <summary>A queued rename has not reached the server; it is sent again.</summary>
        RetryRename,
    }

    /// <summary>
    /// Compares the server's name for this device with the local name and the rename queued here.
    /// A queued rename wins until the server reports it; without one, a different non-blank server
    /// name is adopted. A blank server name is never adopted.
    /// </summary>
    public static SelfNameAction ResolveSelfNameAction(string? serverName, string? localName, string? pendingRename)
    {
        var server = (serverName ?? string.Empty).Trim();
        var pending = (pendingRename ?? string.Empty).Trim();
        if (pending.Length > 0)
        {
            return string.Equals(server, pending, StringComparison.Ordinal)
                ? SelfNameAction.ClearPending
                : SelfNameAction.RetryRename;
        }
        if (server.Length == 0 || string.Equals(server, (localName ?? string.Empty).Trim(), StringComparison.Ordinal))
            return SelfNameAction.None;
        return SelfNameAction.Adopt;
    }

    /// <summary>This device's name as the settings hold it, else the machine name.</summary>
    public static string GetConfiguredDeviceName()
    {
        var configured = ServiceLocator.GetOptional<ISettingsService>()?.Raw?.DeviceName;
        return string.IsNullOrWhiteSpace(configured) ? Environment.MachineName : configured.Trim();
    }

    /// <summary>Where the add-folder picker opens: the default VellaTor folder when it exists, else the home folder.</summary>
    public static string? GetAddFolderPickerStart()
    {
        var defaultFolder = GetDefaultFolder();
        if (Directory.Exists(defaultFolder)) return defaultFolder;
        return Directory.Exists(Home) ? Home : null;
    }

    /// <summary>
    /// The message key for a folder reset or delete the relay refused for a known reason; null for
    /// success and for outcomes the caller words itself.
    /// </summary>
    public static string? ResolveFolderManagementFailureKey(SubscriptionOutcome outcome, bool isDelete)
        => outcome switch
        {
            SubscriptionOutcome.Denied => isDelete ? "Main_FolderDeleteNotOwner" : "Main_FolderResetNotOwner",
            SubscriptionOutcome.NotFound => "Main_FolderNoLongerExists",
            SubscriptionOutcome.Unauthorized => "Main_FolderActionSessionExpired",
            SubscriptionOutcome.ServerUnreachable or SubscriptionOutcome.RequestTimedOut => "Main_CannotReachServer",
            SubscriptionOutcome.ServerBusy => "Main_ServerBusyTryAgain",
            _ => null,
        };

    /// <summary>The message key for a folder reset that failed for any other reason.</summary>
    public static string ResolveFolderResetFallbackKey(SubscriptionOutcome outcome)
        => outcome == SubscriptionOutcome.Busy ? "Main_ServerBusyTryAgain" : "Main_ResetFailed";

    /// <summary>
    /// The folder menu's action policy for <paramref name="folderId"/> from the contact snapshot:
    /// an owned folder counts as the owner's active membership (its role and state are not sent for
    /// the owner); a shared folder uses this account's role and membership state; a folder the
    /// snapshot does not list has neither.
    /// </summary>
    public static FolderActionPolicyResult ResolveFolderActionPolicy(
        ContactSnapshotHealth snapshotHealth,
        IReadOnlyList<FolderAccessItem> folders,
        string folderId,
        bool hasLocalMapping,
        FolderSyncDirection direction,
        FolderSessionState session)
    {
        var folder = folders.FirstOrDefault(item => string.Equals(item.FolderId, folderId, StringComparison.Ordinal));
        var isOwner = folder?.IsOwner == true;
        var role = isOwner ? FolderRole.Owner : folder?.MyRole ?? FolderRole.Unknown;
        var membership = isOwner ? MembershipState.Active : folder?.MyState ?? MembershipState.Unknown;
        return FolderActionPolicy.Resolve(new FolderActionPolicyInput(
            snapshotHealth, role, membership, isOwner, hasLocalMapping, direction, session));
    }

    /// <summary>
    /// The settings entry of a folder the launcher discovered on the account and bound to a local
    /// folder that exists on disk: auto-discovered, with its root established.
    /// </summary>
    public static FolderEntry CreateMaterializedAutoDiscoveredFolderEntry(string localPath, string folderId, string displayName)
        => new(localPath, folderId, displayName, AutoDiscovered: true, RootEstablished: true);
}
