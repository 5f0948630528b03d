namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Incoming encrypted transfers (a transfer id, or one slot of a contact batch) that this device
/// could not open or verify and holds out of publication, each with the bounded refusal code it was
/// held on, per signed-in owner and device. A held item is shown as stuck instead of failing the
/// whole receive, so the other transfers still arrive; it is published again only after it is
/// released. Kept for the process; one instance lives on the main window.
/// </summary>
internal sealed class ManualTransferQuarantine
{
    private readonly object _gate = new();
    private readonly Dictionary<(string Owner, string Device, Guid TransferId, int Slot), string> _held = new();

    /// <summary>
    /// Holds the transfer (or its <paramref name="slot"/>; null for the whole transfer) on
    /// <paramref name="code"/>. True when it was not held yet, so the caller reports it once.
    /// </summary>
    public bool Hold(string owner, string device, Guid transferId, int? slot, string code)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        var key = Key(owner, device, transferId, slot);
        lock (_gate)
        {
            var added = !_held.ContainsKey(key);
            _held[key] = code;
            return added;
        }
    }

    /// <summary>True while the transfer itself, or the given slot of it, is held.</summary>
    public bool IsHeld(string owner, string device, Guid transferId, int? slot = null)
    {
        lock (_gate)
            return _held.ContainsKey(Key(owner, device, transferId, null)) ||
                   slot is not null && _held.ContainsKey(Key(owner, device, transferId, slot));
    }

    /// <summary>The code the transfer or slot is held on, or null when it is not held.</summary>
    public string? HeldCode(string owner, string device, Guid transferId, int? slot = null)
    {
        lock (_gate)
            return _held.TryGetValue(Key(owner, device, transferId, slot), out var code) ? code : null;
    }

    /// <summary>Releases the transfer and every slot of it held for this owner and device.</summary>
    public int Release(string owner, string device, Guid transferId)
    {
        var normalizedOwner = Normalize(owner);
        var normalizedDevice = Normalize(device);
        lock (_gate)
            return _held.Keys
                .Where(key => key.Owner == normalizedOwner && key.Device == normalizedDevice && key.TransferId == transferId)
                .ToList()
                .Count(key => _held.Remove(key));
    }

    /// <summary>Forgets everything held, as at sign-out or account teardown.</summary>
    public void Clear()
    {
        lock (_gate) _held.Clear();
    }

    private static (string, string, Guid, int) Key(string owner, string device, Guid transferId, int? slot)
    {
        if (transferId == Guid.Empty) throw new ArgumentException("A transfer id is required.", nameof(transferId));
        if (slot is < 0) throw new ArgumentOutOfRangeException(nameof(slot));
        return (Normalize(owner), Normalize(device), transferId, slot ?? -1);
    }

    private static string Normalize(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return value.Trim().ToUpperInvariant();
    }
}
