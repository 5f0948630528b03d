namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Point-in-time totals over live send leases: sealed envelopes kept for a retry, envelopes of
/// sends in progress, and capacity reserved for envelopes still being sealed.
/// </summary>
internal readonly record struct ContactClipboardSendMemorySnapshot(
    int RetainedOffers,
    long RetainedCiphertextBytes,
    int InFlightOffers,
    long InFlightCiphertextBytes,
    int ReservedOffers,
    long ReservedBytes);
