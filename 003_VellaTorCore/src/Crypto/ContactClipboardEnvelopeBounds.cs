namespace VellaTor.Core.Crypto;

public static class ContactClipboardEnvelopeBounds
{
    /// <summary>Headroom added for sealing over the padded opaque blob.</summary>
    public const int SealOverheadBytes = 512;
}
