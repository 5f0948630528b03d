namespace VellaTor.Core.Transfers;

/// <summary>The class of a payload failure, without any content or identifiers.</summary>
public enum ManualTransferPayloadFailureKind
{
    /// <summary>The relay or the network failed.</summary>
    Transport,

    /// <summary>Local storage refused the write or read.</summary>
    LocalStorage,

    /// <summary>The payload did not authenticate under its key.</summary>
    Authentication,

    /// <summary>The payload's framing, length or hash did not match its manifest.</summary>
    Integrity,

    /// <summary>The transfer was withdrawn or expired on the relay.</summary>
    Gone,
}
