namespace VellaTor.Core.Transfers;

/// <summary>The classes of relay refusal a sender can be shown.</summary>
public enum TransferRefusalKind
{
    /// <summary>The account's daily transfer allowance is used up; it resets at midnight.</summary>
    DailyLimit,

    /// <summary>The relay's buffer or the account's relay quota is full for now.</summary>
    RelayQuota,

    /// <summary>The relay's storage is under pressure.</summary>
    RelayStoragePressure,

    /// <summary>The file is larger than the relay accepts.</summary>
    TooLarge,

    /// <summary>Too many requests in a short time.</summary>
    RateLimited,
}
