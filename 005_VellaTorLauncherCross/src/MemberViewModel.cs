/*
 * Builds one read-only row for a shared-folder Members page from a FolderMemberDto, with FromDto
 * doing all the work once: it picks a friendly name and initials, a hashed avatar color, the
 * pending state, a localized role label and matching chip colors, plus email and date texts.
 * Permission flags are not stored but derived on read from CanManageMember, IsPending and Role.
 * RoleChipColors matches on the localized label, so FromDto computes it from MapRoleDisplay's
 * output, and both use the same Loc keys.
 */
using Avalonia.Media;
using System;
using System.Linq;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross;

/// <summary>Display model for one participant row on a shared-folder Members page.</summary>
public sealed class MemberViewModel
{
    public string EmailLine => VellaTor.Launcher.Cross.ViewModels.ContactEmailLine.For(Email, DisplayName);
    public bool HasEmailLine => VellaTor.Launcher.Cross.ViewModels.ContactEmailLine.Has(Email, DisplayName);
    public string UserId { get; init; } = string.Empty;
    public string ParticipantId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    /// <summary>Normalized role (owner/editor/viewer/pending).</summary>
    public string Role { get; init; } = string.Empty;
    /// <summary>Localized role label for chips/tooltips.</summary>
    public string RoleDisplay { get; init; } = string.Empty;
    public string Initials { get; init; } = string.Empty;
    public string LastSeenText { get; init; } = string.Empty;
    public string JoinedText { get; init; } = string.Empty;
    public bool IsPending { get; init; }
    public bool CanManageMember { get; init; }
    public bool IsOtherAccount { get; init; }
    public string Source { get; init; } = string.Empty;
    public string AccountSourceText { get; init; } = string.Empty;
    public bool HasAccountSource => !string.IsNullOrWhiteSpace(AccountSourceText);
    public bool HasJoined => !string.IsNullOrWhiteSpace(JoinedText);
    /// <summary>
    /// Only a caller-granted manager may remove a member, and never a pending invite or an owner
    /// (role compared ignoring case). Role changes reuse this rule.
    /// </summary>
    public bool CanRemove => CanManageMember && !IsPending &&
        !string.Equals(Role, "owner", StringComparison.OrdinalIgnoreCase);
    public bool CanChangeRole => CanRemove;
    /// <summary>
    /// Whenever CanChangeRole holds, exactly one of these two moves is offered: a role equal to
    /// viewer (any case) offers editor, and any other role offers reader.
    /// </summary>
    public bool CanChangeToEditor => CanChangeRole &&
        string.Equals(Role, "viewer", StringComparison.OrdinalIgnoreCase);
    public bool CanChangeToReader => CanChangeRole &&
        !string.Equals(Role, "viewer", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Nicknames are offered only for accepted members whose source is another account.
    /// </summary>
    public bool CanNickname => !IsPending && IsOtherAccount;
    public IBrush AvatarColor { get; init; } = Brushes.Gray;
    public IBrush RoleChipBg { get; init; } = Brushes.Transparent;
    public IBrush RoleChipBorder { get; init; } = Brushes.Gray;
    public IBrush RoleChipFg { get; init; } = Brushes.Gray;

    public static MemberViewModel FromDto(
        FolderMemberDto dto,
        DateTimeOffset now,
        bool canManageMember = false)
    {
        // A blank display name falls back to UserId. If that looks opaque, it is replaced by
        // localized unnamed text carrying the id's last four characters, and initials become "?".
        // For example, "user-1a2b3c9f" gives the suffix "3c9f".
        var displayName = string.IsNullOrWhiteSpace(dto.UserDisplayName)
            ? dto.UserId
            : dto.UserDisplayName;
        var isOpaqueId = LooksLikeOpaqueUserId(displayName);
        var friendlyDisplayName = isOpaqueId
            ? Loc.TF("Members_UnnamedPerson", ShortIdSuffix(displayName))
            : displayName;
        var initials = isOpaqueId ? "?" : BuildInitials(friendlyDisplayName);
        var avatarColor = AvatarColorFor(dto.UserId);
        // Either field being pending, ignoring case, is enough to mark the row pending.
        var isPending = string.Equals(dto.Status, "pending", StringComparison.OrdinalIgnoreCase)
            || string.Equals(dto.Role, "pending", StringComparison.OrdinalIgnoreCase);
        var source = dto.Source ?? string.Empty;
        var isOtherAccount = string.Equals(source, "other_account", StringComparison.OrdinalIgnoreCase);
        var roleDisplay = MapRoleDisplay(dto.Role);
        var (chipBg, chipBorder, chipFg) = RoleChipColors(roleDisplay, isPending);
        // Without an explicit email, UserId is used only if it contains '@'. Otherwise the email
        // stays empty.
        var email = !string.IsNullOrWhiteSpace(dto.Email)
            ? dto.Email
            : dto.UserId.Contains('@') ? dto.UserId : string.Empty;

        return new MemberViewModel
        {
            UserId = dto.UserId,
            ParticipantId = string.IsNullOrWhiteSpace(dto.ParticipantId) ? dto.UserId : dto.ParticipantId,
            DisplayName = friendlyDisplayName,
            Email = email,
            Role = dto.Role,
            RoleDisplay = roleDisplay,
            Initials = initials,
            LastSeenText = LauncherHelpers.FormatTimeAgo(ParseUtc(dto.LastSeenAtUtc)),
            JoinedText = FormatJoined(ParseUtc(dto.JoinedAtUtc)),
            IsPending = isPending,
            CanManageMember = canManageMember,
            Source = source,
            IsOtherAccount = isOtherAccount,
            AccountSourceText = AccountSourceLabel(source),
            AvatarColor = avatarColor,
            RoleChipBg = chipBg,
            RoleChipBorder = chipBorder,
            RoleChipFg = chipFg,
        };
    }

    public static string RoleDisplayLabel(string role) => MapRoleDisplay(role);

    private static string MapRoleDisplay(string role)
    {
        // Role is trimmed and lowercased first. Both viewer and reader map to the Reader label,
        // and empty or unknown roles are shown as Editor.
        return (role ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "owner" => Loc.T("Role_Owner"),
            "viewer" or "reader" => Loc.T("Role_Reader"),
            "editor" or "" => Loc.T("Role_Editor"),
            _ => Loc.T("Role_Editor"),
        };
    }

    private static string AccountSourceLabel(string source)
    {
        // Any other source gives an empty label, which makes HasAccountSource false. FromDto never
        // passes null because it coalesces Source first.
        return source.ToLowerInvariant() switch
        {
            "other_account" => Loc.T("Member_OnAnotherAccount"),
            "same_account" => Loc.T("Member_OnYourAccount"),
            _ => string.Empty,
        };
    }

    private static DateTimeOffset? ParseUtc(string raw)
    {
        // Unparsable or empty text yields null rather than throwing. FormatJoined then returns an
        // empty string, so HasJoined is false.
        return DateTimeOffset.TryParse(raw, out var parsed) ? parsed : null;
    }

    private static string FormatJoined(DateTimeOffset? utc)
    {
        // Shows only the local calendar date, in the current culture's short date pattern.
        return utc is null
            ? string.Empty
            : utc.Value.LocalDateTime.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
    }

    internal static bool LooksLikeOpaqueUserId(string value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        // Empty values and anything with '@' are never opaque. A "user-" prefix always is, and
        // otherwise at least 16 characters, all hex digits, are required. For example,
        // "0123456789abcdef" is opaque and "alice" is not.
        if (trimmed.Length == 0 || trimmed.Contains('@'))
        {
            return false;
        }

        if (trimmed.StartsWith("user-", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return trimmed.Length >= 16 && trimmed.All(Uri.IsHexDigit);
    }

    internal static string ShortIdSuffix(string value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        // Returns the whole trimmed value when it has four or fewer characters.
        return trimmed.Length <= 4 ? trimmed : trimmed[^4..];
    }

    private static string BuildInitials(string name)
    {
        return VellaTor.Launcher.Cross.ViewModels.DisplayInitials.For(name);
    }

    private static IBrush AvatarColorFor(string userId)
    {
        string[] palette = ["#2D4A6A", "#3A2A10", "#1A3A2A", "#3A1A3A", "#2A3A1A"];
        // The hash modulo the palette length picks one of the five colors, so equal ids produce
        // the same color.
        var index = Math.Abs(userId.GetHashCode()) % palette.Length;
        return Brush(palette[index]);
    }

    private static (IBrush Bg, IBrush Border, IBrush Fg) RoleChipColors(string roleDisplay, bool isPending)
    {
        // The pending state overrides the role, so a pending member always gets the amber chip.
        if (isPending)
        {
            return (Brush("#3A2A10"), Brush("#6A5A30"), Brush("#D4A040"));
        }

        // Compares against freshly localized labels, which only works because roleDisplay came
        // from MapRoleDisplay. Editor and unknown roles fall through to the blue default.
        if (string.Equals(roleDisplay, Loc.T("Role_Owner"), StringComparison.OrdinalIgnoreCase))
        {
            return (Brush("#1A3A2A"), Brush("#2A5A3A"), Brush("#55E49A"));
        }

        if (string.Equals(roleDisplay, Loc.T("Role_Reader"), StringComparison.OrdinalIgnoreCase))
        {
            return (Brush("#2A2A2A"), Brush("#4A4A4A"), Brush("#9AA7B4"));
        }

        return (Brush("#1A2A3A"), Brush("#2A3A5A"), Brush("#5A9AE4"));
    }

    /// <summary>
    /// Each call parses the hex text and creates a new immutable brush.
    /// </summary>
    private static IBrush Brush(string color) => new Avalonia.Media.Immutable.ImmutableSolidColorBrush(
        Color.Parse(color));
}
