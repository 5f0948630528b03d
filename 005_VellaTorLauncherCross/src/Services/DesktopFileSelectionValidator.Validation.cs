using System.IO;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

internal sealed partial class DesktopFileSelectionValidator
{
    /// <summary>Reason recorded for a refused link, beside the unreadable status line.</summary>
    internal const string LinkDetail = "link";

    /// <summary>
    /// The validator the Send view re-checks restored (once missing or unreadable) sources with.
    /// Restored sources pass the same checks as a fresh pick; a separate instance keeps their
    /// acquisition apart from the picker's.
    /// </summary>
    internal static DesktopFileSelectionValidator ForRestoredSources() => new();

    /// <summary>
    /// Checks picked files off the UI thread, in order: each becomes a draft item, valid with its
    /// size, change stamp and file identity, or carrying the status key that refuses it (folder,
    /// missing, unreadable, link, too large for <paramref name="maxUploadBytes"/>).
    /// </summary>
    internal Task<IReadOnlyList<SendFileDraftItem>> ValidateAsync(
        IReadOnlyList<(string SourcePath, string FileName)> files,
        long maxUploadBytes,
        CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<SendFileDraftItem>>(() =>
        {
            var identities = new RenameFileIdentityProvider();
            var items = new List<SendFileDraftItem>(files.Count);
            foreach (var (sourcePath, fileName) in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                items.Add(Validate(sourcePath, fileName, maxUploadBytes, identities));
            }
            return items;
        }, cancellationToken);

    /// <summary>
    /// Re-checks a staged source at send time: null while it is still a readable regular file,
    /// otherwise the status key and detail that now refuse it.
    /// </summary>
    internal static (string Code, string Detail)? RecheckSource(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return ("Send_Reject_NoLocalPath", string.Empty);
        try
        {
            if (IsLink(path)) return ("Send_Reject_Unreadable", LinkDetail);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return ("Send_Reject_Unreadable", ex.Message);
        }
        var verdict = PickedFilePolicy.Evaluate(path, null, long.MaxValue);
        return verdict.Accepted ? null : (verdict.MessageKey, verdict.Detail ?? string.Empty);
    }

    private static SendFileDraftItem Validate(
        string sourcePath, string fileName, long maxUploadBytes, RenameFileIdentityProvider identities)
    {
        string fullPath;
        try
        {
            fullPath = string.IsNullOrWhiteSpace(sourcePath) ? string.Empty : Path.GetFullPath(sourcePath.Trim());
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            fullPath = string.Empty;
        }
        try
        {
            if (fullPath.Length > 0 && IsLink(fullPath))
                return new SendFileDraftItem(fullPath, DisplayName(fullPath, fileName), 0, fullPath,
                    "Send_Reject_Unreadable", ErrorDetail: LinkDetail);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new SendFileDraftItem(fullPath, DisplayName(fullPath, fileName), 0, fullPath,
                "Send_Reject_Unreadable", ErrorDetail: ex.Message);
        }

        var verdict = PickedFilePolicy.Evaluate(fullPath, fileName, maxUploadBytes);
        if (!verdict.Accepted)
            return new SendFileDraftItem(fullPath, verdict.DisplayName, verdict.SizeBytes, fullPath,
                verdict.MessageKey, ErrorDetail: verdict.Detail);

        var info = new FileInfo(fullPath);
        return new SendFileDraftItem(
            fullPath,
            verdict.DisplayName,
            verdict.SizeBytes,
            identities.Read(fullPath) ?? fullPath,
            SourceStamp: info.LastWriteTimeUtc.Ticks);
    }

    private static string DisplayName(string fullPath, string fileName) =>
        string.IsNullOrWhiteSpace(fileName) ? Path.GetFileName(fullPath) : fileName.Trim();
}
