namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>
/// Turns a file sent to the clipboard from the shell menu into clipboard
/// text: a small text file's content becomes the text; anything else falls
/// back to the file's name.
/// </summary>
internal static class ShellClipboardText
{
    /// <summary>
    /// 256 KiB (262,144 bytes); larger files put only their name on the clipboard.
    /// </summary>
    internal const int MaxContentBytes = 262_144;

    /// <summary>
    /// Second argument true makes invalid bytes throw instead of becoming U+FFFD, so TryDecode can
    /// reject them.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// The staged file's content as text when it reads as text, otherwise
    /// the filename itself with <see langword="false"/>.
    /// </summary>
    public static (string Text, bool FromContent) Read(string path)
    {
        var name = Path.GetFileName(path);
        var info = new FileInfo(path);
        // Empty files skip the read; the size check before ReadAllBytes keeps a huge file from
        // being loaded at all.
        if (info.Length > 0 && info.Length <= MaxContentBytes
            && TryDecode(File.ReadAllBytes(path), out var content))
        {
            return (content, true);
        }

        return (name, false);
    }

    /// <summary>
    /// Strict UTF-8 only: a lossy repair could put completely different
    /// text on the clipboard than began there. Anything else (ISO-8859-1,
    /// near-UTF-8 copied from PDFs or terminals, control garbage) is
    /// rejected.
    /// </summary>
    internal static bool TryDecode(byte[] bytes, out string text)
    {
        text = string.Empty;
        if (bytes.Length > MaxContentBytes)
            return false;

        // A UTF-8 byte order mark is skipped so it does not end up as U+FEFF at the start of the
        // clipboard text.
        var offset = bytes is [0xEF, 0xBB, 0xBF, ..] ? 3 : 0;
        string decoded;
        try
        {
            decoded = StrictUtf8.GetString(bytes, offset, bytes.Length - offset);
        }
        catch (System.Text.DecoderFallbackException)
        {
            return false;
        }

        // Tab, newline, carriage return and form feed are normal in text files; any other control
        // character marks the file as binary.
        if (decoded.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r' and not '\f'))
            return false;

        // Whitespace-only content falls back to the filename, because pasting it would look like
        // nothing was sent.
        if (string.IsNullOrWhiteSpace(decoded))
            return false;

        text = decoded;
        return true;
    }
}
