/*
 * Describes where a clipboard history row came from, either the user's own event or an accepted
 * contact offer. Each source reports whether its content is available and gives a key identifying
 * the row's action.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Avalonia.Input.Platform;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross.ViewModels;

public abstract record ClipboardHistorySource
{
    internal abstract bool ContentAvailable { get; }

    internal abstract string ActionKey { get; }

    internal static bool OffersPreview(ClipboardHistorySource? source, string status)
    {
        // Offers a preview when content is present, or when the lowercased status is not one of
        // the listed end states. A null status is not in the list, so it previews.
        return source is not null && (source.ContentAvailable || status?.ToLowerInvariant() is not ("declined" or "recalled" or "withdrawn" or "expired" or "invalidated" or "invalidated_key"));
    }

    public sealed record OwnEvent(long EventId) : ClipboardHistorySource
    {
        /// <summary>
        /// Only a positive event id counts as having content.
        /// </summary>
        internal override bool ContentAvailable => EventId > 0;
        internal override string ActionKey => "event:" + EventId;
    }

    internal sealed record AcceptedContact(ContactClipboardHistoryRecord Record) : ClipboardHistorySource
    {
        internal override bool ContentAvailable => Record.HasLocalContent;
        /// <summary>
        /// Joins relay, account, device, participant and offer id with colons.
        /// </summary>
        internal override string ActionKey => $"contact:{Record.Relay}:{Record.Account}:{Record.Device}:{Record.Participant}:{Record.OfferId}";
    }
}
