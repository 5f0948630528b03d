/*
 * Sanitizer result: cleaned HTML or null, plus plain text derived from it.
 */
namespace VellaTor.Core.Clipboard;

public sealed record SanitizedClipboardHtml(
    string? Html,
    string SemanticPlainText,
    string? TabularPlainText = null);
