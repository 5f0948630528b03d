namespace VellaTor.Launcher.Cross;

// Local-only state held per row. Kept separate from the wire-shape ShareLinkSummary so
// secrets (url with decryption key, local source path) never accidentally cross the wire;
// ToString prints no member values.
internal sealed record ShareLinkLocalContent(
    string Url,
    string SourcePath,
    string OriginalFileName,
    long? PlainSizeBytes)
{
    /// <summary>
    /// Overrides the generated ToString, which would print Url and SourcePath, so logging a row
    /// shows only the type name.
    /// </summary>
    public override string ToString() => "ShareLinkLocalContent";
}
