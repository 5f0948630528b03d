using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

/// <summary>The short label a clipboard transfer row shows for its content type.</summary>
public static class ClipboardContentLabel
{
    /// <summary>"Text" for plain text (and a missing type), "Image" for images, "Rich text" for
    /// HTML/RTF content and "Clipboard" for anything else, each in the current language.</summary>
    public static string For(string? contentType)
    {
        var type = (contentType ?? string.Empty).Trim().ToLowerInvariant();
        if (type.Length == 0 || type.StartsWith("text/plain", StringComparison.Ordinal))
            return Loc.T("Clipboard_Content_Text");
        if (type.StartsWith("image/", StringComparison.Ordinal))
            return Loc.T("Clipboard_Content_Image");
        if (type.StartsWith("text/html", StringComparison.Ordinal)
            || type is "text/rtf" or "application/rtf" or "application/x-vellator-clipboard-bundle")
            return Loc.T("Clipboard_Content_Rich");
        return Loc.T("Clipboard_Content_Other");
    }
}
