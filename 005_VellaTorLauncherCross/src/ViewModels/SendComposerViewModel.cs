/*
 * Holds one Send draft and at most one foreground Send operation, and decides whether the draft
 * may change. Draft mutators go through EnsureEditable and throw while an operation runs.
 * BeginSubmit turns the draft into a snapshot marked as uploading. ApplyObservation advances it
 * through SendOperationReducer and clears the draft on the listed end statuses.
 * ClearCompletedOperation or ReleaseForeground detach it, and each step re-raises CanSubmit and
 * CanEdit so bound controls update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.ViewModels;

public sealed class SendComposerViewModel : ObservableObject
{
    private readonly SendDraftState _draft = new();
    private SendResultState? _activeOperation;

    public SendDraftState Draft => _draft;
    public SendResultState? ActiveOperation
    {
        get => _activeOperation;
        private set => SetProperty(ref _activeOperation, value);
    }
    public bool CanSubmit => CanEdit && _draft.CanSubmit;
    /// <summary>
    /// Editing is allowed with no operation or once it reports IsTerminal; while one runs, the
    /// other mutators throw but SetNote just ignores the call.
    /// </summary>
    public bool CanEdit => _activeOperation is null || _activeOperation.IsTerminal;

    public void SetFile(SendFileIdentity file) { EnsureEditable(); _draft.SetFile(file); NotifyDraftChanged(); }
    public void SetFileDraft(SendFileDraft file) { EnsureEditable(); _draft.SetFileDraft(file); NotifyDraftChanged(); }
    public void SetFiles(IEnumerable<SendFileDraftItem> files, bool append = false)
    { EnsureEditable(); _draft.SetFiles(files, append); NotifyDraftChanged(); }
    public void FinalizeFiles(IReadOnlyList<SendFileIdentity> files)
    { EnsureEditable(); _draft.FinalizeFiles(files); NotifyDraftChanged(); }
    /// <summary>
    /// Skips EnsureEditable, so it drops even a running operation from view; nothing here cancels
    /// that operation.
    /// </summary>
    public void ResetForOwnerChange()
    { ActiveOperation = null; _draft.Clear(); NotifyDraftChanged(); }

    public SendResultState? ReleaseForeground(string operationId, bool keepDraft = false)
    {
        // Only the operation with a matching ClientOperationId is released; a mismatch or no
        // operation returns null and leaves the draft alone. keepDraft keeps the composed content
        // after detaching.
        if (_activeOperation?.Snapshot.ClientOperationId != operationId) return null;
        var released = _activeOperation;
        ActiveOperation = null;
        if (!keepDraft) _draft.Clear();
        NotifyDraftChanged();
        return released;
    }
    public void SelectMode(SendContentMode mode) { EnsureEditable(); _draft.SelectMode(mode); NotifyDraftChanged(); }
    public void ClearContent() { EnsureEditable(); _draft.ClearContent(); NotifyDraftChanged(); }
    public void ClearDestination() { EnsureEditable(); _draft.ClearDestination(); NotifyDraftChanged(); }
    public void SetNote(string? noteText) { if (!CanEdit) return; _draft.SetNote(noteText); NotifyDraftChanged(); }
    public void SetClipboard(SendClipboardIdentity clipboard) { EnsureEditable(); _draft.SetClipboard(clipboard); NotifyDraftChanged(); }
    public void SetDestination(SendDestination destination) { EnsureEditable(); _draft.SetDestination(destination); NotifyDraftChanged(); }
    public void ClearDraft() { EnsureEditable(); _draft.Clear(); NotifyDraftChanged(); }

    public SendOperationSnapshot BeginSubmit(
        string userId, string deviceId, long sessionGeneration, string? clientOperationId = null,
        SendShareLinkLookupRoute? shareLinkRoute = null)
    {
        // CanSubmit needs both CanEdit and a submittable draft, so submitting again during an
        // upload throws here.
        if (!CanSubmit) throw new InvalidOperationException("The Send draft cannot be submitted.");
        // Without a caller id, a new GUID in 32-digit hex ("N", no hyphens) identifies the
        // operation.
        var snapshot = SendOperationSnapshot.Create(
            clientOperationId ?? Guid.NewGuid().ToString("N"),
            new SendOperationPrincipal(userId, deviceId, sessionGeneration),
            _draft.BuildOperation(), shareLinkRoute: shareLinkRoute);
        ActiveOperation = SendResultState.Uploading(snapshot);
        OnPropertyChanged(nameof(CanSubmit)); OnPropertyChanged(nameof(CanEdit));
        return snapshot;
    }

    public SendResultState ApplyObservation(SendObservation observation)
    {
        if (_activeOperation is null) throw new InvalidOperationException("No Send operation is active.");
        ActiveOperation = SendOperationReducer.Reduce(_activeOperation, observation);
        // These statuses empty the draft for the next send; the operation itself stays in
        // ActiveOperation until cleared or released.
        if (ActiveOperation.Status is SendResultStatus.Completed or SendResultStatus.Failed
            or SendResultStatus.AuthenticationRequired or SendResultStatus.PairingRequired
            or SendResultStatus.ConflictPending or SendResultStatus.TransferHistoryAccepted
            or SendResultStatus.Cancelled) _draft.Clear();
        OnPropertyChanged(nameof(CanSubmit)); OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(Draft));
        return ActiveOperation;
    }

    public void ClearCompletedOperation()
    {
        // A null operation passes, so clearing twice does nothing; only a non-terminal one throws.
        if (_activeOperation is not null && !_activeOperation.IsTerminal)
            throw new InvalidOperationException("Only a terminal operation can be cleared.");
        ActiveOperation = null;
        OnPropertyChanged(nameof(CanSubmit)); OnPropertyChanged(nameof(CanEdit));
    }

    private void EnsureEditable()
    { if (!CanEdit) throw new InvalidOperationException("An operation is already in progress."); }

    private void NotifyDraftChanged()
    { OnPropertyChanged(nameof(CanSubmit)); OnPropertyChanged(nameof(CanEdit)); OnPropertyChanged(nameof(Draft)); }
}
