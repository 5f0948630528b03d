namespace VellaTor.Core.Transfers;

/// <summary>
/// Which send path a Send-card or tray gesture resolves to, computed from what the
/// user dropped and whether the send is addressed at their own devices or a contact
/// (TB-GV5.0.2). Portless: the host still enumerates devices or mints a link after
/// receiving the route.
///
/// Text is deliberately not a route here: a drop that carries file/folder/image storage
/// is treated as carrying no usable text payload even when the platform also offers a
/// text variant, so the files/folder path is chosen without ever building one combined
/// relay message (TB-GV5.0.2).
/// </summary>
public enum SendOperationRoute
{
    /// <summary>
    /// Only FileToLink targets a link, and there is no ClipboardToLink or FilesToLink member.
    /// FileToOwnDevice is 0 and the default.
    /// </summary>
    FileToOwnDevice,
    FileToContact,
    FileToLink,
    ClipboardToOwnDevice,
    ClipboardToContact,
    FilesToOwnDevice,
    FilesToContact,

    // A single file whose payload was prepared before routing follows the same contract.
    FileToOwnDeviceAfterPrepare = FileToOwnDevice,
    FileToContactAfterPrepare = FileToContact,
}

/// <summary>
/// Which request shape resolving a send link must use: the direct route's single
/// bounded GET, or the manifest + ciphertext-chunk route for any link whose payload
/// size is not yet known, or for a known payload too large to fit one bounded envelope
/// (TB-GV5.0.2 chunked-transfer invariant).
/// </summary>
public enum SendShareLinkLookupRoute
{
    /// <summary>
    /// Direct is 0, so a lookup route that was never set picks the single bounded GET.
    /// </summary>
    Direct,
    Chunked,
}
