/*
 * Turns a PendingInviteDto into a row whose display name is the invited email or, when that is
 * blank, the localized invite-sent text, with a fixed "IN" avatar.
 */
using System;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

public sealed class PendingInviteViewModel
{
    public string InviteId { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Email) ? Loc.T("Contacts_InviteSent") : Email;
    public string ExpiresText { get; init; } = string.Empty;
    public string Initials => "IN";
    public string Scope { get; init; } = null!;
    public DateTimeOffset? ExpiresAtUtc { get; init; }

    public static PendingInviteViewModel FromDto(PendingInviteDto dto)
    {
        // The expiry string is parsed twice, once into local general date-time text and once kept
        // as a DateTimeOffset. If it cannot be parsed, ExpiresText is empty and ExpiresAtUtc is
        // null.
        var expires = DateTimeOffset.TryParse(dto.ExpiresAtUtc, out var t)
            ? t.LocalDateTime.ToString("g")
            : string.Empty;
        return new PendingInviteViewModel
        {
            InviteId = dto.InviteId,
            Scope = dto.Scope!,
            Email = dto.Email ?? string.Empty,
            ExpiresText = expires,
            ExpiresAtUtc = DateTimeOffset.TryParse(dto.ExpiresAtUtc, out var e) ? e : null,
        };
    }
}
