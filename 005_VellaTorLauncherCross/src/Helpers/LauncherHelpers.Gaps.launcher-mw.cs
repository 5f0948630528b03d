using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Helpers;

// The helpers the MainWindow pieces call on LauncherHelpers (self-name reconcile, device name,
// add-folder picker start, folder management failure texts).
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
}
