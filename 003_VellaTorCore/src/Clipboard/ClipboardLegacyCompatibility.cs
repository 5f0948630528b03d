/*
 * Decides whether a bundle's HTML would be refused by sanitizing it and checking it against the
 * plain text, and in that case offers a bundle that carries only the plain text.
 */
namespace VellaTor.Core.Clipboard;

public static class ClipboardLegacyCompatibility
{
    public static bool OlderReceiversRefuse(ClipboardBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // A bundle with no HTML is never refused.
        if (bundle.SanitizedHtml is null) return false;
        try
        {
            return !ClipboardHtmlSanitizer.RepresentationsAgree(
                bundle.PlainText, ClipboardHtmlSanitizer.Sanitize(bundle.SanitizedHtml), true);
        }
        catch (ClipboardBundleFormatException)
        {
            // A sanitizer format error counts as a refusal.
            return true;
        }
    }

    /// <summary>Returns a plain-only bundle only when the normal representation would be refused.</summary>
    public static ClipboardBundle? PlainForOlderReceivers(ClipboardBundle bundle) =>
        OlderReceiversRefuse(bundle) ? ClipboardBundle.Create(bundle.PlainText, null) : null;
}
