namespace VellaTor.Core.Transfers;

/// <summary>
/// Identifies one immutable offline text bundle. It intentionally contains no
/// stored clipboard text.
/// </summary>
public sealed record SendClipboardIdentity
{
    public SendClipboardIdentity(int bundleVersion, string bundleHash)
    {
        // Versions start at 1, so zero or a negative value is rejected.
        if (bundleVersion < 1) throw new ArgumentOutOfRangeException(nameof(bundleVersion));
        if (string.IsNullOrWhiteSpace(bundleHash))
        {
            throw new ArgumentException("A bundle hash is required.", nameof(bundleHash));
        }

        BundleVersion = bundleVersion;
        // Trimming and upper-casing make " ab12 " and "AB12" yield equal identities.
        BundleHash = bundleHash.Trim().ToUpperInvariant();
    }

    public int BundleVersion { get; }
    public string BundleHash { get; }
}
