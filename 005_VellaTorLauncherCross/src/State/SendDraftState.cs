/*
 * Holds a user's in-progress send selection (file sources or clipboard content, a destination and
 * note text) and turns it into a typed SendOperation once it is complete. SendDraftState owns one
 * SendFileCollectionDraft, which deduplicates sources, counts revisions and records which revision
 * the destination was confirmed for. Callers select content and a destination, then bind content
 * hashes through FinalizeFile or FinalizeFiles, and only then call BuildOperation. MarkUnavailable
 * and MarkRestored flag files that went away and later swap in revalidated replacements while
 * keeping item order.
 */
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.State;

/// <summary>Outbound content currently dragged or selected by the user only.</summary>
public sealed record SendFileDraft(string SourcePath, string FileName, long SizeBytes);

/// <summary>Contains ordered outbound sources and recipient selection. It never stages content until submission.</summary>
public sealed class SendDraftState
{
    public SendContentMode Mode { get; private set; } = SendContentMode.File;

    /// <summary>Temporary compatibility projection for the single-file UI slice.</summary>
    public SendFileDraft? FileDraft { get; private set; }

    /// <summary>
    /// Hashed identity of a single file; null until SetFile, FinalizeFile, or FinalizeFiles with
    /// exactly one entry.
    /// </summary>
    public SendFileIdentity? File { get; private set; }
    public SendFileCollectionDraft Files { get; } = new();
    public SendClipboardIdentity? Clipboard { get; private set; }
    public SendDestination? Destination { get; private set; }
    public string NoteText { get; private set; } = string.Empty;
    /// <summary>
    /// Validated again on every read from the raw text, which lets SetNote store unfinished input.
    /// </summary>
    public TransferNoteResult Note => TransferNoteText.Validate(NoteText);
    public bool SupportsNote => Mode == SendContentMode.File;
    public bool HasContent => Files.Items.Count > 0 || FileDraft is not null || Clipboard is not null;
    /// <summary>
    /// With two or more files, the destination must have been confirmed at the current collection
    /// revision and must not be a share link. Appending a second file through SetFiles bumps the
    /// revision and nulls Destination, so this stays false until SetDestination runs again.
    /// </summary>
    public bool CanSubmit => HasContent && Destination is not null && Note.CanSubmit
                             && (Files.Items.Count == 0 || Files.IsValid)
                             && (Files.Items.Count < 2
                                 || (Files.DestinationConfirmed && Destination is not SendDestination.ShareLink));

    public void SetFile(SendFileIdentity file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // Switches mode inline instead of calling SelectMode, so NoteText is kept and only
        // clipboard content and the destination are dropped.
        if (Mode != SendContentMode.File) { Mode = SendContentMode.File; Clipboard = null; Destination = null; }
        // Replace bumps the revision and clears confirmation; the source path also serves as
        // SourceIdentity.
        Files.Replace([new(file.SourcePath, file.FileName, file.SizeBytes, file.SourcePath, ContentHash: file.ContentHash)]);
        // Re-confirms so a destination picked earlier stays confirmed for the new revision.
        if (Destination is not null) Files.ConfirmDestination();
        FileDraft = new(file.SourcePath, file.FileName, file.SizeBytes);
        File = file;
    }

    /// <summary>Selects one staged file without fabricating a content hash. Submission must call FinalizeFile first.</summary>
    public void SetFileDraft(SendFileDraft file)
    {
        ArgumentNullException.ThrowIfNull(file);
        SelectMode(SendContentMode.File);
        Files.Replace([new(file.SourcePath, file.FileName, file.SizeBytes, file.SourcePath)]);
        if (Destination is not null) Files.ConfirmDestination();
        FileDraft = file;
        // No hash exists yet, so BuildOperation refuses a single-file send until FinalizeFile
        // supplies one.
        File = null;
    }

    /// <summary>Stages ordered sources. Duplicate file path and visible identity collapse in a deterministic order.</summary>
    public void SetFiles(IEnumerable<SendFileDraftItem> files, bool append = false)
    {
        SelectMode(SendContentMode.File);
        if (append) Files.Add(files); else Files.Replace(files);
        // One item keeps a chosen destination and re-confirms it; several items drop it. With zero
        // items the destination stays but is left unconfirmed.
        if (Files.Items.Count == 1 && Destination is not null) Files.ConfirmDestination();
        else if (Files.Items.Count > 1) Destination = null;
        File = null;
        var first = Files.Items.FirstOrDefault();
        // Mirrors the first item after deduplication, or null when the collection is empty.
        FileDraft = first is null ? null : new(first.SourcePath, first.FileName, first.SizeBytes);
    }

