/*
 * Tracks one open rename dialog and at most one in-flight operation under a single lock. Open and
 * Close bump the dialog generation, so an Operation begun under an earlier dialog fails
 * OwnsDialog. OwnsScope separately checks the account generation and relay URL captured at start.
 * TryBegin needs an open dialog, and Complete frees the slot only for the active operation.
 */
namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Serializes rename dialogs by share folder across all Cross app windows. Only
/// one prompt may exist for a folder id; its generation prevents a closed
/// prompt's late response or failure from becoming current again.
/// </summary>
internal sealed class FolderRenameOperationGate
{
    private readonly object _gate = new();
    private long _dialogGeneration;
    private string? _folderId;
    private Operation? _active;

    public bool IsBusy
    {
        get { lock (_gate) return _active != null; }
    }

    public void Open(string folderId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderId);
        lock (_gate)
        {
            _dialogGeneration++;
            _folderId = folderId;
        }
    }

    public void Close()
    {
        lock (_gate)
        {
            _dialogGeneration++;
            _folderId = null;
        }
    }

    public Operation? TryBegin(long accountGeneration, string serverUrl)
    {
        lock (_gate)
        {
            // Returns null while another operation is active or no dialog is open; Close does not
            // clear _active.
            if (_active != null || _folderId == null)
                return null;
            _active = new Operation(
                _dialogGeneration,
                _folderId,
                accountGeneration,
                NormalizeRelay(serverUrl));
            return _active;
        }
    }

    public bool OwnsDialog(Operation operation)
    {
        lock (_gate)
        {
            // Requires the same instance rather than record equality, plus the dialog generation
            // and folder id captured by TryBegin; reopening the same folder still fails because
            // the generation moved.
            return ReferenceEquals(_active, operation)
                   && _dialogGeneration == operation.DialogGeneration
                   && _folderId == operation.FolderId;
        }
    }

    public bool OwnsScope(Operation operation, long accountGeneration, string serverUrl)
    {
        lock (_gate)
        {
            return ReferenceEquals(_active, operation)
                   && accountGeneration == operation.AccountGeneration
                   && string.Equals(
                       NormalizeRelay(serverUrl), operation.ServerUrl, StringComparison.Ordinal);
        }
    }

    public void Complete(Operation operation)
    {
        lock (_gate)
        {
            if (ReferenceEquals(_active, operation))
                _active = null;
        }
    }

    /// <summary>
    /// Trims whitespace and trailing slashes, so a relay URL with and without a trailing slash
    /// compares equal.
    /// </summary>
    private static string NormalizeRelay(string value) =>
        value.Trim().TrimEnd('/');

    internal sealed record Operation(
        long DialogGeneration,
        string FolderId,
        long AccountGeneration,
        string ServerUrl);
}
