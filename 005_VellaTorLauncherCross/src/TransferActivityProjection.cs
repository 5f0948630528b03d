/*
 * Turns transfer rows and relay clipboard history into display items and lists. FromViewModel
 * copies a TransferViewModel into an immutable TransferActivityItem, whose flags decide which
 * actions apply, and Filter narrows rows by optional kind and direction. BuildClipboardRows
 * removes duplicate history events and sets each one's delivery status from apply records and a
 * five-minute window. It then builds clipboard view models, measuring that window against the
 * clock chosen by DeliveryWindowNow.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VellaTor.Launcher.Cross;

public sealed record TransferActivityItem(
    string Id,
    TransferContentKind ContentKind,
    TransferDirection Direction,
    string Title,
    string Counterpart,
    TransferActivityStatus Status,
    DateTimeOffset CreatedAtUtc,
    long? SizeBytes = null,
    bool IsEncrypted = false,
    bool IsContactDecision = false,
    string? LinkId = null,
    string? LinkUrl = null,
    string? SourcePath = null)
{
    public bool IsClipboard => ContentKind == TransferContentKind.Clipboard;
    public bool IsFile => ContentKind == TransferContentKind.File;
    public bool IsLink => ContentKind == TransferContentKind.Link;
    /// <summary>
    /// Only contact decisions can wait for this user; other waiting items report false.
    /// </summary>
    public bool IsWaitingForYou => IsContactDecision && Status == TransferActivityStatus.Waiting;
    /// <summary>
    /// Copying needs an active link with a non-blank URL, while revoking needs only an active link.
    /// </summary>
    public bool CanCopyLink => IsLink && !string.IsNullOrWhiteSpace(LinkUrl) && Status == TransferActivityStatus.Active;
    public bool CanRevokeLink => IsLink && Status == TransferActivityStatus.Active;
}

public static class TransferActivityProjection
{
    /// <summary>
    /// A sent clipboard event with recipients and no apply turns Unconfirmed once it is older than
    /// this, or has been observed longer than this.
    /// </summary>
    internal static readonly TimeSpan AddressedClipboardHistoryWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// DeviceName becomes Counterpart, ClipboardEncrypted becomes IsEncrypted, IsContactOffer
    /// becomes IsContactDecision and LocalPath becomes SourcePath.
    /// </summary>
    public static TransferActivityItem FromViewModel(TransferViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return new TransferActivityItem(
            row.Id,
            row.ContentKind,
            row.Direction,
            row.Title,
            row.DeviceName,
            row.ActivityStatus,
            row.CreatedAtUtc,
            row.SizeBytes,
            row.ClipboardEncrypted,
            row.IsContactOffer,
            row.LinkId,
            row.LinkUrl,
            row.LocalPath);
    }

    public static IReadOnlyList<TransferViewModel> Filter(
        IEnumerable<TransferViewModel> rows,
        TransferContentKind? contentKind,
        TransferDirection? direction)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // A null kind or direction matches every row, and the result is materialized into a new
        // list.
        return rows
            .Where(row => (!contentKind.HasValue || row.ContentKind == contentKind.Value)
                          && (!direction.HasValue || row.Direction == direction.Value))
            .ToList();
    }

    internal static IReadOnlyList<TransferViewModel> BuildClipboardRows(
        ClipboardRecentResponse response,
        string currentDeviceId,
        Func<string, string> deviceLabel,
        DateTimeOffset now,
        DateTimeOffset? relayNow = null,
        Func<long, TimeSpan>? observedFor = null)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(deviceLabel);
        var windowNow = DeliveryWindowNow(response, relayNow, now);
        // Apply records are grouped by event id so each event's receivers can be looked up once.
        var appliesByEvent = response.Applies
            .GroupBy(item => item.EventId)
            .ToDictionary(group => group.Key, group => group.ToList());

        // Events not saved to history are dropped, and for a repeated id only the copy with the
        // latest CreatedAtUtc is kept, so the output is newest first with one row per id.
        return response.Events
            .Where(item => item.SaveToHistory)
            .GroupBy(item => item.Id)
            .Select(group => group.OrderByDescending(item => item.CreatedAtUtc).First())
            .OrderByDescending(item => item.CreatedAtUtc)
            .Select(item =>
            {
                // An event counts as sent when its origin is this device, compared by ordinal
                // string match.
                var sent = string.Equals(item.OriginDeviceId, currentDeviceId, StringComparison.Ordinal);
                var hasApply = appliesByEvent.TryGetValue(item.Id, out var applies)
                    && applies.Any(receiver => string.Equals(receiver.ReceiverDeviceId, currentDeviceId, StringComparison.Ordinal));
                // An event is Applied when this device applied it, or when this device sent it and
                // any receiver applied it. If the lookup failed, applies is null and the Count
                // test is false. A sent event without applies goes to SentWithoutApply, using the
                // window clock when CreatedAtUtc is unset. A received event without an apply is
                // Expired.
                var status = hasApply || (sent && applies?.Count > 0)
                    ? TransferActivityStatus.Applied
                    : sent
                        ? SentWithoutApply(
                            item,
                            item.CreatedAtUtc == default ? windowNow : item.CreatedAtUtc,
                            windowNow,
                            observedFor?.Invoke(item.Id) ?? TimeSpan.Zero)
                        : TransferActivityStatus.Expired;
                var typeLabel = ClipboardContentLabel.For(item.ContentType);
                // An unset CreatedAtUtc is shown as the local time, not the window clock used for
                // status.
                var timestamp = item.CreatedAtUtc == default ? now : item.CreatedAtUtc;
                // For sent events the first recipient is the counterpart, otherwise the origin; a
                // blank id gives an empty device name.
                var counterpartId = sent
                    ? item.RecipientDeviceIds?.FirstOrDefault()
                    : item.OriginDeviceId;
                var viewModel = new TransferViewModel
                {
                    Id = $"clipboard:{item.Id}",
                    Direction = sent ? TransferDirection.Outgoing : TransferDirection.Incoming,
                    ContentKind = TransferContentKind.Clipboard,
                    FileName = typeLabel,
                    DeviceName = string.IsNullOrWhiteSpace(counterpartId) ? string.Empty : deviceLabel(counterpartId),
                    SizeBytes = item.PayloadBase64Length > 0 ? item.PayloadBase64Length : item.TextLength,
                    SizeText = FormatClipboardSize(item),
                    TimeAgo = VellaTor.Launcher.Cross.Helpers.LauncherHelpers.FormatTimeAgo(timestamp),
                    CreatedAtUtc = timestamp,
                    Status = status.ToString(),
                    ClipboardEncrypted = item.Encrypted,
                    ClipboardContentType = item.ContentType,
                    ClipboardHistoryEventId = item.Id,
                    DetailsText = item.Encrypted
                        ? VellaTor.Core.Localization.Loc.T("Transfers_Details_EncryptedClipboard")
                        : $"{typeLabel} · {FormatClipboardSize(item)}",
                    DetailsLocalizationKey = item.Encrypted
                        ? "Transfers_Details_EncryptedClipboard"
                        : null,
                };
                // Only sent rows that are Unconfirmed get the extra delivery-unconfirmed batch
                // text.
                return sent && status == TransferActivityStatus.Unconfirmed
                    ? viewModel.WithLocalizedText(sentRow => sentRow.BatchStatusText = VellaTor.Core.Localization.Loc.T("Transfers_Status_DeliveryUnconfirmed"))
                    : viewModel;
            })
            .ToList();
    }

    /// <summary>
    /// The relay time wins when given, but the result is never earlier than the latest event or
    /// apply time. Example without relay time: latest activity 10:00 and local 10:07, a gap over
    /// five minutes, gives 10:00; local 10:03 gives 10:03. With no events or applies, the relay or
    /// local time is returned.
    /// </summary>
    internal static DateTimeOffset DeliveryWindowNow(
        ClipboardRecentResponse response,
        DateTimeOffset? relayNow,
        DateTimeOffset localNow)
    {
        var observedDeliveryLatest = DateTimeOffset.MinValue;
        foreach (var item in response.Events)
        {
            if (item.CreatedAtUtc > observedDeliveryLatest) observedDeliveryLatest = item.CreatedAtUtc;
        }
        foreach (var item in response.Applies)
        {
            if (item.AppliedAtUtc > observedDeliveryLatest) observedDeliveryLatest = item.AppliedAtUtc;
        }

        var authoritativeNow = relayNow
            ?? (observedDeliveryLatest != DateTimeOffset.MinValue && localNow - observedDeliveryLatest > AddressedClipboardHistoryWindow
                ? observedDeliveryLatest
                : localNow);
        return observedDeliveryLatest > authoritativeNow ? observedDeliveryLatest : authoritativeNow;
    }

    /// <summary>
    /// Without recipients the status is always Waiting. Example: created 10:00, window clock 10:06,
    /// with one recipient gives Unconfirmed.
    /// </summary>
    private static TransferActivityStatus SentWithoutApply(
        ClipboardRecentEventDto item,
        DateTimeOffset createdAtUtc,
        DateTimeOffset now,
        TimeSpan observedFor)
        => item.RecipientDeviceIds is { Count: > 0 } &&
           (now - createdAtUtc > AddressedClipboardHistoryWindow || observedFor > AddressedClipboardHistoryWindow)
            ? TransferActivityStatus.Unconfirmed
            : TransferActivityStatus.Waiting;

    /// <summary>
    /// Returns an empty string when neither length is positive.
    /// </summary>
    private static string FormatClipboardSize(ClipboardRecentEventDto item)
    {
        var length = item.PayloadBase64Length > 0 ? item.PayloadBase64Length : item.TextLength;
        return length <= 0 ? string.Empty : VellaTor.Launcher.Cross.Helpers.LauncherHelpers.FormatSize(length);
    }
}