    public void FinalizeFiles(IReadOnlyList<SendFileIdentity> files)
    {
        // Throws unless the identities match the staged items by count, order, path and size.
        Files.Finalize(files);
        // Only a one-item list sets File, which the single-file branch of BuildOperation needs.
        File = files.Count == 1 ? files[0] : null;
    }

    public void FinalizeFile(string contentHash)
    {
        if (FileDraft is null) throw new InvalidOperationException("No file draft is selected.");
        // Finalize then checks this one identity against the staged items, so it throws if Files
        // holds any count other than one.
        File = new SendFileIdentity(FileDraft.SourcePath, FileDraft.FileName, FileDraft.SizeBytes, contentHash);
        Files.Finalize([File]);
    }

    /// <summary>Records user-authored note text without validating length before the user finishes typing.</summary>
    public void SetNote(string? noteText) => NoteText = noteText ?? string.Empty;

    public void SetClipboard(SendClipboardIdentity clipboard)
    {
        ArgumentNullException.ThrowIfNull(clipboard);
        if (Mode != SendContentMode.Clipboard)
        { Mode = SendContentMode.Clipboard; Files.Clear(); FileDraft = null; File = null; Destination = null; NoteText = string.Empty; }
        Clipboard = clipboard;
    }

    public void SetDestination(SendDestination destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        // Checked before storing, so a rejected destination leaves the previous one and its
        // confirmation unchanged.
        if (destination is SendDestination.ShareLink && Mode != SendContentMode.File)
            throw new InvalidOperationException("Clipboard cannot be sent to a share link.");
        if (destination is SendDestination.ShareLink && Files.Items.Count > 1)
            throw new InvalidOperationException("Share links require one file.");
        Destination = destination;
        // Confirmation is tied to the current revision; any later Change invalidates it.
        Files.ConfirmDestination();
    }

    /// <summary>Returns a complete typed operation, or throws when the draft no longer names valid content and a recipient.</summary>
    public SendOperation BuildOperation()
    {
        if (!CanSubmit) throw new InvalidOperationException("The draft is not ready to submit.");
        if (Mode == SendContentMode.File && Files.Items.Count > 1)
        {
            // Identity() throws for any item without a hash, so every item must be finalized
            // first.
            var sources = Files.Items.Select(item => item.Identity()).ToArray();
            return Destination switch
            {
                SendDestination.OwnDevice device => new SendOperation.FilesToOwnDevice(sources, device, Note.Text),
                SendDestination.Contact contact => new SendOperation.FilesToContact(sources, contact, Note.Text),
                _ => throw new InvalidOperationException("A collection requires one own device or contact."),
            };
        }
        // A single file must come from SetFile or a finalize call; a bare draft from SetFileDraft
        // or SetFiles stops here.
        if (Mode == SendContentMode.File && File is null)
            throw new InvalidOperationException("The selected file has not been finalized for submission.");
        var text = Note.Text;
        // Clipboard operations take no note text; any other combination, such as a clipboard with
        // a share link, falls to the throwing arm.
        return (Mode, File, Clipboard, Destination) switch
        {
            (SendContentMode.File, { } source, _, SendDestination.OwnDevice device) =>
                new SendOperation.FileToOwnDevice(source, device, text),
            (SendContentMode.File, { } source, _, SendDestination.Contact contact) =>
                new SendOperation.FileToContact(source, contact, text),
            (SendContentMode.File, { } source, _, SendDestination.ShareLink link) =>
                new SendOperation.FileToLink(source, link, text),
            (SendContentMode.Clipboard, _, { } clipboard, SendDestination.OwnDevice device) =>
                new SendOperation.ClipboardToOwnDevice(clipboard, device),
            (SendContentMode.Clipboard, _, { } clipboard, SendDestination.Contact contact) =>
                new SendOperation.ClipboardToContact(clipboard, contact),
            _ => throw new InvalidOperationException("The draft contains an invalid content/destination combination.")
        };
    }
    /// <summary>
    /// Keeps Mode, Destination and the note, but Files.Clear still invalidates the destination
    /// confirmation.
    /// </summary>
    public void ClearContent() { Files.Clear(); FileDraft = null; File = null; Clipboard = null; }
    public void ClearDestination() { Destination = null; Files.ClearDestinationConfirmation(); }

