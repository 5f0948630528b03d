using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The server-authored role of one folder's member, handed to that folder's agent through a
/// per-folder file (VELLATOR_FOLDER_ROLE_PATH). A record names the folder and the account it was
/// written for; it is read back only for that same folder and account.
/// </summary>
internal static class FolderRoleHandoff
{
    private sealed record Record(string FolderId, string UserId, string Role);

    /// <summary>One file per folder id: the SHA-256 hex of the trimmed id, so no id can leave the directory.</summary>
    internal static string ConfiguredPathFor(string directory, string folderId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentException.ThrowIfNullOrWhiteSpace(folderId);
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(folderId.Trim()));
        return Path.Combine(directory, Convert.ToHexString(digest).ToLowerInvariant() + ".role");
    }

    /// <summary>
    /// The recorded role, or null when the file is missing, unreadable or malformed, or was written
    /// for another folder or another account.
    /// </summary>
    internal static string? TryRead(string path, string folderId, string? userId)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(userId))
            return null;
        try
        {
            if (!FolderSessionPathSafety.TryReadTextFile(path, out var raw)) return null;
            var record = JsonSerializer.Deserialize<Record>(raw);
            if (record is null || string.IsNullOrWhiteSpace(record.Role)) return null;
            return string.Equals(record.FolderId, folderId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(record.UserId, userId, StringComparison.OrdinalIgnoreCase)
                    ? record.Role.Trim()
                    : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes the record atomically; false when any part is blank or the write fails.</summary>
    internal static bool TryWrite(string path, string folderId, string userId, string role)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folderId)
            || string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(role))
            return false;
        var directory = Path.GetDirectoryName(path);
        try
        {
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        return FolderSessionPathSafety.TryWriteAtomicFile(
            path,
            JsonSerializer.Serialize(new Record(folderId, userId, role.Trim())));
    }
}
