using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public sealed partial class TransferViewModel : ObservableObject
{
    private CancellationTokenSource? _clipboardHistoryActions;
    private bool _clipboardHistoryActionsRetired;
    private DateTimeOffset? _presentationNow;
    private Action<TransferViewModel>? _localizeBuiltText;

    [ObservableProperty]
    private bool _isDetailsExpanded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDirectReveal))]
    [NotifyPropertyChangedFor(nameof(ShowDirectRevoke))]
    [NotifyPropertyChangedFor(nameof(ShowDirectDelete))]
    [NotifyPropertyChangedFor(nameof(ShowDirectDetails))]
    [NotifyPropertyChangedFor(nameof(ShowMoreActions))]
    private bool _useCompactActions;

    public TransferViewModel()
    {
        // Only visibility changes matter here. A visible preview blanks DetailsNote and counts as
        // detail content, so every property that depends on it is re-raised. The preview is owned
        // by this row, so the handler lives exactly as long as the row does.
        ClipboardPreview.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(ClipboardHistoryPreviewState.IsVisible))
                return;

            OnPropertyChanged(nameof(DetailsNote));
            OnPropertyChanged(nameof(HasDetailsNote));
            OnPropertyChanged(nameof(HasDetailContent));
            OnPropertyChanged(nameof(ShowNoDetailsNote));
        };
    }

    partial void OnIsDetailsExpandedChanged(bool value)
    {
        ClipboardPreview.SetExpandedAsync(value);
    }

    // --- Note (inline expandable text) ---
    // Capped at this many lines in the collapsed state; the expanded state
    // lifts the cap entirely. A fixed line count (rather than a fixed pixel
    // height) keeps the toggle working at any UI zoom level.
    private const int CollapsedNoteLines = 3;

    private string? _noteText;
    private bool _noteExpanded;
    private bool? _noteFullyRendered;

    /// <summary>Label above the note, e.g. "Comment". Localized via the current culture.</summary>
    public string NoteLabel => Loc.T("Transfers_Comment");

    public string? NoteText
    {
        get => _noteText;
        set
        {
            // SetProperty returns false on an equal value, so HasNote is raised only on a real
            // change.
            if (!SetProperty(ref _noteText, value))
                return;

            OnPropertyChanged(nameof(HasNote));
        }
    }

    public bool HasNote => !string.IsNullOrWhiteSpace(NoteText);

    /// <summary>
    /// Maximum lines of <see cref="NoteText"/> to show: a small fixed cap while
    /// collapsed, no cap when expanded (0 = unlimited).
    /// </summary>
    public int NoteMaxLines => _noteExpanded ? 0 : CollapsedNoteLines;

    /// <summary>Toggle link/button label: "Show more" when collapsed, "Show less" when expanded.</summary>
    public string NoteToggleText => Loc.T(_noteExpanded ? "Transfers_ShowLess" : "Transfers_ShowMore");

    /// <summary>
    /// Whether the note fit entirely (`true`) or was clipped (`false`) after
    /// rendering, as reported by the view. The toggle is suppressed once this
    /// is explicitly `true` — see <see cref="HasNoteToggle"/>.
    /// </summary>
    public bool? NoteFullyRendered
    {
        get => _noteFullyRendered;
        set
        {
            // A hand-written setter, so HasNoteToggle is re-raised along with the value.
            if (_noteFullyRendered == value)
                return;
            _noteFullyRendered = value;
            OnPropertyChanged(nameof(NoteFullyRendered));
            OnPropertyChanged(nameof(HasNoteToggle));
        }
    }

    /// <summary>
    /// Whether the note plausibly overflows the collapsed cap and is worth
    /// offering "Show more/less" for. Defers entirely to
    /// <see cref="NoteFullyRendered"/> once the view has reported a real
    /// rendering measurement; only while no measurement has arrived yet
    /// (just materialized, first layout pass still in flight) falls back to
    /// a character/newline estimate — so a genuinely long single-line note
    /// still gets the toggle before the first measurement settles.
    /// </summary>
    public bool HasNoteToggle
    {
        get
        {
            if (!HasNote)
                return false;

            // null means no measurement yet. Once the view reports one, it overrides the estimate
            // in both directions.
            if (_noteFullyRendered is { } measured)
                return !measured;

            return EstimateNoteOverflows(NoteText!);
        }
    }

    /// <summary>True when <paramref name="text"/> would plausibly overflow the
    /// collapsed <see cref="CollapsedNoteLines"/>-line cap. Deliberately a
    /// generous estimate, not an exact measurement.</summary>
    internal static bool EstimateNoteOverflows(string text)
    {
        // Counts only '\n', so "\r\n" counts once and a lone '\r' not at all. Three newlines mean
        // at least four lines, one more than the cap. For example, "a\nb\nc" has only two, so the
        // 100-character length test decides.
        var newlines = 0;
        foreach (var ch in text)
        {
            if (ch != '\n')
                continue;
            newlines++;
            if (newlines >= CollapsedNoteLines)
                return true;
        }

        return text.Length > 100;
    }

    public bool NoteExpanded
    {
        get => _noteExpanded;
        set
        {
            // Also re-raises the line cap and toggle wording, which are derived from this flag.
            if (_noteExpanded == value)
                return;
            _noteExpanded = value;
            OnPropertyChanged(nameof(NoteExpanded));
            OnPropertyChanged(nameof(NoteMaxLines));
            OnPropertyChanged(nameof(NoteToggleText));
        }
    }

    // --- Identity ---------------------------------------------------------

    public string Id { get; set; } = string.Empty;

    // --- Content ----------------------------------------------------------

    public string FileName { get; set; } = string.Empty;
    public ClipboardHistoryPreviewState ClipboardPreview { get; } = new();
    public IReadOnlyList<TransferViewModel> Children { get; set; } = Array.Empty<TransferViewModel>();

    public string DetailsText { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string CounterpartEmail { get; set; } = string.Empty;
    public string SizeText { get; set; } = string.Empty;
    public string TimeAgo { get; set; } = string.Empty;
    public string ExpiresAtUtc { get; set; } = string.Empty;
    private string _status = string.Empty;
    public string CounterpartUserId { get; set; } = string.Empty;
    public string SentFromDeviceName { get; set; } = string.Empty;

    // --- Kind / direction -------------------------------------------------

    public TransferDirection Direction { get; set; }
    public TransferContentKind ContentKind { get; set; }
    public bool IsPendingReceive { get; set; }
    public bool IsReceived => Direction == TransferDirection.Received;
    public bool IsSent => Direction == TransferDirection.Sent;

    // --- Origin-supplied data (V2 source records attach only source objects) ---

    public DateTimeOffset CreatedAtUtc { get; set; }
    public long? SizeBytes { get; set; }
    public string? LinkId { get; set; }
    public string? LinkUrl { get; set; }
    public string? ClipboardContentType { get; set; }
    public bool ClipboardEncrypted { get; set; }
    public ClipboardHistorySource? HistorySource { get; set; }
    public long? ClipboardHistoryEventId
    {
        // Reads null for any history source other than an own event.
        get => (HistorySource as ClipboardHistorySource.OwnEvent)?.EventId;
        // Assigning replaces HistorySource entirely. Setting null clears it even when it held a
        // different source kind.
        set => HistorySource = value is { } id ? new ClipboardHistorySource.OwnEvent(id) : null;
    }
    public bool IsFile => ContentKind == TransferContentKind.File;
    public bool IsClipboard => ContentKind == TransferContentKind.Clipboard;
    public bool IsLink => ContentKind == TransferContentKind.Link;
    public string ClipboardFormatLabel => ClipboardContentLabel.For(ClipboardContentType);

    // --- Batch summary -------------------------------------------------------

    /// <summary>Durable V2 current row. Batch contents are read from V2
    /// facts only when its explicit row fields expand.</summary>
    internal ReceivedBatchRecordV2? BatchReceipt { get; set; }

    /// <summary>Reconciled status published with a complete recipient batch
    /// snapshot; null means the embedded snapshot is still initializing.</summary>
    public TransferActivityStatus? BatchStatus { get; set; }

    /// <summary>The relay transfer id of the row (its <see cref="Id"/>).</summary>
    public string TransferId => Id;

    /// <summary>Bytes of the item received so far; null when nothing was counted.</summary>
    public long? ReceivedBytes { get; set; }

    /// <summary>The item's size: sets <see cref="SizeBytes"/> and its display text together.</summary>
    public long? FileSize
    {
        get => SizeBytes;
        set
        {
            SizeBytes = value;
            SizeText = value is { } bytes ? LauncherHelpers.FormatSize(bytes) : string.Empty;
        }
    }

    /// <summary>The row's status wording: the batch status text the badge shows.</summary>
    public string? StatusText
    {
        get => BatchStatusText;
        set => BatchStatusText = value;
    }

    /// <summary>The content hash the batch's root offer names; null when none was given.</summary>
    public string? BatchRootDonationHash { get; set; }

    /// <summary>
    /// A contact batch row can be archived once no decision is open on it: it names a relay batch,
    /// is no longer receiving and can be neither accepted nor declined.
    /// </summary>
    public bool CanArchiveContactBatch =>
        !string.IsNullOrWhiteSpace(BatchRemoteId)
        && !IsPendingReceive
        && !CanAcceptContactBatch
        && !CanDeclineContactBatch;

    /// <summary>Passive source of shared sender-history wording. Populated
    /// only with a rendering client's admitted authorized/offer reconciliation
    /// evidence via bounded V2-current staging — never an HTTP or ciphertext
    /// inference. Independent of BatchStatus (historical source facts carry
    /// no recipient status).</summary>
    public string? BatchStatusText { get; set; }

    /// <summary>Non-null only for a complete recipient history entry.</summary>
    public string? BatchRemoteId { get; set; }

    /// <summary>Non-null only when this sender history entry owns a published
    /// V2 current entry.</summary>
    public string? BatchHistoryIdentity { get; set; }
    public bool CanAcceptContactBatch { get; set; }
    public bool CanDeclineContactBatch { get; set; }
    public bool CanResumeBatch { get; set; }
    public bool CanStopBatch { get; set; }

    /// <summary>Non-null when this is a complete recipient contact request
    /// whose `— unverified` sender heading may jump to the review screen.</summary>
    public string? BatchSecurityReviewUserId { get; set; }
    public bool CanReviewBatchSecurity => !string.IsNullOrWhiteSpace(BatchSecurityReviewUserId);

    /// <summary>
    /// The only batch capability that raises a change event; the others are set before binding.
    /// </summary>
    public bool CanRecallBatch
    {
        get => _canRecallBatch;
        set => SetProperty(ref _canRecallBatch, value);
    }
    private bool _canRecallBatch;
    public bool CanSendBatchAsNew { get; set; }

    /// <summary>Off-UI-thread published-batch folder proof, served only when
    /// its observed locator still matches this row's published snapshot.</summary>
    public string? BatchFolderPath { get; set; }

    /// <summary>Set only after this row's bound list load converts a nonempty
    /// matching published proof into the passive Open folder row. Survives
    /// V2 row rebinding in recycled ItemsControl containers.</summary>
    internal bool BatchFolderPublicationProven { get; set; }

    /// <summary>Last converted exact durable filesystem proof, kept because a
    /// publication can move the locator after its first positive open check.</summary>
    internal ReceivedBatchFolderProof? BatchFolderProof { get; set; }

    /// <summary>
    /// Every condition must hold: the row has been proven, a proof exists, the currently observed
    /// path equals the proof's path, and the proof still names a published folder.
    /// </summary>
    public bool CanOpenBatchFolder =>
        BatchFolderPublicationProven
        && BatchFolderProof is { } folder
        && BatchFolderPath is { } observed
        && ReceivedTransferMaterialization.PathsEqual(observed, folder.FolderPath)
        && ReceivedTransferMaterialization.HasPublishedBatchFolderCandidate(folder);

    /// <summary>
    /// A row is a batch summary when it has a receipt or any children.
    /// </summary>
    public bool IsBatchSummary => BatchReceipt is not null || Children.Count > 0;
    public bool HasBatchChildren => Children.Count > 0;

    // --- Display ----------------------------------------------------------

    public string Title => IsBatchSummary
        ? Loc.T("Batch_Title")
        : ContentKind switch
        {
            TransferContentKind.File => FileName,
            // Link transfers carry their label in FileName — never "clipboard".
            TransferContentKind.Link => string.IsNullOrWhiteSpace(FileName)
                ? Loc.T("Transfers_Filter_Links")
                : FileName,
            _ => string.IsNullOrWhiteSpace(SizeText)
                ? ClipboardFormatLabel
                : $"{ClipboardFormatLabel} · {SizeText}"
        };

    public string TypeLabel => Loc.T(ContentKind switch
    {
        TransferContentKind.Clipboard => "Transfers_Type_Clipboard",
        TransferContentKind.Link => "Transfers_Type_Link",
        _ => "Transfers_Type_File"
    });

    /// <summary>Stable state model for row badges and detail text; wording is
    /// presentation only.</summary>
    public TransferActivityStatus ActivityStatus
    {
        get
        {
            // Order matters. A reconciled batch status overrides the receipt-derived one, and both
            // override the string-based mapping below.
            if (BatchStatus is { } reconciledBatchStatus)
                return reconciledBatchStatus;
            if (BatchReceipt is { } batchReceipt)
                return BatchV2Presentation.Status(batchReceipt);

            if (ContentKind == TransferContentKind.Clipboard)
            {
                if (string.Equals(Status, "Applied", StringComparison.OrdinalIgnoreCase))
                    return TransferActivityStatus.Applied;
                if (string.Equals(Status, "copied", StringComparison.OrdinalIgnoreCase))
                    return TransferActivityStatus.Copied;
                if (string.Equals(Status, "declined", StringComparison.OrdinalIgnoreCase))
                    return TransferActivityStatus.Declined;
                if (string.Equals(Status, "withdrawn", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Status, "recalled", StringComparison.OrdinalIgnoreCase))
                    return TransferActivityStatus.Withdrawn;
                if (string.Equals(Status, "expired", StringComparison.OrdinalIgnoreCase))
                    return TransferActivityStatus.Expired;
                if (string.Equals(Status, "deleted", StringComparison.OrdinalIgnoreCase))
                    return TransferActivityStatus.Deleted;
                if (string.Equals(Status, "failed", StringComparison.OrdinalIgnoreCase))
                    return TransferActivityStatus.Failed;
                if (string.Equals(Status, "receipt_invalid", StringComparison.OrdinalIgnoreCase))
                    return TransferActivityStatus.Failed;
                if (string.Equals(Status, "apply_unknown", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Status, "unconfirmed", StringComparison.OrdinalIgnoreCase))
                    return TransferActivityStatus.Unconfirmed;
                if (string.Equals(Status, "Locked", StringComparison.OrdinalIgnoreCase))
                    return TransferActivityStatus.Locked;
                // Any clipboard status not listed, including empty, counts as still waiting.
                return TransferActivityStatus.Waiting;
            }

            if (ContentKind == TransferContentKind.Link)
            {
                if (string.Equals(Status, "revoked", StringComparison.OrdinalIgnoreCase))
                    return TransferActivityStatus.Revoked;
                if (string.Equals(Status, "expired", StringComparison.OrdinalIgnoreCase))
                    return TransferActivityStatus.Expired;
                // A link is Active unless explicitly revoked or expired.
                return TransferActivityStatus.Active;
            }

            // Terminal received statuses are checked before IsPendingReceive, so a withdrawn,
            // expired or declined offer never shows as waiting just because the pending flag is
            // still set.
            if (IsReceived && string.Equals(Status, "withdrawn", StringComparison.OrdinalIgnoreCase))
                return TransferActivityStatus.Withdrawn;
            if (IsReceived && string.Equals(Status, "expired", StringComparison.OrdinalIgnoreCase))
                return TransferActivityStatus.Expired;
            if (IsReceived && string.Equals(Status, "declined", StringComparison.OrdinalIgnoreCase))
                return TransferActivityStatus.Declined;
            if (IsReceived && string.Equals(Status, "cancelled", StringComparison.OrdinalIgnoreCase))
                return TransferActivityStatus.Cancelled;
            if (IsReceived && string.Equals(Status, "pending", StringComparison.OrdinalIgnoreCase))
                return TransferActivityStatus.Waiting;
            if (IsReceived && IsPendingReceive)
                return TransferActivityStatus.Waiting;
            // Any other received status counts as delivered. A sent file is delivered only on
            // "downloaded".
            if (IsReceived)
                return TransferActivityStatus.Delivered;
            if (string.Equals(Status, "downloaded", StringComparison.OrdinalIgnoreCase))
                return TransferActivityStatus.Delivered;
            if (string.Equals(Status, "declined", StringComparison.OrdinalIgnoreCase))
                return TransferActivityStatus.Declined;
            if (string.Equals(Status, "withdrawn", StringComparison.OrdinalIgnoreCase))
                return TransferActivityStatus.Withdrawn;
            if (string.Equals(Status, "expired", StringComparison.OrdinalIgnoreCase))
                return TransferActivityStatus.Expired;
            return TransferActivityStatus.Waiting;
        }
    }

    /// <summary>History status label shown in the badge, plus an optional
    /// countdown for unresolved requests — a pending file/contact offer or an
    /// active link.</summary>
    public string ActivityStatusText
    {
        get
        {
            // Publisher-supplied batch wording wins even over the receipt-derived label.
            if (BatchStatusText is not null)
                return BatchStatusText;
            if (BatchReceipt is { } batchReceipt)
                return BatchV2Presentation.Label(batchReceipt);

            // A sent direct file stalled on the receiver's key store gets its own label in place
            // of the status wording.
            var label = WaitingOnReceiverKeyStore
                ? string.IsNullOrWhiteSpace(DeviceName)
                    ? Loc.T("Transfers_Status_WaitingForDeviceKeysUnnamed")
                    : Loc.TF("Transfers_Status_WaitingForDeviceKeys", DeviceName)
                : Loc.T(ActivityStatus switch
                {
                    TransferActivityStatus.Delivered => IsReceived && IsContactOffer
                        ? "Transfers_Status_Accepted"
                        : "Transfers_Outcome_Delivered",
                    TransferActivityStatus.Declined => "Transfers_Outcome_Declined",
                    TransferActivityStatus.Withdrawn => "Transfers_Outcome_Withdrawn",
                    TransferActivityStatus.Expired => "Transfers_Outcome_Expired",
                    TransferActivityStatus.Active => "Transfers_Link_Active",
                    TransferActivityStatus.Revoked => "Transfers_Link_Revoked",
                    TransferActivityStatus.Locked => "Transfers_Locked",
                    TransferActivityStatus.Applied => "Transfers_Status_AppliedAutomatically",
                    TransferActivityStatus.Copied => "Transfers_Status_Copied",
                    TransferActivityStatus.Deleted => "Transfers_Status_Deleted",
                    TransferActivityStatus.Failed => "Transfers_Status_Failed",
                    TransferActivityStatus.Unconfirmed => "Transfers_Status_Unconfirmed",
                    TransferActivityStatus.Waiting => IsPendingReceive
                        ? "Transfers_Status_ReceivingFile"
                        : IsContactOffer
                            ? "Transfers_Status_WaitingForAccept"
                            : "Transfers_Status_WaitingForDevice",
                    _ => "Transfers_Status_WaitingForDevice"
                });

            // Last-known rows get the "last known" suffix instead of a countdown and return before
            // the countdown logic.
            if (IsLastKnownOnly && ActivityStatus == TransferActivityStatus.Waiting)
                return label + " · " + Loc.T("Transfers_Status_LastKnown");

            // An unresolved request shows its countdown here. Held status
            // (not expiry time) keeps this off non-request rows; a waiting
            // request whose countdown already reads as expired shows no suffix.
            return (HasExpiryText && (
                       ActivityStatus == TransferActivityStatus.Active
                       || (ActivityStatus == TransferActivityStatus.Waiting
                           && ExpiryText != Loc.T("Transfers_Offers_Expired"))))
                ? label + " · " + ExpiryText
                : label;
        }
    }

    /// <summary>True when the transfer finished successfully (delivered, copied, applied).</summary>
    public bool StatusIsPositive => ActivityStatus is
        TransferActivityStatus.Delivered or
        TransferActivityStatus.Copied or
        TransferActivityStatus.Applied;

    /// <summary>True when work is still in flight with no terminal outcome.</summary>
    public bool StatusIsWaiting => ActivityStatus is
        TransferActivityStatus.Waiting or
        TransferActivityStatus.ConfirmationPending;

    /// <summary>True when the transfer finished but needs a receiver decision or retry.</summary>
    public bool StatusIsAttention => ActivityStatus is
        TransferActivityStatus.Declined or
        TransferActivityStatus.Withdrawn or
        TransferActivityStatus.Expired;

    /// <summary>True when the transfer failed.</summary>
    public bool StatusIsDanger => ActivityStatus is
        TransferActivityStatus.Failed or
        TransferActivityStatus.Unconfirmed;

    /// <summary>True when the item is closed without a failed or positive outcome.</summary>
    public bool StatusIsClosed => ActivityStatus is
        TransferActivityStatus.Deleted or
        TransferActivityStatus.Revoked or
        TransferActivityStatus.Locked;

    /// <summary>True when the badge shows neutral presentation colors.</summary>
    public bool StatusIsNeutral =>
        !StatusIsPositive &&
        !StatusIsWaiting &&
        !StatusIsAttention &&
        !StatusIsDanger &&
        !StatusIsClosed;

    public string? DetailsLocalizationKey { get; set; }
    public bool CanRetryContactClipboardAcknowledgement { get; set; }

    public int DownloadCount { get; set; }
    public int? MaxDownloads { get; set; }

    public string DownloadsText => IsLink
        ? $"⬇ {DownloadCount}{ShareLinkCapText.Suffix(MaxDownloads)}"
        : "";

    public string ClockText
    {
        get
        {
            if (CreatedAtUtc == default)
                return "";

            var localTime = CreatedAtUtc.ToLocalTime();
            var culture = SelectedLanguageCulture();
            // The date comparison uses local dates, against the injected presentation clock when
            // there is one. Same-day rows show only the short time; older rows get a compact
            // month-day prefix.
            if (localTime.Date == (_presentationNow ?? DateTimeOffset.Now).ToLocalTime().Date)
                return localTime.ToString("t", culture);

            return localTime.ToString(CompactMonthDayPattern(culture), culture) + " " + localTime.ToString("t", culture);
        }
    }

    public string TypeBadgeText => $"{DirectionGlyph} {TypeLabel}";

    /// <summary>
    /// Link rows show the raw audience name; other rows get the "from/to device" wording.
    /// </summary>
    private string CounterpartyText => IsLink ? DeviceName : DeviceLabel;
    public bool IsLockedClipboard => ContentKind == TransferContentKind.Clipboard
                                     && ActivityStatus == TransferActivityStatus.Locked;

    /// <summary>
    /// Parts join with " · ", and blank or repeated parts are dropped. TimeAgo appears only for
    /// rows created today or with no creation time. Size is left out for clipboard rows because
    /// their Title already carries it.
    /// </summary>
    public string MetadataText => JoinDisplayParts(
        CounterpartyText,
        CounterpartEmailText,
        ClockText,
        CreatedAtUtc != default && CreatedAtUtc.ToLocalTime().Date != DateTimeOffset.Now.Date ? "" : TimeAgo,
        ContentKind == TransferContentKind.Clipboard ? "" : SizeText,
        DownloadsText);

    private string FullTimestampText => CreatedAtUtc != default
        ? CreatedAtUtc.ToLocalTime().ToString("f", SelectedLanguageCulture())
        : "";

    private static System.Globalization.CultureInfo SelectedLanguageCulture()
    {
        try
        {
            // This throws CultureNotFoundException for a code that is not a known culture, so
            // formatting falls back to the thread culture instead of failing.
            return System.Globalization.CultureInfo.GetCultureInfo(
                Loc.Instance.CurrentCode);
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            return System.Globalization.CultureInfo.CurrentCulture;
        }
    }

    /// <summary>Culture pattern for compact today-relative timestamps.</summary>
    private static string CompactMonthDayPattern(
        System.Globalization.CultureInfo culture)
    {
        // This shortens full month names to abbreviations. For en-US, "MMMM d" becomes "MMM d",
        // which renders as "Mar 5". Patterns without "MMMM" pass through unchanged.
        return culture.DateTimeFormat.MonthDayPattern
            .Replace("MMMM", "MMM", StringComparison.Ordinal);
    }

    // --- Activity detail rows ---------------------------------------------

    public IReadOnlyList<TransferDetailFact> DetailFacts
    {
        get
        {
        // Built fresh on every read. List order is display order, and AddFact drops blank values,
        // so an empty list means no facts at all.
        var facts = new List<TransferDetailFact>();
        AddFact(facts, "Transfers_Col_Time", FullTimestampText);
        // The sending device appears only for rows that arrived from another of the user's
        // devices.
        if (IsFromOtherDevice)
            AddFact(facts, "Transfers_Col_SentFrom", SentFromDeviceName);
        AddFact(facts, "Transfers_Col_Size", SizeText);
        AddFact(facts, "Transfers_Col_File", LocalPath, isSelectable: true);
        if (CanCopyLink)
            AddFact(facts, "Transfers_Type_Link", LinkUrl, isSelectable: true);
        if (HasExpiryText
            && ActivityStatus is not TransferActivityStatus.Waiting and not TransferActivityStatus.Active)
            AddFact(facts, "Send_Expires", ExpiryText);

            return facts;
        }
    }

    private static void AddFact(
        List<TransferDetailFact> facts,
        string labelKey,
        string? value,
        bool isSelectable = false)
    {
        if (!string.IsNullOrWhiteSpace(value))
            facts.Add(new TransferDetailFact(Loc.T(labelKey), value, isSelectable));
    }

    /// <summary>Whether expansion has a verified authority-backed body. A
    /// preview placeholder is activity metadata, never the clipboard type as page
    /// content; batch summaries add only their verified history body.</summary>
    public bool HasDetailContent =>
        DetailFacts.Count > 0 || HasDetailsNote || HasBatchChildren || ClipboardPreview.IsVisible;

    /// <summary>Detail settled with nothing still to show (pending, no fact,
    /// no note, no clipboard preview) — explain the hidden area rather than
    /// leaving a dead empty space.</summary>
    public bool ShowNoDetailsNote => !HasDetailContent;

    public string NoDetailsText => Loc.T("Transfers_Details_NothingElse");

    /// <summary>
    /// A visible clipboard preview replaces the note text entirely. A batch receipt with no child
    /// rows shows its own V2 details instead of DetailsText.
    /// </summary>
    public string DetailsNote
    {
        get
        {
            if (ClipboardPreview.IsVisible)
                return string.Empty;
            if (BatchReceipt is { } batch && !HasBatchChildren)
                return BatchV2Presentation.Details(batch);
            return DetailsText;
        }
    }

    public bool HasDetailsNote => !string.IsNullOrWhiteSpace(DetailsNote);
    // --- Link actions -----------------------------------------------------

    public bool CanCopyLink =>
        ContentKind == TransferContentKind.Link
        && !string.IsNullOrWhiteSpace(LinkUrl)
        && ActivityStatus == TransferActivityStatus.Active;

    public bool CanRevokeLink =>
        ContentKind == TransferContentKind.Link && ActivityStatus == TransferActivityStatus.Active;

    /// <summary>
    /// Copy needs available clipboard content: a contact clipboard once it was
    /// copied or left unconfirmed, an own-history row once it was applied or
    /// left unconfirmed.
    /// </summary>
    public bool CanCopyAgain =>
        IsClipboard
        && (HistorySource?.ContentAvailable ?? false)
        && (HistorySource is ClipboardHistorySource.AcceptedContact
            ? ActivityStatus is TransferActivityStatus.Copied or TransferActivityStatus.Unconfirmed
            : ActivityStatus is TransferActivityStatus.Applied or TransferActivityStatus.Unconfirmed);

    /// <summary>
    /// A contact clipboard is always deletable while available. A regular
    /// own-history row may be deleted only once it is no longer waiting.
    /// </summary>
    public bool CanDeleteClipboard =>
        IsClipboard
        && (HistorySource?.ContentAvailable ?? false)
        && (HistorySource is ClipboardHistorySource.AcceptedContact
            || ActivityStatus != TransferActivityStatus.Waiting);

    public bool CanReveal => IsFile && CanOpen;
    public bool HasMoreActions => CanReveal || CanRevokeLink || CanDeleteClipboard;
    /// <summary>
    /// In compact mode these actions move into the overflow menu. Details stays a direct button
    /// only when there is no menu to hold it.
    /// </summary>
    public bool ShowDirectReveal => CanReveal && !UseCompactActions;
    public bool ShowDirectRevoke => CanRevokeLink && !UseCompactActions;
    public bool ShowDirectDelete => CanDeleteClipboard && !UseCompactActions;
    public bool ShowDirectDetails => !UseCompactActions || !HasMoreActions;
    public bool ShowMoreActions => UseCompactActions && HasMoreActions;
    public string CounterpartEmailText => IsLink ? "" : ContactEmailLine.Inline(CounterpartEmail, DeviceName);
    public bool IsPublicLinkAudience { get; set; }
    public string DeviceLabel
    {
        get
        {
            // A blank device name yields no label, even for account-history rows.
            if (string.IsNullOrWhiteSpace(DeviceName))
                return "";
            if (Direction == TransferDirection.Account)
                return Loc.T("Transfers_AccountHistory");
            var key = IsReceived ? "Transfers_Device_From" : "Transfers_Device_To";
            return Loc.TF(key, DeviceName);
        }
    }

    /// <summary>
    /// Uses the injected presentation clock when set, so all rows refreshed on one tick agree.
    /// </summary>
    public string ExpiryText =>
        ContactOfferPresentation.FormatExpiry(this.ExpiresAtUtc, _presentationNow ?? DateTimeOffset.UtcNow);

    /// <summary>
    /// Countdowns exist only for sent rows that are still waiting or active. ExpiryText is read
    /// last, so it is formatted only when the cheaper checks pass.
    /// </summary>
    public bool HasExpiryText => IsSent
        && ActivityStatus is TransferActivityStatus.Waiting or TransferActivityStatus.Active
        && !string.IsNullOrWhiteSpace(ExpiryText);
    public string? LocalPath { get; set; }
    public bool CanOpen =>
        !IsBatchSummary
        && ContentKind == TransferContentKind.File
        && !string.IsNullOrWhiteSpace(LocalPath);

    public bool LocalFileMissing { get; set; }
    public string LocalFileMissingText => Loc.T("Transfers_SavedCopyMissing");

    public string Status
    {
        get => _status;
        set
        {
            if (string.Equals(_status, value, StringComparison.Ordinal))
                return;
            _status = value;
            // An empty property name tells bindings that every property changed. Nearly all
            // derived state (ActivityStatus, badges, actions, texts) reads Status, so listing them
            // one by one would be fragile. The ordinal comparison means a case-only change still
            // notifies.
            OnPropertyChanged(string.Empty);
        }
    }

    public string DirectionGlyph => Direction == TransferDirection.Account
        ? "↔"
        : IsReceived ? "↓" : "↑";

    public string DirectionText => Loc.T(Direction == TransferDirection.Account
        ? "Transfers_AccountHistory"
        : IsReceived ? "Transfers_Direction_Received" : "Transfers_Direction_Sent");

    public string OutcomeText
    {
        get
        {
            // Received rows never show an outcome. Unknown sent statuses yield empty text, which
            // clears HasOutcome.
            if (IsReceived)
                return "";

            return Status.ToLowerInvariant() switch
            {
                "downloaded" => Loc.T("Transfers_Outcome_Delivered"),
                "declined" => Loc.T("Transfers_Outcome_Declined"),
                "withdrawn" => Loc.T("Transfers_Outcome_Withdrawn"),
                "expired" => Loc.T("Transfers_Outcome_Expired"),
                "pending" => Loc.T("Transfers_Outcome_Waiting"),
                _ => ""
            };
        }
    }

    public bool HasOutcome => !string.IsNullOrEmpty(OutcomeText);

    public bool IsContactOffer => !string.IsNullOrWhiteSpace(CounterpartUserId);
    public bool IsFromOtherDevice { get; set; }

    /// <summary>
    /// Withdrawal needs a pending sent row whose state is current, not last-known.
    /// </summary>
    public bool CanWithdraw =>
        IsSent && !IsLastKnownOnly && string.Equals(Status, "pending", StringComparison.OrdinalIgnoreCase);
    public bool IsLastKnownOnly { get; set; }

    /// <summary>
    /// Set when the receiving device already holds the material but this
    /// copy's history/conversation keys aren't yet stored there, so the
    /// blocker is the key store rather than the device being offline.
    /// </summary>
    public bool ReceiverKeyStoreBlocked { get; set; }

    /// <summary>
    /// Applies only to sent, non-contact, non-pending file rows that are still waiting.
    /// </summary>
    private bool WaitingOnReceiverKeyStore =>
        ReceiverKeyStoreBlocked
        && !IsReceived
        && !IsContactOffer
        && !IsPendingReceive
        && ContentKind == TransferContentKind.File
        && ActivityStatus == TransferActivityStatus.Waiting;

    public bool OutcomeIsTerminalGood =>
        string.Equals(Status, "downloaded", StringComparison.OrdinalIgnoreCase);

    public string DirectionIcon => IsReceived ? "↓ RECV" : "↑ SENT";

    /// <summary>
    /// Keeps the first occurrence of each exact (ordinal) value. For example, ("Laptop", "",
    /// "10:42", "Laptop") gives "Laptop · 10:42".
    /// </summary>
    private static string JoinDisplayParts(params string[] parts)
    {
        var values = new List<string>(parts.Length);
        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part))
                continue;
            if (values.Exists(value => string.Equals(value, part, StringComparison.Ordinal)))
                continue;
            values.Add(part);
        }

        return string.Join(" · ", values);
    }

    /// <summary>
    /// Lazily creates the source on first use. After retirement it hands out an already-cancelled
    /// token, so an action that starts late aborts at once instead of getting a fresh live token.
    /// </summary>
    internal System.Threading.CancellationToken ClipboardHistoryActionToken =>
        _clipboardHistoryActionsRetired
            ? new CancellationToken(true)
            : (_clipboardHistoryActions ??= new CancellationTokenSource()).Token;

    /// <summary>
    /// Idempotent: a second call returns at the first check. The flag is set before cancelling, so
    /// any code that asks for the token during Cancel already gets a cancelled one. Retirement
    /// cascades to every child row.
    /// </summary>
    internal void RetireClipboardHistoryActions()
    {
        if (_clipboardHistoryActionsRetired)
            return;

        _clipboardHistoryActionsRetired = true;
        _clipboardHistoryActions?.Cancel();
        ClipboardPreview.Retire();

        foreach (var child in Children)
            child.RetireClipboardHistoryActions();
    }

    /// <summary>
    /// Called on clock ticks. The old text is captured before _presentationNow moves, and change
    /// events fire only when the rendered text actually differs, so most ticks raise nothing for
    /// most rows.
    /// </summary>
    internal void RefreshTimeDependentPresentation(DateTimeOffset now)
    {
        // Both snapshots must be read before the assignment below; reading them afterwards would
        // compare the new text with itself.
        var previousExpiry = ExpiryText;
        var previousClock = ClockText;
        _presentationNow = now;
        if (!string.Equals(previousExpiry, ExpiryText, StringComparison.Ordinal))
        {
            OnPropertyChanged(nameof(ExpiryText));
            OnPropertyChanged(nameof(HasExpiryText));
            OnPropertyChanged(nameof(ActivityStatusText));
            OnPropertyChanged(nameof(DetailFacts));
        }
        if (!string.Equals(previousClock, ClockText, StringComparison.Ordinal))
        {
            OnPropertyChanged(nameof(ClockText));
            OnPropertyChanged(nameof(MetadataText));
        }
    }

    /// <summary>
    /// Applies the text builder immediately and keeps it so a language change can re-run it. A
    /// later call replaces the earlier builder. Returns this for chaining.
    /// </summary>
    internal TransferViewModel WithLocalizedText(Action<TransferViewModel> apply)
    {
        apply(this);
        _localizeBuiltText = apply;
        return this;
    }

    public void RelocalizeDerivedText()
    {
        if (_localizeBuiltText is { } apply)
        {
            apply(this);
            OnPropertyChanged(nameof(FileName));
            OnPropertyChanged(nameof(BatchStatusText));
        }

        // Children are relocalized before this row raises its own events.
        foreach (var child in Children)
            child.RelocalizeDerivedText();
        if (CreatedAtUtc != default)
            TimeAgo = LauncherHelpers.FormatTimeAgo(CreatedAtUtc);
        // Public-link rows store their audience label in DeviceName, so it is rebuilt in the new
        // language.
        if (IsPublicLinkAudience)
            DeviceName = Loc.T("Main_ShareLinkPublic");

        OnPropertyChanged(nameof(TimeAgo));
        OnPropertyChanged(nameof(DeviceName));
        OnPropertyChanged(nameof(ClipboardFormatLabel));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(TypeLabel));
        OnPropertyChanged(nameof(ActivityStatusText));
        OnPropertyChanged(nameof(TypeBadgeText));
        OnPropertyChanged(nameof(ClockText));
        OnPropertyChanged(nameof(MetadataText));
        OnPropertyChanged(nameof(DetailFacts));
        OnPropertyChanged(nameof(HasDetailContent));
        OnPropertyChanged(nameof(ShowNoDetailsNote));
        OnPropertyChanged(nameof(NoDetailsText));
        // A localization key takes precedence. Encrypted clipboard rows keep their existing
        // DetailsText, since their format label is not rebuilt here.
        if (!string.IsNullOrWhiteSpace(DetailsLocalizationKey))
            DetailsText = Loc.T(DetailsLocalizationKey);
        else if (IsClipboard && !ClipboardEncrypted)
            DetailsText = string.IsNullOrWhiteSpace(SizeText)
                ? ClipboardFormatLabel
                : $"{ClipboardFormatLabel} · {SizeText}";
        OnPropertyChanged(nameof(DetailsText));
        OnPropertyChanged(nameof(DetailsNote));
        OnPropertyChanged(nameof(HasDetailsNote));
        OnPropertyChanged(nameof(DeviceLabel));
        OnPropertyChanged(nameof(ExpiryText));
        OnPropertyChanged(nameof(HasExpiryText));
        OnPropertyChanged(nameof(DirectionText));
        OnPropertyChanged(nameof(OutcomeText));
        OnPropertyChanged(nameof(HasOutcome));
        OnPropertyChanged(nameof(NoteToggleText));
        OnPropertyChanged(nameof(NoteLabel));
        OnPropertyChanged(nameof(LocalFileMissingText));
        // The preview keeps its own localized text and is refreshed last.
        ClipboardPreview.Relocalize();
    }
}
