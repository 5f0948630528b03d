using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One collection of files sent one transfer a file to a single target: which files are sent,
/// which the receiving device has taken (from delivery receipts), the file in flight and the
/// last send outcome. Every file keeps one client transfer id for the collection's lifetime, so
/// a resumed send of the same file is recognised by the relay as the same transfer.
/// </summary>
internal sealed class SingleTransferCollection
{
    private readonly object _gate = new();
    private readonly Item[] _items;
    private string? _currentFileName;
    private FileSendOutcome? _lastOutcome;

    public SingleTransferCollection(IReadOnlyList<string> files, string target, string? note)
    {
        ArgumentNullException.ThrowIfNull(files);
        Target = target ?? string.Empty;
        NoteText = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        CollectionId = Guid.NewGuid().ToString("N");
        _items = files
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => new Item(path, Path.GetFileName(path), Guid.NewGuid().ToString("N")))
            .ToArray();
    }

    public string CollectionId { get; }

    /// <summary>The receiving device id the files go to.</summary>
    public string Target { get; }

    public string? NoteText { get; }

    public int Count => _items.Length;

    public int SentCount { get { lock (_gate) return _items.Count(item => item.TransferId is not null); } }

    public int DeliveredCount
    {
        get { lock (_gate) return _items.Count(item => IsDelivered(item.Delivery)); }
    }

    /// <summary>Every file has been sent (delivery may still be outstanding).</summary>
    public bool Complete => Count > 0 && SentCount == Count;

    /// <summary>The file being sent, or the one whose send failed last; null between files.</summary>
    public string? CurrentFileName { get { lock (_gate) return _currentFileName; } }

    public FileSendOutcome? LastOutcome { get { lock (_gate) return _lastOutcome; } }

    /// <summary>The first sent file the receiver will not get (expired, declined or withdrawn).</summary>
    public string? UndeliveredFile
    {
        get
        {
            lock (_gate)
                return _items.FirstOrDefault(item => IsUndelivered(item.Delivery))?.FileName;
        }
    }

    /// <summary>Transfer ids sent whose delivery is not settled yet.</summary>
    public IReadOnlyList<string> PendingReceiptIds
    {
        get
        {
            lock (_gate)
            {
                return _items
                    .Where(item => item.TransferId is not null
                                   && !IsDelivered(item.Delivery)
                                   && !IsUndelivered(item.Delivery))
                    .Select(item => item.TransferId!)
                    .ToArray();
            }
        }
    }

    /// <summary>Applies a sent-history answer to every file still waiting for its receipt.</summary>
    public void ApplyReceipts(string json)
    {
        lock (_gate)
        {
            foreach (var item in _items)
            {
                if (item.TransferId is null) continue;
                var status = ManualTransferDeliveryReceipt.FromSentHistory(json, item.TransferId);
                // Unknown (missing from this answer or malformed) never overwrites what is known.
                if (status != ManualTransferDeliveryStatus.Unknown) item.Delivery = status;
            }
        }
    }

    /// <summary>The next file not yet sent, as the request to send it; null when all are sent.</summary>
    internal FileSendRequest? NextRequest()
    {
        lock (_gate)
        {
            var item = _items.FirstOrDefault(candidate => candidate.TransferId is null);
            if (item is null)
            {
                _currentFileName = null;
                return null;
            }
            _currentFileName = item.FileName;
            return new FileSendRequest(
                item.FilePath,
                item.FileName,
                ManualSendTarget.Device(Target, string.Empty),
                item.ClientTransferId,
                NoteText);
        }
    }

    /// <summary>
    /// Records one file's outcome. A success marks it sent under the relay's transfer id (the
    /// client transfer id when the answer carries none); a failure leaves it to send again.
    /// </summary>
    internal void Record(FileSendRequest request, FileSendOutcome outcome)
    {
        lock (_gate)
        {
            _lastOutcome = outcome;
            var item = _items.FirstOrDefault(candidate => string.Equals(
                candidate.ClientTransferId, request.ClientTransferId, StringComparison.Ordinal));
            if (item is null || !outcome.Ok) return;
            item.TransferId = ManualTransferDeliveryReceipt.TryGetTransferId(outcome.SuccessJson)
                              ?? item.ClientTransferId;
            item.Delivery = ManualTransferDeliveryStatus.Pending;
            _currentFileName = null;
        }
    }

    private static bool IsDelivered(ManualTransferDeliveryStatus status)
        => status is ManualTransferDeliveryStatus.Delivered
            or ManualTransferDeliveryStatus.Decrypted
            or ManualTransferDeliveryStatus.Received
            or ManualTransferDeliveryStatus.ReceivedByPreviousDevice
            or ManualTransferDeliveryStatus.Saved;

    private static bool IsUndelivered(ManualTransferDeliveryStatus status)
        => status is ManualTransferDeliveryStatus.Expired
            or ManualTransferDeliveryStatus.Declined
            or ManualTransferDeliveryStatus.Withdrawn;

    private sealed class Item(string filePath, string fileName, string clientTransferId)
    {
        public string FilePath { get; } = filePath;
        public string FileName { get; } = fileName;
        public string ClientTransferId { get; } = clientTransferId;
        public string? TransferId { get; set; }
        public ManualTransferDeliveryStatus Delivery { get; set; }
    }
}
