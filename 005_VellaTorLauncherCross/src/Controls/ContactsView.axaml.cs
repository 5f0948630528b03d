/*
 * Avalonia control that lists a folder's approved members, members awaiting approval, and sent
 * invites. The host pushes state in through the Set* and Load* methods. Button clicks become
 * events carrying a user id, email or role, and the host acts on them. SetMembershipPending hides
 * the leave button and the empty state, but a later SetCanLeaveFolder or LoadMembers call can show
 * them again, so the order of calls matters.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Controls;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

internal partial class ContactsView : UserControl
{
    public event EventHandler? InviteRequested;
    public event EventHandler<string>? RemoveMemberRequested;
    /// <summary>
    /// The role is always "member" or "viewer", because ChangeRoleClicked drops any other value.
    /// </summary>
    public event EventHandler<(string UserId, string Role)>? ChangeRoleRequested;
    public event EventHandler<string>? CancelInviteRequested;
    public event EventHandler? LeaveFolderRequested;
    public event EventHandler? AcceptMembershipRequested;
    public event EventHandler<string>? NicknameRequested;

    public ContactsView()
    {
        InitializeComponent();
        // The empty state's primary action reuses the invite handler, so it raises InviteRequested
        // just as the invite button does.
        ContactsEmptyState.PrimaryClicked += InviteClicked;
        // Inviting starts switched off until the host enables it.
        SetCanInvite(false);
    }

    public void SetCanInvite(bool canInvite)
    {
        InviteButton.IsVisible = canInvite;
        // The empty state is disabled rather than hidden, so it stays visible while its action
        // cannot raise an invite.
        ContactsEmptyState.IsEnabled = canInvite;
    }

    public void SetFolderContext(string folderName)
    {
        // Null becomes empty, and a name of only whitespace hides the context line completely.
        var normalized = (folderName ?? string.Empty).Trim();
        FolderContextText.Text = string.IsNullOrWhiteSpace(normalized)
            ? string.Empty
            : Loc.TF("Contacts_FolderContext", normalized);
        FolderContextText.IsVisible = !string.IsNullOrWhiteSpace(normalized);
    }

    public void SetCanLeaveFolder(bool canLeave)
    {
        LeaveFolderButton.IsVisible = canLeave;
    }

    public void SetMembershipPending(bool isPending)
    {
        MembershipPendingBanner.IsVisible = isPending;
        // Passing false only hides the banner and does not show the leave button or empty state
        // again, so the host must reapply them.
        if (isPending)
        {
            LeaveFolderButton.IsVisible = false;
            ContactsEmptyState.IsVisible = false;
        }
    }

    /// <summary>
    /// The members the view shows now: the approved list, then the pending one. Empty before the
    /// first load.
    /// </summary>
    public IReadOnlyList<MemberViewModel> CurrentItems =>
        (MembersList.ItemsSource as IEnumerable<MemberViewModel> ?? [])
            .Concat(PendingList.ItemsSource as IEnumerable<MemberViewModel> ?? [])
            .ToList();

    public void LoadMembers(
        ObservableCollection<MemberViewModel> members,
        ObservableCollection<MemberViewModel> pending,
        string? currentUserId)
    {
        var approvedMembers = members
            .Where(m => !m.IsPending)
            .ToList();
        // A non-empty pending collection wins. Otherwise pending entries come from members flagged
        // IsPending: if pending is empty and one of three members is flagged, that one member is
        // used.
        var pendingMembers = pending.Count > 0
            ? pending.ToList()
            : members.Where(m => m.IsPending).ToList();
        // The current user's own request is left out, matched by id ignoring case. When there is
        // no current user id, every pending entry is kept.
        var remainingPending = pendingMembers
            .Where(member => string.IsNullOrWhiteSpace(currentUserId) ||
                             !string.Equals(member.UserId, currentUserId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // When the current user is pending, the empty state is suppressed even though both lists
        // may be empty.
        var currentUserPending = !string.IsNullOrWhiteSpace(currentUserId) &&
                                 pendingMembers.Any(member =>
                                     string.Equals(member.UserId, currentUserId, StringComparison.OrdinalIgnoreCase));

        MembersList.ItemsSource = approvedMembers;
        PendingList.ItemsSource = remainingPending;
        ContactsTitle.Text = approvedMembers.Count > 0
            ? Loc.TF("Contacts_Title_Count", approvedMembers.Count)
            : Loc.T("Contacts_Title");
        ContactsEmptyState.IsVisible = approvedMembers.Count == 0 &&
                                       remainingPending.Count == 0 &&
                                       !currentUserPending;
        PendingSection.IsVisible = remainingPending.Count > 0;
        // The title is set even when the section is hidden, so it reads "0" in that case.
        PendingTitle.Text = Loc.TF("Contacts_PendingApproval_Title_Count", remainingPending.Count);
    }

    public void LoadPendingInvites(IReadOnlyList<PendingInviteViewModel> invites)
    {
        PendingInvitesList.ItemsSource = invites;
        PendingInvitesSection.IsVisible = invites.Count > 0;
        PendingInvitesTitle.Text = Loc.TF("Contacts_SentInvites_Title_Count", invites.Count);
    }

    private void InviteClicked(object? sender, RoutedEventArgs e)
    {
        InviteRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RemoveMemberClicked(object? sender, RoutedEventArgs e)
    {
        // The button's Tag holds the member's user id. A blank id raises nothing.
        if (sender is Button btn && btn.Tag is string userId && !string.IsNullOrWhiteSpace(userId))
            RemoveMemberRequested?.Invoke(this, userId);
    }

    private void NicknameClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string userId && !string.IsNullOrWhiteSpace(userId))
            NicknameRequested?.Invoke(this, userId);
    }

    private void ChangeRoleClicked(object? sender, RoutedEventArgs e)
    {
        // The member comes from the button's DataContext and the target role from its Tag.
        if (sender is Button btn &&
            btn.DataContext is MemberViewModel member &&
            btn.Tag is string role &&
            (role == "member" || role == "viewer"))
        {
            ChangeRoleRequested?.Invoke(this, (member.UserId, role));
        }
    }

    private void CancelInviteClicked(object? sender, RoutedEventArgs e)
    {
        // Invites are identified by the email in the Tag, not by a user id.
        if (sender is Button btn && btn.Tag is string email && !string.IsNullOrWhiteSpace(email))
            CancelInviteRequested?.Invoke(this, email);
    }

    private void LeaveFolderClicked(object? sender, RoutedEventArgs e)
    {
        LeaveFolderRequested?.Invoke(this, EventArgs.Empty);
    }

    private void AcceptMembershipClicked(object? sender, RoutedEventArgs e)
    {
        AcceptMembershipRequested?.Invoke(this, EventArgs.Empty);
    }
}
