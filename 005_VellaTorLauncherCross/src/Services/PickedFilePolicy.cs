using System;
using System.IO;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <param name="Detail">Only for <see cref="PickedFileRejection.Unreadable"/>: the probe's own words for
/// the refusal, or <c>null</c> when there were none.</param>
/// <param name="LimitBytes">Only for <see cref="PickedFileRejection.TooLarge"/> and accepted items: the
/// effective ceiling the item was measured against, so the status line can put both sizes side by side.</param>
public readonly record struct PickedFileVerdict(
    PickedFileRejection Rejection,
    string DisplayName,
    long SizeBytes = 0L,
    string? Detail = null,
    long LimitBytes = 0L)
{
    public bool Accepted => Rejection == PickedFileRejection.None;

    /// <summary>The localisation key of the status line for a rejection (<see cref="Accepted"/> is false).</summary>
    public string MessageKey => Rejection switch
    {
        PickedFileRejection.NoLocalPath => "Send_Reject_NoLocalPath",
        PickedFileRejection.AppBundle => "Send_Reject_AppBundle",
        PickedFileRejection.Folder => "Send_Reject_Folder",
        PickedFileRejection.Missing => "Send_Reject_Missing",
        PickedFileRejection.Unreadable => "Send_Reject_Unreadable",
        PickedFileRejection.TooLarge => "Send_Reject_TooLarge",
        PickedFileRejection.RelayLimitTooSmall => "Send_Reject_RelayLimitTooSmall",
        _ => string.Empty
    };

    /// <summary>
    /// The placeholders <see cref="MessageKey"/> formats, in the order the strings declare them.
    /// </summary>
    public object[] FormatArgs => Rejection switch
    {
        PickedFileRejection.TooLarge => new object[]
        {
            DisplayName,
            RelayTransferLimits.Describe(SizeBytes),
            RelayTransferLimits.Describe(LimitBytes)
        },
        PickedFileRejection.RelayLimitTooSmall => new object[] { DisplayName },
        PickedFileRejection.Unreadable => new object[] { DisplayName, Detail ?? string.Empty },
        _ => new object[] { DisplayName }
    };

    /// <summary>
    /// A triage line that names the rejection's shape without leaking a path.
    /// </summary>
    public string Fingerprint => $"send-picker-rejected-{Rejection}";
}

/// <summary>
/// Decides whether a chosen item can be queued at all, ahead of the transfer being created, so a bundle, a
/// folder, a missing, unreadable or oversized item fails where it is chosen.
/// </summary>
public static class PickedFilePolicy
{
    /// <summary>Directory extensions that are a single chosen macOS item, not a container to descend into.</summary>
    private static readonly string[] BundleExtensions =
    {
        ".app", ".bundle", ".framework", ".plugin", ".kext", ".xpc", ".appex", ".rtfd",
        ".photoslibrary", ".fcpbundle", ".imovielibrary", ".tvlibrary", ".logicx", ".band",
        ".pages", ".numbers", ".key", ".sparsebundle", ".xcodeproj"
    };

    public static PickedFileVerdict Evaluate(
        string? localPath,
        string? displayName,
        Func<string, bool> directoryExists,
        Func<string, bool> fileExists,
        Func<string, TransferFileAccess.ReadProbe> probe,
        long maxUploadBytes)
    {
        // The display name falls back to the last path segment; trailing separators are trimmed so
        // a folder path such as "a/b/" gives "b" and not an empty name.
        var name = string.IsNullOrWhiteSpace(displayName)
            ? (string.IsNullOrWhiteSpace(localPath) ? string.Empty : Path.GetFileName(localPath.TrimEnd('/', '\\')))
            : displayName.Trim();
        if (string.IsNullOrWhiteSpace(localPath))
            return new PickedFileVerdict(PickedFileRejection.NoLocalPath, name);

        // Checks run from cheapest to costliest: a directory or a missing file is refused before
        // any read is attempted.
        var path = localPath.Trim();

        // A directory is never sent; a known bundle extension names the macOS-specific kind instead of a
        // generic folder rejection.
        if (directoryExists(path))
            return new PickedFileVerdict(
                IsBundle(path) ? PickedFileRejection.AppBundle : PickedFileRejection.Folder, name);

        if (!fileExists(path))
            return new PickedFileVerdict(PickedFileRejection.Missing, name);

        var read = probe(path);
        // Length and reason come from the probe, so a rejected item can still report how much was
        // read.
        if (!read.Readable)
            return new PickedFileVerdict(PickedFileRejection.Unreadable, name, read.Length, read.Reason);

        // A ceiling of zero or less would refuse every file as too large, so it gets its own
        // rejection instead.
        if (maxUploadBytes <= 0)
        {
            return new PickedFileVerdict(PickedFileRejection.RelayLimitTooSmall, name, read.Length);
        }

        // Strictly greater: a file exactly at the ceiling uploads.
        if (read.Length > maxUploadBytes)
            return new PickedFileVerdict(PickedFileRejection.TooLarge, name, read.Length, LimitBytes: maxUploadBytes);

        // An accepted verdict carries the ceiling as well, so the caller can show size against
        // limit.
        return new PickedFileVerdict(PickedFileRejection.None, name, read.Length, LimitBytes: maxUploadBytes);
    }

    /// <summary>Desktop form over the filesystem and the process-wide ceiling.</summary>
    public static PickedFileVerdict Evaluate(string? localPath, string? displayName)
        => Evaluate(localPath, displayName, RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer());

    /// <summary>Desktop form over the filesystem with an explicit ceiling.</summary>
    public static PickedFileVerdict Evaluate(string? localPath, string? displayName, long maxUploadBytes)
        => Evaluate(
            localPath,
            displayName,
            Directory.Exists,
            File.Exists,
            path => TransferFileAccess.ProbeWithin(path, TransferFileAccess.DefaultProbeTimeout),
            maxUploadBytes);

    /// <summary>
    /// Whether the path's extension is one of the known bundle extensions (a name check, not I/O).
    /// </summary>
    private static bool IsBundle(string path)
    {
        // Trimmed so that "Foo.app/" still yields ".app".
        var extension = Path.GetExtension(path.TrimEnd('/', '\\'));
        if (string.IsNullOrEmpty(extension))
            return false;

        foreach (var bundle in BundleExtensions)
        {
            if (string.Equals(extension, bundle, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
