using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Launcher state.
/// </summary>
public sealed record LauncherSettings(
    string ServerUrl,
    string Token,
    int PollSeconds,
    string ExcludePatterns,
    bool EnableClipboardSync,
    string DeviceId,
    string UserId,
    List<FolderEntry> Folders,
    string? DeviceName = null,
    string? FolderPath = null,
    string? FolderId = null,
    bool EmailSkipped = false,
    string? BrowseRoots = null,
    string? ReceivedFolder = null,
    bool BackupNudgeDismissed = false,
    string? AccountEmail = null,
    bool RemoteAccessEnabled = false,
    bool SignedOutDeliberately = false,
    bool ErrorReportingEnabled = true,
    List<ServerFolderBinding>? ServerBindings = null,
    List<ClipboardDeviceCacheEntry>? ClipboardDevices = null,
    string? ClipboardSelfDeviceId = null,
    long ClipboardSelfServerStampMs = 0,
    List<FolderRestingStateCacheEntry>? FolderRestingStates = null,
    bool StartAtLoginEnabled = true,
    List<AccountFolderBinding>? SignedOutFolderBindings = null,
    List<RemoteDesktopPreferenceCacheEntry>? RemoteDesktopPreferences = null,
    bool ClipboardSelfDisablePending = false,
    ClipboardHistoryDeletePreference? ClipboardHistoryDeletePreference = null,
    List<StoppedFolderBinding>? StoppedFolderBindings = null,
    string? ClipboardPendingOffUserId = null,
    long ClipboardPendingOffStampMs = 0)
{
    // Settable: an account reset empties the folder list and re-points the routing device id
    // in place before the one synchronous save.
    public string DeviceId { get; set; } = DeviceId;

    public List<FolderEntry> Folders { get; set; } = Folders;

    /// <summary>The account's own user id as the account session reported it (trimmed, lowercase).</summary>
    public string? AccountUserId { get; set; }

    /// <summary>Where the account inbox poll resumes; 0 polls the account's inbox from its start.</summary>
    public long AccountPollInboxCursor { get; set; }

    /// <summary>
    /// A record captured for a launcher that never verified an account carries the pristine flag
    /// in EmailSkipped (see MainWindow.CaptureSettingsRecord).
    /// </summary>
    public bool IsPristine() => EmailSkipped;

    /// <summary>The exclude pattern that leaves hidden (dot) files and folders out of sync.</summary>
    public const string HiddenEntriesPattern = ".*";

    /// <summary>
    /// A first record for a new install: no account, no folders, clipboard sync off. Without
    /// <paramref name="includeHidden"/> the hidden-entry pattern joins the exclude patterns.
    /// </summary>
    internal LauncherSettings(
        string serverUrl,
        string token,
        int pollSeconds,
        string excludePatterns,
        bool includeHidden,
        string deviceId)
        : this(
            serverUrl,
            token,
            pollSeconds,
            WithHiddenEntries(excludePatterns, includeHidden),
            false,
            deviceId,
            string.Empty,
            new List<FolderEntry>())
    {
    }

    private static string WithHiddenEntries(string? excludePatterns, bool includeHidden)
    {
        var patterns = (excludePatterns ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        if (!includeHidden && !patterns.Contains(HiddenEntriesPattern, StringComparer.Ordinal))
            patterns.Add(HiddenEntriesPattern);
        return string.Join(";", patterns);
    }
}
