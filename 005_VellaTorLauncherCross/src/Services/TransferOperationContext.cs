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
