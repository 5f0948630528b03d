namespace VellaTor.Server.ContactClipboard;

/// <summary>How a device stands toward the account's current contact key.</summary>
internal enum ContactKeyHolding
{
    /// <summary>The device holds no current contact key.</summary>
    NotHolder,
    /// <summary>The device holds the current contact key.</summary>
    Holder,
    /// <summary>The device holds the key but must first prove custody of it.</summary>
    HolderButCustodyRequired,
    /// <summary>The device holds no current key; only a re-key is pending for it.</summary>
    RekeyRequiredOnly
}
