namespace VellaTor.Server.ContactClipboard;

/// <summary>What entitles a device to act on an account's contact key set.</summary>
internal enum KeyAuthority
{
    /// <summary>Nothing does.</summary>
    None,
    /// <summary>The device's key matches the current key set.</summary>
    Match,
    /// <summary>The device holds proven custody of the key.</summary>
    Custody,
    /// <summary>Only evidence from an orphaned key set remains.</summary>
    OrphanedSetEvidence
}