    public void Clear()
    {
        Mode = SendContentMode.File;
        Files.Clear();
        FileDraft = null;
        File = null;
        Clipboard = null;
        Destination = null;
        NoteText = string.Empty;
    }

    public void SelectMode(SendContentMode mode)
    {
        // Returning early on the same mode keeps current content when a mode is selected again.
        if (Mode == mode) return;
        Mode = mode;
        Files.Clear();
        FileDraft = null;
        File = null;
        Clipboard = null;
        Destination = null;
        NoteText = string.Empty;
    }
}

/// <summary>A side-effect-free outbound source proposed by drag/drop or file-open. SourceStamp is local display metadata only.</summary>
public sealed record SendFileDraftItem(
    string SourcePath,
    string FileName,
    long SizeBytes,
    string SourceIdentity,
    string? ErrorCode = null,
    string? ContentHash = null,
    long SourceStamp = 0,
    string? ErrorDetail = null)
{
    public bool IsValid => ErrorCode is null;
    /// <summary>
    /// Throws when ContentHash is null, which happens until Finalize or MarkRestored sets it.
    /// </summary>
    public VellaTor.Core.Transfers.SendFileIdentity Identity() =>
        new(SourcePath, FileName, SizeBytes, ContentHash ?? throw new InvalidOperationException("The source has not been fingerprinted."));
}

/// <summary>Ordered, path-canonical outbound draft. Validation NEVER touches an untrusted path.</summary>
public sealed class SendFileCollectionDraft
{
    /// <summary>
    /// Always replaced with a new read-only array rather than changed in place.
    /// </summary>
    private IReadOnlyList<SendFileDraftItem> _items = Array.Empty<SendFileDraftItem>();
    public IReadOnlyList<SendFileDraftItem> Items => _items;
    /// <summary>
    /// Incremented by every Change even when the items are unchanged; MarkRestored increments it
    /// only when deduplication shrinks the list.
    /// </summary>
    public long Revision { get; private set; }
    public long? DestinationConfirmedForDraftRevision { get; private set; }
    public int DuplicateCount { get; private set; }
    /// <summary>
    /// checked arithmetic throws OverflowException rather than wrapping when the sizes sum past
    /// long.MaxValue.
    /// </summary>
    public long PlaintextTotal => _items.Aggregate(0L, (total, item) => checked(total + item.SizeBytes));
    /// <summary>
    /// Valid only with 1 to 100 items, each without an error code.
    /// </summary>
    public bool IsValid => _items.Count is >= 1 and <= 100 && _items.All(item => item.IsValid);
    /// <summary>
    /// A null confirmation never equals Revision, so this is false after any Change or
    /// ClearDestinationConfirmation.
    /// </summary>
    public bool DestinationConfirmed => DestinationConfirmedForDraftRevision == Revision;

    public void Replace(IEnumerable<SendFileDraftItem> items) => Change(items);
    public void Add(IEnumerable<SendFileDraftItem> items) => Change(_items.Concat(items));
    /// <summary>
    /// An index that is out of range removes nothing but still bumps the revision and clears
    /// confirmation.
    /// </summary>
    public void RemoveAt(int index) => Change(_items.Where((_, position) => position != index));
    public void Clear() => Change([]);
    public void ConfirmDestination() => DestinationConfirmedForDraftRevision = Revision;
    public void ClearDestinationConfirmation() => DestinationConfirmedForDraftRevision = null;

    /// <summary>Represents a revoked/removed local file as a visible invalid item instead of silently removing it.</summary>
    public int MarkUnavailable(Func<string, (string Code, string Detail)?> cause)
    {
        var marked = 0;
        // Does not bump Revision or clear confirmation; already invalid items are skipped, so
        // cause is not called for them and their earlier error stays.
        _items = Array.AsReadOnly(_items.Select(item =>
        {
            var result = item.IsValid ? cause(item.SourcePath) : null;
            if (result is null) return item;
            marked++;
            return item with { ErrorCode = result.Value.Code, ErrorDetail = result.Value.Detail };
        }).ToArray());
        // Returns how many items were newly marked; zero means nothing changed.
        return marked;
    }

