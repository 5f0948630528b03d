using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Timers;
using System.Resources;
using System.Linq;
using System.Collections.Concurrent;
using System.Net.Http;

using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using SkiaSharp;
using System.Diagnostics.CodeAnalysis;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// My Contacts: contact cards, a Contact Book capacity panel, pending folder invitations to this
/// device and the folder invitations this device has sent. The host calls
/// <see cref="LoadSentInvitations"/> with the outgoing invitation summaries.
/// </summary>
public partial class ContactBookView : UserControl
{
    // ── discreet decline action ───────────────────────────────────────────────
    private void DeclineInvitationClicked(object? sender, RoutedEventArgs e)
    {
        // Rows that cannot respond raise nothing, so repeat clicks while a response is pending are
        // ignored.
        if (sender is Button { DataContext: IncomingFolderInvitationViewModel inv } && inv.CanRespond)
            DeclineFolderInvitationRequested?.Invoke(this, inv.FolderId);
    }

    /// <summary>
    /// Raised when the user chooses to open a sent folder invitation's access panel. Carries the
    /// outgoing invitation's <c>FolderId</c>.
    /// </summary>
    public event EventHandler<string>? SentInvitationAccessRequested;

    // ── sent invitations ──────────────────────────────────────────────────────

    /// <summary>
    /// Shows this device's outstanding folder invitations to other Contacts.
    /// <paramref name="health"/> is the health of the sent-invitation snapshot only.
    /// </summary>
    public void LoadSentInvitations(IReadOnlyList<OutgoingFolderInvitationViewModel> folders, ContactSnapshotHealth health)
    {
        // Health is stored beside the list because relocalization reads both and can run without a
        // new load.
        _sentInvitations = folders;
        _sentInvitationHealth = health;
        RelocalizeSentInvitations();
    }

    internal void RelocalizeSentInvitations()
    {
        // Only rows with a count, an unknown state or stale facts are listed; known rows
        // without a count are left out of the panel.
        var renderedFolders = _sentInvitations
            .Where(f => f.Count > 0 || !f.Known || f.Stale)
            .ToArray();
        // The unfiltered list still drives the title count and the stale warning, so hidden rows
        // with no count affect them.
        SentInvitationRows.ItemsSource = renderedFolders;

        // The panel is shown only when there are rows and the snapshot health is neither unset
        // nor unavailable.
        SentInvitationsPanel.IsVisible = renderedFolders.Length > 0
            && _sentInvitationHealth != default
            && _sentInvitationHealth != ContactSnapshotHealth.Unavailable;
        // Two separate checks: CorrelationKnown gates whether a number can be shown at all, and
        // Known distinguishes loading from unavailable. Both must hold across all rows, not just
        // the rendered ones.
        var allKnown = _sentInvitations.All(f => f.CorrelationKnown);
        var allByContact = _sentInvitations.All(f => f.Known);
        // Any uncorrelated row, or any stale row with unknown facts, gives "unavailable";
        // otherwise unknown rows mean loading. Example: counts 2 and 3, all known and correlated,
        // gives "5".
        string countText = allByContact && allKnown
            ? _sentInvitations.Sum(f => f.Count).ToString()
            : VellaTor.Core.Localization.Loc.T(_sentInvitations.Any(f => f.Stale) || !allKnown
                ? "Invitations_CountUnavailable" : "Invitations_Loading");
        // Mark the visible number as last-known when any row's facts are stale.
        if (allKnown && allByContact && _sentInvitations.Any(f => f.Stale))
        {
            // Only a real sum is wrapped as last-known; the unavailable and loading texts are
            // never wrapped.
            countText = VellaTor.Core.Localization.Loc.TF("Invitations_LastKnownFmt", countText);
        }
        SentInvitationsTitle.Text = VellaTor.Core.Localization.Loc.TF("Contacts_SentInvitations_Title", countText);
        SentInvitationsWarning.IsVisible = _sentInvitations.Any(f => f.Stale);

        // "Invitations to Folders" always carries a number.
        var inviteRows = InvitationRows.ItemsSource;
        // A null item source counts as zero, so the title always has a number even before
        // invitations load.
        int pendingInvitations = inviteRows?.OfType<IncomingFolderInvitationViewModel>().Count() ?? 0;
        InvitationsTitle.Text = VellaTor.Core.Localization.Loc.TF("Contacts_Invitations_Title", pendingInvitations);

        // The empty state is never shown together with the sent invitations panel.
        if (SentInvitationsPanel.IsVisible)
        {
            // This only hides the empty state; it never shows it, so hiding the panel leaves its
            // visibility as it was.
            ContactsEmptyState.IsVisible = false;
        }
    }

    private void SentInvitationAccessClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: OutgoingFolderInvitationViewModel inv })
            SentInvitationAccessRequested?.Invoke(this, inv.FolderId);
    }
}
