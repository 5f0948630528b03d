using System.Globalization;
using System.Text;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Reads what the user copied (files, an image or text) for the manual send surface, on demand and
/// synchronously with a short deadline, and keeps what the last read saw for the summary, the
/// overlay and the preview. Reading goes through the X11 CLIPBOARD selection (xclip); where that is
/// unavailable the read fails with a message instead of guessing.
/// </summary>
public sealed class ClipboardCopyService
{
    private const int MaxTextBytes = 16 * 1024 * 1024;
    private const int MaxListBytes = 1024 * 1024;
    private const string ImageFileName = "clipboard.png";
    private const string TextFileName = "clipboard.txt";
    private static readonly TimeSpan ReadDeadline = TimeSpan.FromSeconds(3);

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".heic", ".heif",
    };

    private IReadOnlyList<string> _files = Array.Empty<string>();
    private long _imageBytes;
    private long _textBytes;
    private bool _tooLarge;

    /// <summary>True when the last read saw files (or an image) on the clipboard, even if they could not be sent.</summary>
    public bool HadAnyFiles { get; private set; }

    /// <summary>The text the last read found, kept for the summary line.</summary>
    public string? CachedTextPreview { get; private set; }

    /// <summary>Why the last read failed, or null when it did not.</summary>
    public string? LastReadFailureMessage { get; private set; }

    /// <summary>Reads the clipboard now; true when it holds files, an image or non-blank text.</summary>
    public bool HasClipboardContent
    {
        get
        {
            Refresh(MaxTextBytes);
            return _files.Count > 0 || _imageBytes > 0 || !string.IsNullOrEmpty(CachedTextPreview) || _tooLarge;
        }
    }

    /// <summary>One line for the overlay: what kind of content and how large, or null when empty.</summary>
    public string? OverlaySummaryText
    {
        get
        {
            if (_files.Count > 0)
            {
                var total = _files.Sum(FileSize);
                return _files.Count == 1
                    ? $"{Path.GetFileName(_files[0])} · {FormatBytes(total)}"
                    : $"{_files.Count.ToString(CultureInfo.InvariantCulture)} files · {FormatBytes(total)}";
            }
            if (_imageBytes > 0)
                return $"{ImageFileName} · {FormatBytes(_imageBytes)}";
            if (!string.IsNullOrEmpty(CachedTextPreview))
                return $"{CachedTextPreview.Length.ToString(CultureInfo.InvariantCulture)} characters · {FormatBytes(_textBytes)}";
            return null;
        }
    }

    /// <summary>A message that replaces the ready/empty line: the last read's failure, if any.</summary>
    public string? OverlayClipboardMessage => LastReadFailureMessage;

    public static bool LooksLikeImageFile(string? fileName) =>
        !string.IsNullOrWhiteSpace(fileName) && ImageExtensions.Contains(Path.GetExtension(fileName));

    /// <summary>Flattens line breaks and cuts the text to maxChars, ending a cut text with an ellipsis.</summary>
    public static string ShortText(string text, int maxChars)
    {
        var flat = string.Join(' ', (text ?? string.Empty).Split(
            ['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (maxChars <= 0)
            return string.Empty;
        return flat.Length <= maxChars ? flat : flat[..Math.Max(0, maxChars - 1)] + "…";
    }

    /// <summary>True when what the last read saw fits the transfer limit.</summary>
    public bool FitsInLimit(long maxBytes)
    {
        if (_tooLarge)
            return false;
        if (_files.Count > 0)
            return _files.All(file => FileSize(file) <= maxBytes);
        if (_imageBytes > 0)
            return _imageBytes <= maxBytes;
        return _textBytes <= maxBytes;
    }

    /// <summary>The file name(s) a file send would carry, in parentheses.</summary>
    public string FormatChoiceText(bool imageAllowed)
    {
        if (_files.Count > 0)
        {
            var first = Path.GetFileName(_files[0]);
            return _files.Count == 1
                ? $"({first})"
                : $"({first} +{(_files.Count - 1).ToString(CultureInfo.InvariantCulture)})";
        }
        if (_imageBytes > 0 && imageAllowed)
            return $"({ImageFileName})";
        return !string.IsNullOrEmpty(CachedTextPreview) ? $"({TextFileName})" : string.Empty;
    }

    /// <summary>The preview body: text cut to textChars, or the file/image names cut to imageChars with sizes.</summary>
    public string? OverlayInfoText(int textChars, int imageChars)
    {
        if (_files.Count > 0)
        {
            return string.Join('\n', _files.Select(file =>
                $"{ShortText(Path.GetFileName(file), imageChars)} ({FormatBytes(FileSize(file))})"));
        }
        if (_imageBytes > 0)
            return $"{ShortText(ImageFileName, imageChars)} ({FormatBytes(_imageBytes)})";
        if (!string.IsNullOrEmpty(CachedTextPreview))
        {
            var text = CachedTextPreview.Replace("\r\n", "\n", StringComparison.Ordinal);
            return text.Length <= textChars ? text : text[..Math.Max(0, textChars - 1)] + "…";
        }
        return null;
    }

    /// <summary>
    /// Reads the clipboard and returns one payload: the single copied file, else the copied image,
    /// else the text as a UTF-8 file. Null when nothing fits maxBytes (HadAnyFiles tells whether
    /// files were there).
    /// </summary>
    public ClipboardFilePayload? TryGetClipboardPayload(long maxBytes)
    {
        var limit = (int)Math.Min(int.MaxValue, Math.Max(0, maxBytes));
        Refresh(limit);
        if (_files.Count > 0)
            return _files.Count == 1 ? ReadFile(_files[0], maxBytes) : null;
        if (_imageBytes > 0)
        {
            var image = Read("image/png", limit);
            return image is null ? null : new ClipboardFilePayload(ImageFileName, image);
        }
        if (string.IsNullOrEmpty(CachedTextPreview) || _tooLarge || _textBytes > maxBytes)
            return null;
        return new ClipboardFilePayload(TextFileName, Encoding.UTF8.GetBytes(CachedTextPreview));
    }

    /// <summary>
    /// Reads the clipboard and returns every copied file (or the copied image) as send items, in
    /// clipboard order; null when there are none or one cannot be read.
    /// </summary>
    public IReadOnlyList<ClipboardFileSendItem>? TryGetManualFileSendItems()
    {
        Refresh(MaxTextBytes);
        var items = new List<ClipboardFileSendItem>();
        if (_files.Count > 0)
        {
            foreach (var file in _files)
            {
                var payload = ReadFile(file, long.MaxValue);
                if (payload is null)
                {
                    foreach (var item in items)
                        item.Payload.Clear();
                    return null;
                }
                items.Add(new ClipboardFileSendItem(payload.FileName, payload, CountdownText(payload)));
            }
            return items;
        }

        if (_imageBytes > 0 && Read("image/png", int.MaxValue) is { } image)
        {
            var payload = new ClipboardFilePayload(ImageFileName, image);
            items.Add(new ClipboardFileSendItem(ImageFileName, payload, CountdownText(payload)));
            return items;
        }

        return null;
    }

    private void Refresh(int maxTextBytes)
    {
        _files = Array.Empty<string>();
        _imageBytes = 0;
        _textBytes = 0;
        _tooLarge = false;
        HadAnyFiles = false;
        CachedTextPreview = null;
        LastReadFailureMessage = null;

        if (!X11SelectionReader.IsAvailable)
        {
            LastReadFailureMessage = "The clipboard can't be read here (it needs xclip on an X display).";
            return;
        }

        IReadOnlyList<string> targets;
        using (var deadline = new CancellationTokenSource(ReadDeadline))
            targets = X11SelectionReader.ReadTargetsAsync(deadline.Token).GetAwaiter().GetResult();

        if (targets.Contains("text/uri-list") && Read("text/uri-list", MaxListBytes) is { } list)
        {
            _files = ParseFileUris(Encoding.UTF8.GetString(list));
            HadAnyFiles = _files.Count > 0;
            if (HadAnyFiles)
                return;
        }

        if (targets.Contains("image/png"))
        {
            var image = ReadResult("image/png", int.MaxValue);
            HadAnyFiles = image.Outcome != X11SelectionReader.Outcome.Unavailable;
            _imageBytes = image.Bytes?.LongLength ?? 0;
            if (image.Bytes is not null)
                Array.Clear(image.Bytes);
            if (_imageBytes > 0)
                return;
        }

        var textTarget = targets.Contains("UTF8_STRING") ? "UTF8_STRING" : "text/plain;charset=utf-8";
        var text = ReadResult(textTarget, maxTextBytes);
        if (text.Outcome == X11SelectionReader.Outcome.TooLarge)
        {
            _tooLarge = true;
            LastReadFailureMessage = "The clipboard text is too large to send.";
            return;
        }
        if (text.Bytes is { Length: > 0 } bytes)
        {
            _textBytes = bytes.LongLength;
            CachedTextPreview = Encoding.UTF8.GetString(bytes);
        }
    }

    private X11SelectionReader.Result ReadResult(string target, int maxBytes)
    {
        using var deadline = new CancellationTokenSource(ReadDeadline);
        var result = X11SelectionReader.ReadAsync(target, maxBytes, deadline.Token).GetAwaiter().GetResult();
        if (result.Outcome == X11SelectionReader.Outcome.TimedOut)
            LastReadFailureMessage = "Reading the clipboard took too long.";
        return result;
    }

    private byte[]? Read(string target, int maxBytes) =>
        ReadResult(target, maxBytes) is { Outcome: X11SelectionReader.Outcome.Read, Bytes: { } bytes } ? bytes : null;

    private ClipboardFilePayload? ReadFile(string path, long maxBytes)
    {
        try
        {
            if (FileSize(path) > maxBytes)
                return null;
            return new ClipboardFilePayload(Path.GetFileName(path), File.ReadAllBytes(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LastReadFailureMessage = $"Couldn't read {Path.GetFileName(path)} ({ex.GetType().Name}).";
            return null;
        }
    }

    /// <summary>Local files from a text/uri-list, skipping comments, folders and non-file URIs.</summary>
    private static IReadOnlyList<string> ParseFileUris(string uriList) =>
        uriList.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !line.StartsWith('#'))
            .Select(line => Uri.TryCreate(line, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : null)
            .Where(path => path is not null && File.Exists(path))
            .Select(path => path!)
            .ToArray();

    private static long FileSize(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    private static string CountdownText(ClipboardFilePayload payload) =>
        $"{payload.FileName} · {FormatBytes(payload.SizeBytes)}";

    private static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes.ToString(CultureInfo.InvariantCulture)} B",
        < 1024 * 1024 => $"{(bytes / 1024d).ToString("0.#", CultureInfo.InvariantCulture)} KB",
        < 1024L * 1024 * 1024 => $"{(bytes / (1024d * 1024)).ToString("0.#", CultureInfo.InvariantCulture)} MB",
        _ => $"{(bytes / (1024d * 1024 * 1024)).ToString("0.##", CultureInfo.InvariantCulture)} GB",
    };
}
