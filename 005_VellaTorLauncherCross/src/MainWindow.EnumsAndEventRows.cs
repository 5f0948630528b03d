/*
 * Declares the main window's small result and state enums, builds one row of the folder file
 * activity list, and turns server event records and invite previews into display text. The two
 * event view models trim raw fields, fill in fallbacks and convert times to local text. The row
 * from BuildFolderFileEventRow binds by name to FolderFileEventViewModel's four strings.
 * JoinPreviewPresentation.For composes the join dialog text, and ExistingRole supplies its role
 * argument from the folder list. RelayUsageRefreshGenerationGate lets a refresh commit only if no
 * later refresh has begun.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using QRCoder;
using System.Web;
using System.Net.Sockets;
using VellaTor.DesktopUpdate;
using VellaTor.Core;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Models;

using VellaTor.Launcher;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    private enum AccountLinkInviteFallbackResult
    {
        NotAvailable,
        Ready,
        HandledFailure
    }

    private enum AccountLinkInviteReuseResult
    {
        NotReusable,
        Reused,
        HandledFailure
    }
    /// <summary>
    /// Working and Success are aliases with the same values as Uploading (0) and Done (1), so they
    /// compare equal. A switch cannot use both names of a pair as case labels. Declined has the
    /// value 3.
    /// </summary>
    internal enum UploadPillState
    {
        Uploading,
        Done,
        Failed,
        /// <summary>The link was refused (by the server's policy or the recipient); nothing to retry.</summary>
        Declined,
        /// <summary>Names used by the pill's visibility rules for the same states.</summary>
        Working = Uploading,
        Success = Done,
    }

    internal enum CollaboratorCapacityRoute
    {
        Plans,
        Roster
    }


    internal enum DeviceSyncBannerReason
    {
        None,
        IdentityBlocked,
        ServerUnreachable
    }

    internal enum FolderStatusSignal
    {
        None,
        Progress,
        RootMissing,
        CloudPlaceholder,
        Failure,
        Deferred,
        DiskFull,
        RootUnavailable,
        Error,
        FolderPathError
    }

    internal enum IdentityReadFailure
    {
        None,
        Permanent,
        AccountGone,
        Retryable,
        Outage
    }

    private enum LogFilter
    {
        All,
        Important,
        Errors
    }

    private enum ManualSendOperation
    {
        None,
        File,
        ShareLink,
        Clipboard
    }


    /// <summary>
    /// Ok shares the value 0 with Accepted, and Refreshed shares 3 with RefreshedUnconfirmed.
    /// Unknown is 4.
    /// </summary>
    internal enum RelaySessionProbe
    {
        Accepted,
        Refused,
        Unreachable,
        RefreshedUnconfirmed,
        /// <summary>The relay answered, but neither accepted nor refused the session.</summary>
        Unknown,
        Ok = Accepted,
        Refreshed = RefreshedUnconfirmed
    }



    private enum StoppedFolderRepoint
    {
        Repointed,
        Cancelled,
        Refused
    }

    internal enum StoppedPathPresence
    {
        Present,
        Missing,
        Unknown
    }

    // One row of the folder file activity list: event type, device, path and time.
    private static Control BuildFolderFileEventRow()
    {
        // The type and device columns size to their text. The path column takes the remaining
        // width and ends in an ellipsis when too long. The time column stays at the right edge.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            ColumnSpacing = 10,
            Margin = new Thickness(0, 2, 0, 2),
        };

        // The nameof bindings resolve against the row's DataContext, which is expected to be a
        // FolderFileEventViewModel. Renaming a property there is caught at compile time.
        var typeText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(FolderFileEventViewModel.TypeText)),
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Binding to the resource observable keeps the brush in step when the resource changes,
        // for example on a theme switch, where a one-time lookup would go stale.
        typeText.Bind(TextBlock.ForegroundProperty, typeText.GetResourceObservable("Fg0Brush"));
        Grid.SetColumn(typeText, 0);
        row.Children.Add(typeText);

        var deviceText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(FolderFileEventViewModel.DeviceText)),
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
        };
        deviceText.Bind(TextBlock.ForegroundProperty, deviceText.GetResourceObservable("TetherBrush"));
        Grid.SetColumn(deviceText, 1);
        row.Children.Add(deviceText);

        var pathText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(FolderFileEventViewModel.RelativePath)),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        pathText.Bind(TextBlock.FontFamilyProperty, pathText.GetResourceObservable("FontMono"));
        pathText.Classes.Add("muted");
        Grid.SetColumn(pathText, 2);
        row.Children.Add(pathText);

        var timeText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(FolderFileEventViewModel.TimeText)),
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        timeText.Bind(TextBlock.FontFamilyProperty, timeText.GetResourceObservable("FontMono"));
        timeText.Classes.Add("muted");
        Grid.SetColumn(timeText, 3);
        row.Children.Add(timeText);

        return row;
    }
}

internal sealed class ShareLinkEventViewModel
{
    public ShareLinkEventViewModel()
    {
    }

    /// <summary>One link event as the events list shows it: its type, the recipient and the local time.</summary>
    public ShareLinkEventViewModel(ShareLinkEvent linkEvent)
    {
        // A null type becomes empty text. A blank recipient becomes null rather than empty, so the
        // list can test for no recipient.
        TypeText = linkEvent.Type ?? string.Empty;
        RecipientEmail = string.IsNullOrWhiteSpace(linkEvent.RecipientEmail) ? null : linkEvent.RecipientEmail.Trim();
        // A default time value means the event has no time and shows as empty text. Otherwise "g"
        // gives the short date and short time in the current culture.
        TimeText = linkEvent.AtUtc == default
            ? string.Empty
            : linkEvent.AtUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
    }

    public string TypeText { get; init; } = string.Empty;
    public string? RecipientEmail { get; set; }
    public string TimeText { get; set; } = string.Empty;
}

internal sealed class FolderFileEventViewModel
{
    public FolderFileEventViewModel()
    {
    }

    /// <summary>
    /// One activity-trail row as the file events list shows it: the event type, the device's name (its id
    /// when the server knows no name), the file and the local time.
    /// </summary>
    public FolderFileEventViewModel(VellaTor.Launcher.Cross.Services.FolderFileEvent fileEvent)
    {
        TypeText = fileEvent.Type ?? string.Empty;
        // A name of " Laptop " shows as "Laptop". A blank name with id "abc" shows "abc". A
        // missing name and a missing id show empty text.
        DeviceText = string.IsNullOrWhiteSpace(fileEvent.DeviceName) ? fileEvent.DeviceId ?? string.Empty : fileEvent.DeviceName.Trim();
        RelativePath = fileEvent.RelativePath ?? string.Empty;
        TimeText = fileEvent.AtUtc == default
            ? string.Empty
            : fileEvent.AtUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
    }

    public string TypeText { get; set; } = string.Empty;
    public string DeviceText { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string TimeText { get; set; } = string.Empty;
}

// The "Review join request" dialog's text composition. `existingRole` is the
// role in the joined folder, Unknown when this device is not a member: a known
// role uses the Main_JoinPreviewRoleKept framing, otherwise the plain
// Main_JoinPreviewRole framing is used.
internal static class JoinPreviewPresentation
{
    internal sealed record View(string Folder, string From, string Role);

    internal static JoinPreviewPresentation.View For(
        InvitePreviewResponse preview,
        ResolveInviteResponse resolved,
        VellaTor.Launcher.Cross.Models.FolderRole existingRole = VellaTor.Launcher.Cross.Models.FolderRole.Unknown)
    {
        // preview may be null, since every access to it is null-conditional. resolved is
        // dereferenced without a check and must not be null.
        string folder = string.IsNullOrWhiteSpace(preview?.FolderDisplayName)
            ? Loc.T("Main_SharedFolderDefault")
            : preview!.FolderDisplayName.Trim();

        string gmail = resolved.CreatedByDisplayName?.Trim();
        // The device name from resolved wins, and the preview's device name is the fallback.
        string device = (resolved.CreatedByDeviceName ?? preview?.CreatedByDeviceName)?.Trim();
        // The creator's display name comes first, then the device name, then the "unknown" text.
        string from = !string.IsNullOrWhiteSpace(gmail)
            ? Loc.TF("Main_JoinPreviewFrom", gmail)
            : !string.IsNullOrWhiteSpace(device)
                ? Loc.TF("Main_JoinPreviewFromDevice", device)
                : Loc.T("Main_JoinPreviewFromUnknown");

        string role;
        // Unknown, or any other role, gives no label, so the preview's offered role is used
        // instead.
        string? keptRoleLabel = existingRole switch
        {
            VellaTor.Launcher.Cross.Models.FolderRole.Owner => Loc.T("Role_Owner"),
            VellaTor.Launcher.Cross.Models.FolderRole.Editor => Loc.T("Role_Editor"),
            VellaTor.Launcher.Cross.Models.FolderRole.Reader => Loc.T("Role_Reader"),
            _ => null,
        };
        // A role the device already holds wins over the preview's role. When neither exists, Role
        // is null despite its non-nullable type, so users of View must handle a null Role.
        if (keptRoleLabel != null)
            role = Loc.TF("Main_JoinPreviewRoleKept", keptRoleLabel);
        else if (!string.IsNullOrWhiteSpace(preview?.Role))
            role = Loc.TF("Main_JoinPreviewRole", MemberViewModel.RoleDisplayLabel(preview!.Role));
        else
            role = null!;

        return new JoinPreviewPresentation.View(
            Folder: Loc.TF("Main_JoinPreviewFolder", folder),
            From: from,
            Role: role);
    }

    internal static VellaTor.Launcher.Cross.Models.FolderRole ExistingRole(
        System.Collections.Generic.IEnumerable<FolderViewModel> folders,
        string folderId)
    {
        // An empty id returns Unknown without scanning the list.
        if (string.IsNullOrEmpty(folderId)) return VellaTor.Launcher.Cross.Models.FolderRole.Unknown;
        // AccessEnded rows are ghosts — a left/removed row's IsOwner may be stale.
        var folder = folders.FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (folder == null || folder.AccessEnded) return VellaTor.Launcher.Cross.Models.FolderRole.Unknown;
        if (folder.IsOwner) return VellaTor.Launcher.Cross.Models.FolderRole.Owner;
        // A member row with no role recorded gives Unknown, as a non-member does.
        return folder.HasMyRole ? folder.MyRole : VellaTor.Launcher.Cross.Models.FolderRole.Unknown;
    }
}

/// <summary>
/// Each refresh calls Begin and keeps the number it returns. When the refresh finishes, it commits
/// only if no later Begin has happened, so a slow old refresh cannot overwrite a newer result.
/// </summary>
internal sealed class RelayUsageRefreshGenerationGate
{
    private long _latestGeneration;
    private readonly object _commitGate = new object();

    public long Begin()
    {
        lock (_commitGate)
        {
            // unchecked lets the counter wrap around instead of throwing when the project is built
            // with overflow checks.
            _latestGeneration = unchecked(_latestGeneration + 1);
            return _latestGeneration;
        }
    }

    /// <summary>
    /// This reads the counter without the lock, so it is only a cheap early check. Another Begin
    /// can follow right after it returns true, and only TryCommitIfCurrent gives the final answer.
    /// </summary>
    public bool IsCurrent(long generation) =>
        Volatile.Read(ref _latestGeneration) == generation;

    /// <summary>
    /// The generation check, the owner check and commit all run under the same lock that Begin
    /// takes. A new Begin therefore cannot slip in between the check and the commit. When either
    /// check fails, commit is not called and the method returns false. Because commit runs while
    /// the lock is held, it holds up every Begin until it returns.
    /// </summary>
    public bool TryCommitIfCurrent(long generation, Func<bool> ownerIsCurrent, Action commit)
    {
        lock (_commitGate)
        {
            if (_latestGeneration != generation
                || !ownerIsCurrent())
                return false;
            commit();
            return true;
        }
    }
}
