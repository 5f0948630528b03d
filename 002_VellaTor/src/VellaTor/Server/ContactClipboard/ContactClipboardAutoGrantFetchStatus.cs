namespace VellaTor.Server.ContactClipboard;

/// <summary>The outcome of a device fetching its pending contact-clipboard auto grant.</summary>
internal enum ContactClipboardAutoGrantFetchStatus
{
    /// <summary>A grant is waiting for this device.</summary>
    Found,
    /// <summary>No grant is waiting.</summary>
    NoContent,
    /// <summary>The device must prove custody of its key before the grant is released.</summary>
    ProofRequired,
    /// <summary>The caller may not fetch grants for this device.</summary>
    Unauthorized
}
