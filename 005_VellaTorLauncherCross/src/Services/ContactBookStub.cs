using System.Collections;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Last-known contact snapshot; <see cref="Sync"/> replaces its contents.
/// </summary>
public sealed class ContactBookStub : IContactBook
{
    /// <summary>
    /// Read-only view over _contacts; observers see every Sync change.
    /// </summary>
    public ReadOnlyObservableCollection<MemberViewModel> Contacts { get; }

    readonly ObservableCollection<MemberViewModel> _contacts = new();

    public ContactBookStub()
        => Contacts = new ReadOnlyObservableCollection<MemberViewModel>(_contacts);

    /// <summary>Replace contents with <paramref name="snapshot"/>.</summary>
    public void Sync(IEnumerable<MemberViewModel> snapshot)
    {
        // Sync clears then adds one by one, so observers see a reset followed by single inserts,
        // not one atomic swap.
        _contacts.Clear();
        foreach (var member in snapshot)
            _contacts.Add(member);
    }

    // Inert surface.
    public Task InviteAsync(string emailOrUserId) => Task.CompletedTask;
    public Task RevokeAsync(string memberId) => Task.CompletedTask;
    public Task RefreshAsync(string? folderId = null) => Task.CompletedTask;
}

/// <summary>Operator-facing contact title. Wire name is fallback only;
/// the stable id is never a synthetic display alias.</summary>
internal static class ContactDisplayLabel
{
    public static bool IsPlaceholder(string displayName)
        => TransferCounterpartName.IsMintedAccountPlaceholder(
            (displayName ?? string.Empty).Trim());
    /// <summary>Nickname, then real signed wire name, then delivery email, then placeholder name.
    /// Placeholder names are not server nicknames or counterpart trust.</summary>
    public static string Primary(
        string nickname,
        string displayName,
        string email,
        string fallback = "",
        string? accountId = null)
    {
        // Nickname wins whenever it is non-blank after trimming.
        var n = nickname?.Trim() ?? string.Empty;
        if (n.Length > 0) return n;
        var name = displayName?.Trim() ?? string.Empty;
        // A display name that only repeats the account id, ignoring case, is treated like no real
        // name so the email is preferred.
        var echoesAccountId = name.Length > 0
            && !string.IsNullOrWhiteSpace(accountId)
            && string.Equals(name, accountId.Trim(), StringComparison.OrdinalIgnoreCase);
        if (name.Length > 0 && !IsPlaceholder(name) && !echoesAccountId) return name;
        var e = email?.Trim() ?? string.Empty;
        if (e.Length > 0) return e;
        // Placeholder or id-echo names are used only when there is no email; otherwise the
        // fallback applies.
        return name.Length > 0 ? name : fallback;
    }

    /// <summary>Title for a listed account: nickname, else live wire nym, else contact list.
    /// Never a fabricated stable-id label.</summary>
    public static string ForAccount(
        IEnumerable<ContactListItem>? contacts,
        string? userId,
        string? wireName)
    {
        // Contacts are matched by exact ordinal user id; a blank id never matches.
        var contact = string.IsNullOrWhiteSpace(userId)
            ? null
            : contacts?.FirstOrDefault(c => string.Equals(
                c.ContactUserId, userId, StringComparison.Ordinal));
        var live = wireName?.Trim() ?? string.Empty;
        // A live wire name overrides the stored display name but still ranks below the nickname;
        // the user id is the final fallback.
        if (contact is not null)
            return Primary(contact.Nickname, live.Length > 0
                ? live
                : contact.DisplayName, contact.Email, userId ?? string.Empty,
                contact.ContactUserId);
        // With no contact record, the trimmed user id is shown when there is no live name.
        return live.Length > 0 ? live : userId?.Trim() ?? string.Empty;
    }

    /// <summary>Primary row title: nickname, else wire <c>displayName</c>, else email.</summary>
    public static string Primary(ContactListItem contact, string fallback = "")
        => Primary(contact.Nickname, contact.DisplayName, contact.Email, fallback,
            contact.ContactUserId);
}
