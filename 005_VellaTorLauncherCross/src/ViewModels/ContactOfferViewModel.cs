using CommunityToolkit.Mvvm.ComponentModel;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// One card of the Transfers page's contact offers: a file, clipboard item or batch a contact
/// offered to this account, with what the card shows (sender, size, expiry, status) and which
/// decisions it allows. <see cref="IsBusy"/> and <see cref="IsExpanded"/> change while the card is
/// shown.
/// </summary>
public sealed partial class ContactOfferViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isExpanded;

    public string Id { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string SenderDisplayName { get; init; } = string.Empty;
    public string SenderUserId { get; init; } = string.Empty;
    public string? SenderEmail { get; init; }
    public bool SenderIsKnownContact { get; init; }
    public string SizeText { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
    public string? ContentHash { get; init; }
    public string? NoteText { get; init; }
    /// <summary>The offer's expiry as an ISO-8601 UTC string.</summary>
    public string? ExpiresAtUtc { get; init; }
    public string ExpiresText { get; init; } = string.Empty;
    public string CreatedText { get; set; } = string.Empty;
    public string? StatusText { get; init; }
    public TransferContentKind ContentKind { get; init; } = TransferContentKind.File;
    public string? ClipboardContentType { get; init; }
    public long? DecisionDeadlineUnixMs { get; set; }
    public bool IsAwaitingDecision { get; init; } = true;
    public bool CanAccept { get; set; } = true;
    public bool CanDecline { get; init; } = true;
    public bool CanArchive { get; init; }
    public bool IsAcknowledgementRetry { get; init; }
    public bool IsPreparationRecovery { get; init; }
    public bool SecurityReviewAvailable { get; init; }

    /// <summary>The lifecycle phase of a clipboard offer's card; null for file and batch offers.</summary>
    internal Services.ContactClipboard.ContactClipboardPresentationPhase? Phase { get; set; }
    /// <summary>The clipboard offer's lifecycle status as last projected.</summary>
    public string? Status { get; set; }
    /// <summary>The localization key of the clipboard card's lifecycle text.</summary>
    public string? TextKey { get; set; }
    /// <summary>The decision deadline as the lifecycle refresh last projected it (unix ms).</summary>
    public long? DeadlineUnixMs
    {
        get => DecisionDeadlineUnixMs;
        set => DecisionDeadlineUnixMs = value;
    }

    /// <summary>Whether the card is open with its note shown (the card's expansion).</summary>
    public bool NoteExpanded
    {
        get => IsExpanded;
        set => IsExpanded = value;
    }

    /// <summary>The card's title: the offered item's name.</summary>
    public string Title => FileName;

    /// <summary>
    /// A copy of this card with the given busy state, so a list that replaces the row re-binds it.
    /// </summary>
    public ContactOfferViewModel WithBusy(bool busy) => new()
    {
        IsBusy = busy,
        IsExpanded = IsExpanded,
        Id = Id,
        FileName = FileName,
        SenderDisplayName = SenderDisplayName,
        SenderUserId = SenderUserId,
        SenderEmail = SenderEmail,
        SenderIsKnownContact = SenderIsKnownContact,
        SizeText = SizeText,
        SizeBytes = SizeBytes,
        ContentHash = ContentHash,
        NoteText = NoteText,
        ExpiresAtUtc = ExpiresAtUtc,
        ExpiresText = ExpiresText,
        CreatedText = CreatedText,
        StatusText = StatusText,
        ContentKind = ContentKind,
        ClipboardContentType = ClipboardContentType,
        DecisionDeadlineUnixMs = DecisionDeadlineUnixMs,
        IsAwaitingDecision = IsAwaitingDecision,
        CanAccept = CanAccept,
        CanDecline = CanDecline,
        CanArchive = CanArchive,
        IsAcknowledgementRetry = IsAcknowledgementRetry,
        IsPreparationRecovery = IsPreparationRecovery,
        SecurityReviewAvailable = SecurityReviewAvailable,
        Phase = Phase,
        Status = Status,
        TextKey = TextKey,
    };

    public bool HasNote => !string.IsNullOrWhiteSpace(NoteText);
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusText);
    public bool HasSenderEmail => !string.IsNullOrWhiteSpace(SenderEmail);
    public bool IsClipboard => ContentKind == TransferContentKind.Clipboard;
    /// <summary>Unknown senders can be blocked from the card.</summary>
    public bool CanBlock => !SenderIsKnownContact && !string.IsNullOrWhiteSpace(SenderUserId);
}
