namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Classifies a captured notice against the client-version block signal so a failure
/// carrying a genuine 426 breadcrumb is preserved.
/// </summary>
internal static class ClientBlockedNoticeClassifier
{
    /// <summary>Fingerprint carried by a genuine block.</summary>
    internal const string BlockFingerprint = "client-too-old-426";

    /// <summary>Structured HTTP-426 / client-version-block signal.</summary>
    private static readonly System.Text.RegularExpressions.Regex TooOldSignal =
        new(
            @"\b(?:HTTP|status)[\s=:]*426\b|client_too_old|UpgradeRequired",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.Compiled
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            System.TimeSpan.FromMilliseconds(100));

    internal static bool IsBlockNotice(string category, string[] fingerprint)
    {
        // Category and fingerprint entries compare ordinally and case-sensitively. A null
        // fingerprint array throws.
        return category == "client-version-block" || System.Array.IndexOf(fingerprint, BlockFingerprint) >= 0;
    }

    /// <summary>
    /// Returns <c>true</c> and emits a <c>[client-blocked]</c>-prefixed breadcrumb when
    /// <paramref name="message"/> is a genuine client-version-block failure captured from a
    /// notice that is not itself a block notice.
    /// </summary>
    /// <param name="blockNoticeCaptured">Whether a real client-version-block notice was captured.</param>
    /// <param name="message">The notice message being classified.</param>
    /// <param name="category">The other-notice category.</param>
    /// <param name="fingerprint">The other-notice fingerprint.</param>
    /// <param name="breadcrumb">The prefixed breadcrumb to log when the notice is kept.</param>
    internal static bool TryClassify(
        bool blockNoticeCaptured,
        string message,
        string category,
        string[] fingerprint,
        out string breadcrumb)
    {
        // Out parameter assigned first so every false path leaves it empty rather than unset.
        breadcrumb = string.Empty;
        // Without a captured block notice, nothing is kept whatever the message says.
        if (!blockNoticeCaptured)
        {
            return false;
        }

        if (IsBlockNotice(category, fingerprint))
        {
            // The notice is already the genuine block, so there is nothing to compensate for.
            return false;
        }

        // Matching ignores case, so "Status=426", "HTTP 426" and "upgraderequired" all count,
        // while "HTTP 4260" does not. A match running past 100 ms throws instead of returning
        // false.
        if (!TooOldSignal.IsMatch(message))
        {
            return false;
        }

        // Message is appended verbatim after the fixed prefix.
        breadcrumb = $"[client-blocked] {message}";
        return true;
    }
}
