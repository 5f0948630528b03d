namespace VellaTor.Server;

/// <summary>
/// Storage paths kept in upload state are stored percent-encoded (so separators and reserved
/// characters survive as text); this compares such a stored path with a plain one.
/// </summary>
internal static class UploadStateCodec
{
    /// <summary>
    /// True when <paramref name="encodedPath"/> decodes to <paramref name="candidate"/>. Both
    /// sides use '/' as separator; the comparison is ordinal, so case differences never match.
    /// </summary>
    public static bool MatchesEncodedStoragePath(string encodedPath, string candidate)
    {
        if (string.IsNullOrEmpty(encodedPath) || string.IsNullOrEmpty(candidate))
            return false;
        string decoded;
        try
        {
            decoded = Uri.UnescapeDataString(encodedPath);
        }
        catch (UriFormatException)
        {
            return false;
        }

        return string.Equals(
            decoded.Replace('\\', '/'),
            candidate.Replace('\\', '/'),
            StringComparison.Ordinal);
    }
}
