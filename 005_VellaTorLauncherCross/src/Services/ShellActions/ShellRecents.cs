using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>
/// Recent menu recipients per signed-in user, newest first, kept in one small JSON file. Only
/// recipient tokens are stored (see <see cref="ShellTarget"/>), never names.
/// </summary>
internal sealed class ShellRecents
{
    internal const int MaxPerUser = 8;
    private const long MaxFileBytes = 256 * 1024;

    private readonly string _path;
    private readonly object _gate = new();

    public ShellRecents(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <summary>The user's recent tokens, newest first; empty when signed out or unreadable.</summary>
    public IReadOnlyList<string> Load(string? userId)
    {
        if (string.IsNullOrWhiteSpace(userId)) return [];
        lock (_gate)
        {
            return ReadAll() is { } all && all.TryGetValue(userId, out var tokens)
                ? tokens.Where(IsToken).Take(MaxPerUser).ToList()
                : [];
        }
    }

    /// <summary>
    /// Moves the token to the front of the user's list. False when there is no user, the token is
    /// not a recipient token, or the file cannot be written; an unreadable file is not
    /// overwritten.
    /// </summary>
    public bool Record(string? userId, string token)
    {
        if (string.IsNullOrWhiteSpace(userId) || !IsToken(token)) return false;
        lock (_gate)
        {
            var all = File.Exists(_path) ? ReadAll() : new Dictionary<string, List<string>>(StringComparer.Ordinal);
            if (all is null) return false;
            var list = all.TryGetValue(userId, out var existing) ? existing : [];
            list.RemoveAll(old => string.Equals(old, token, StringComparison.Ordinal));
            list.Insert(0, token);
            if (list.Count > MaxPerUser) list.RemoveRange(MaxPerUser, list.Count - MaxPerUser);
            all[userId] = list;
            string? staged = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                staged = _path + ".tmp-" + Guid.NewGuid().ToString("N");
                File.WriteAllText(staged, JsonSerializer.Serialize(all));
                File.Move(staged, _path, overwrite: true);
                staged = null;
                return true;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return false;
            }
            finally
            {
                if (staged is not null)
                {
                    try { File.Delete(staged); }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
                }
            }
        }
    }

    /// <summary>Null when the file exists but cannot be read or parsed.</summary>
    private Dictionary<string, List<string>>? ReadAll()
    {
        try
        {
            if (!File.Exists(_path)) return new(StringComparer.Ordinal);
            if (new FileInfo(_path).Length > MaxFileBytes) return null;
            var parsed = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(_path));
            return parsed is null
                ? new(StringComparer.Ordinal)
                : new Dictionary<string, List<string>>(
                    parsed.Where(pair => pair.Value is not null), StringComparer.Ordinal);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static bool IsToken(string? token) =>
        ShellTarget.TryParse(token, out _, out _);
}
