namespace VellaTor.Core.Transfers;

/// <summary>Why the local admission check before a send could not be completed.</summary>
public enum TransferAdmissionFailure
{
    /// <summary>The account's daily allowance could not be read from the relay.</summary>
    AllowanceUnavailable,

    /// <summary>The relay refused the account session while reading the allowance.</summary>
    SessionRejected,
}
