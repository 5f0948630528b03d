namespace VellaTor.Launcher.Cross.Services;

// A transfer operation's binding to the session that started it, so a background phase can check
// that the session that launched it still owns it before it commits anything.
internal readonly record struct TransferOperationContext(
    string RelayBaseUrl,
    string AccountId,
    string DeviceId,
    long AccountGeneration)
{
    /// <summary>
    /// Account and relay compare case-insensitively after trimming, the device id case-sensitively,
    /// and the generation must be equal.
    /// </summary>
    public bool Matches(TransferOperationContext current) =>
        AccountGeneration == current.AccountGeneration
        && string.Equals(
            Normalize(AccountId),
            Normalize(current.AccountId),
            StringComparison.OrdinalIgnoreCase)
        && string.Equals(
            NormalizeRelay(RelayBaseUrl),
            NormalizeRelay(current.RelayBaseUrl),
            StringComparison.OrdinalIgnoreCase)
        && string.Equals(
            Normalize(DeviceId),
            Normalize(current.DeviceId),
            StringComparison.Ordinal);

    /// <summary>
    /// Captures the context a background request is admitted under, with the account lifecycle
    /// epoch it saw; <see cref="Matches"/> judges currency on the four fields as always.
    /// </summary>
    public static TransferOperationContext Capture(
        string relayBaseUrl,
        string accountId,
        string deviceId,
        long accountGeneration,
        long lifecycleEpoch) =>
        new(relayBaseUrl, accountId, deviceId, accountGeneration) { LifecycleEpoch = lifecycleEpoch };

    /// <summary>
    /// The QA fault injection armed for this process when it was captured (none outside an
    /// isolated QA run).
    /// </summary>
    public static TransferFaultInjection CaptureFaultInjection() => TransferFaultInjection.Capture();

    /// <summary>The account lifecycle epoch seen at capture; 0 when the capture did not record one.</summary>
    public long LifecycleEpoch { get; init; }

    /// <summary>This device's name when the context was captured, for labels; null when unknown.</summary>
    public string? DeviceName { get; init; }

    /// <summary>
    /// The transport client and session state version the context was captured under: a poll
    /// that ran on the same client and version ran on the session that is still current.
    /// </summary>
    public object? GatewayClient { get; init; }
    public long SessionStateVersion { get; init; }

    /// <summary>The relay's host (its authority), or the relay base itself when it is not a URL.</summary>
    public string Host =>
        Uri.TryCreate(OwnerRelay, UriKind.Absolute, out var uri) ? uri.Authority : OwnerRelay ?? string.Empty;

    /// <summary>
    /// The relay deployment the account's stored proofs are keyed by: the normalized relay base,
    /// or null without one.
    /// </summary>
    public string? StackId => OwnerRelay;

    /// <summary>
    /// Who the transport speaks as: relay, account and device together, so a cached answer is only
    /// reused by the same identity on the same relay.
    /// </summary>
    public string TransportIdentity =>
        (OwnerRelay ?? string.Empty).ToUpperInvariant() + "|" + (OwnerAccountId ?? string.Empty) + "|" + (Normalize(DeviceId) ?? string.Empty);

    /// <summary>File operations are fenced by the account generation they were started under.</summary>
    public long FileOperationGeneration => AccountGeneration;

    /// <summary>
    /// Equality stays on the four fields that say whose operation this is; what a capture adds
    /// (epoch, names, transport) does not make two captures of one session different.
    /// </summary>
    public bool Equals(TransferOperationContext other) =>
        string.Equals(RelayBaseUrl, other.RelayBaseUrl, StringComparison.Ordinal)
        && string.Equals(AccountId, other.AccountId, StringComparison.Ordinal)
        && string.Equals(DeviceId, other.DeviceId, StringComparison.Ordinal)
        && AccountGeneration == other.AccountGeneration;

    public override int GetHashCode() =>
        HashCode.Combine(RelayBaseUrl, AccountId, DeviceId, AccountGeneration);

    public string? OwnerAccountId => Normalize(AccountId);
    public string? OwnerRelay => NormalizeRelay(RelayBaseUrl);

    // A record is owned only when its account, relay and device are all present and match this
    // context and it carries a non-negative generation. The two-argument overload never proves
    // ownership.
    public bool Owns(
        string? recordOwnerAccountId,
        string? recordRelay,
        string? recordDeviceId,
        long? recordGeneration)
    {
        var owner = Normalize(recordOwnerAccountId);
        var relay = NormalizeRelay(recordRelay);
        var device = Normalize(recordDeviceId);
        // A blank field on either the record or this context denies ownership, as does a missing
        // or negative generation.
        if (owner == null || OwnerAccountId == null
            || relay == null || OwnerRelay == null
            || device == null || Normalize(DeviceId) == null
            || recordGeneration is null or < 0)
        {
            return false;
        }
        if (!string.Equals(
            owner,
            OwnerAccountId,
            StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return string.Equals(
                relay,
                OwnerRelay,
                StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                device,
                Normalize(DeviceId),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Also requires the record's generation to equal this context's, rather than any non-negative
    /// one.
    /// </summary>
    public bool OwnsExact(
        string? recordOwnerAccountId,
        string? recordRelay,
        string? recordDeviceId,
        long? recordGeneration) =>
        Owns(
            recordOwnerAccountId,
            recordRelay,
            recordDeviceId,
            recordGeneration)
        && recordGeneration == AccountGeneration;

    public bool Owns(
        string? recordOwnerAccountId,
        string? recordRelay) => false;

    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    private static string? NormalizeRelay(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim().TrimEnd('/');
}