    /// <summary>Invalid paths that a native picker may try to restore. Validated signatures are never promoted from them.</summary>
    public IReadOnlyList<SendFileDraftItem> RestorableItems =>
        _items.Where(item => item.ErrorCode is "Send_Reject_Missing" or "Send_Reject_Unreadable").ToArray();

    /// <summary>Promotes a fresh, signature-validated replacement for Missing or Unreadable; preserves order and membership.</summary>
    public int MarkRestored(IReadOnlyList<SendFileDraftItem> revalidated)
    {
        var fresh = new Dictionary<string, SendFileDraftItem>(StringComparer.Ordinal);
        // The first valid entry per path wins; invalid entries are ignored.
        foreach (var item in revalidated) if (item.IsValid) fresh.TryAdd(item.SourcePath, item);
        var restored = 0;
        var next = _items.Select(item =>
        {
            // Only Missing or Unreadable items with a valid fresh entry of the same size are
            // replaced; all others pass through as they are.
            if (item.ErrorCode is not ("Send_Reject_Missing" or "Send_Reject_Unreadable")
                || !fresh.TryGetValue(item.SourcePath, out var repaired) || repaired.SizeBytes != item.SizeBytes)
                return item;
            restored++;
            // A same-size replacement is a changed authorization; confirmation is reusable only for an identical source.
            if (repaired.SourceIdentity != item.SourceIdentity || repaired.SourceStamp != item.SourceStamp)
                DestinationConfirmedForDraftRevision = null;
            // Keeps the file name the user already saw, taking every other field from the fresh
            // entry.
            return repaired with { FileName = item.FileName };
        }).ToList();
        if (restored > 0)
        {
            // A repaired item can now match another entry by identity or path; the earlier entry
            // keeps its slot, and a later valid match replaces it only if the earlier one is
            // invalid, otherwise the later one is dropped.
            var deduplicated = new List<SendFileDraftItem>(next.Count);
            foreach (var item in next)
            {
                var index = deduplicated.FindIndex(old => old.SourceIdentity == item.SourceIdentity
                    || (!string.IsNullOrEmpty(item.SourcePath) && old.SourcePath == item.SourcePath));
                if (index >= 0) { if (!deduplicated[index].IsValid && item.IsValid) deduplicated[index] = item; }
                else deduplicated.Add(item);
            }
            // The revision moves only when deduplication removed items, which also makes
            // DestinationConfirmed false.
            if (deduplicated.Count != _items.Count) Revision++;
            _items = Array.AsReadOnly(deduplicated.ToArray());
        }
        return restored;
    }

    /// <summary>Binds hashes to the exact staged set and enforces non-stale duplicate-consistency.</summary>
    public void Finalize(IReadOnlyList<SendFileIdentity> files)
    {
        if (files.Count != _items.Count) throw new InvalidOperationException("Collection membership changed.");
        for (var i = 0; i < files.Count; i++)
            if (files[i].SourcePath != _items[i].SourcePath || files[i].SizeBytes != _items[i].SizeBytes)
                throw new InvalidOperationException("Collection source changed.");
        // Hashes are assigned by position, which the checks above make safe to line up.
        _items = Array.AsReadOnly(_items.Select((item, index) => item with { ContentHash = files[index].ContentHash }).ToArray());
    }

    private void Change(IEnumerable<SendFileDraftItem> items)
    {
        var next = new List<SendFileDraftItem>();
        // Counts only duplicates from this call; earlier calls do not add to it.
        DuplicateCount = 0;
        foreach (var item in items)
        {
            // Items match by SourceIdentity, or by SourcePath when that path is non-empty.
            var index = next.FindIndex(old => old.SourceIdentity == item.SourceIdentity
                || (!string.IsNullOrEmpty(item.SourcePath) && old.SourcePath == item.SourcePath));
            if (index >= 0)
            {
                // A valid item replaces an invalid earlier match in place; for example, invalid A
                // then valid A yields one valid A with DuplicateCount 0, while valid A then valid
                // A yields one A with DuplicateCount 1.
                if (!next[index].IsValid && item.IsValid) next[index] = item;
                else DuplicateCount++;
            }
            else next.Add(item);
        }
        _items = Array.AsReadOnly(next.ToArray());
        Revision++;
        // Every membership change voids destination confirmation, so callers must confirm again
        // afterwards.
        DestinationConfirmedForDraftRevision = null;
    }
}
