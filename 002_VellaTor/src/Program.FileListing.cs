using Microsoft.AspNetCore.Http;

/// <summary>
/// The helpers GET /files (Program.Startup) calls: who may read, whose files, and the file records of
/// the folders that user can open.
/// </summary>
internal partial class Program
{
    private const string FilesReaderUserIdItem = "vellator.files.reader-user-id";

    /// <summary>
    /// Null when the request carries the server's API token or a live bearer session (whose user
    /// is remembered for <see cref="RequestedUserId"/>); otherwise the refusal to answer with.
    /// </summary>
    internal static async Task<IResult?> ValidateApiAccessAsync(HttpRequest request, string? apiToken, string dbPath)
    {
        if (IsAuthorized(request, apiToken))
            return null;
        var (session, failure) = await AuthorizeBearerSessionAsync(request, dbPath);
        if (failure is not null)
            return failure;
        request.HttpContext.Items[FilesReaderUserIdItem] = session!.UserId;
        return null;
    }

    /// <summary>
    /// The user whose files the request reads: a bearer session's own user; with the API token the
    /// `userId` query value, or null (every user) when it names none.
    /// </summary>
    internal static string? RequestedUserId(HttpRequest request)
    {
        if (request.HttpContext.Items.TryGetValue(FilesReaderUserIdItem, out var sessionUser) && sessionUser is string userId)
            return userId;
        var requested = request.Query["userId"].FirstOrDefault()?.Trim();
        return string.IsNullOrEmpty(requested) ? null : requested;
    }

    /// <summary>
    /// Every file record with no user; otherwise those of the folders the user owns or is an active
    /// member of (<see cref="ListFoldersAsync"/>); only the folder <paramref name="folderId"/> when a
    /// client names one (the agent's X-Folder-Id).
    /// </summary>
    internal static async Task<List<FileRecord>> LoadFileRecordsAsync(string dbPath, string? userId, string folderId = "")
    {
        var records = await LoadFolderFileRecordsAsync(dbPath, folderId);
        if (userId is null)
            return records;
        var folderIds = (await ListFoldersAsync(dbPath, userId)).Select(folder => folder.FolderId).ToHashSet(StringComparer.Ordinal);
        return records.Where(record => folderIds.Contains(record.FolderId)).ToList();
    }
}
